// Stand-in for the maker's PoeShared library (not served by any registry): one button of a message
// box, with the value that choosing it answers.
namespace PoeShared.Dialogs.ViewModels;

public sealed record MessageBoxElement
{
    public static MessageBoxElement Ok = new() { Caption = "OK" };
    public static MessageBoxElement Cancel = new() { Caption = "Cancel" };
    public static MessageBoxElement Yes = new() { Caption = "Yes" };
    public static MessageBoxElement No = new() { Caption = "No" };

    public string Caption { get; init; }

    public object Value { get; init; }
}
