// Stand-in for the maker's PoeShared library (not served by any registry): prepares the settings
// of the problem-report dialog.
using System.Threading.Tasks;

namespace PoeShared.UI;

public interface IExceptionReportingService
{
    Task<ExceptionDialogConfig> PrepareConfig();
}
