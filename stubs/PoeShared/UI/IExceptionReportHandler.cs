// Stand-in for the maker's PoeShared library (not served by any registry): a place a crash report
// file is handed to, such as an upload; it answers with the report's id, or null when it failed.
using System.IO;
using System.Threading.Tasks;

namespace PoeShared.UI;

public interface IExceptionReportHandler
{
    Task<string> UploadReportAsync(FileInfo exceptionReport);
}
