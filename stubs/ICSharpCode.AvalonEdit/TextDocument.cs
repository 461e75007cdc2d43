// Stand-in for AvalonEdit (not served by any registry): the document behind a text editor, which
// holds its text.
namespace ICSharpCode.AvalonEdit.Document;

public class TextDocument
{
    public string Text { get; set; } = string.Empty;
}
