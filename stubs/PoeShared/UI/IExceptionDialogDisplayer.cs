// Stand-in for the maker's PoeShared library (not served by any registry): shows the
// problem-report dialog.
namespace PoeShared.UI;

public interface IExceptionDialogDisplayer
{
    void ShowDialog(ExceptionDialogConfig config);
}
