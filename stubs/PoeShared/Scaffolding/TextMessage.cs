// Stand-in for the maker's PoeShared library (not served by any registry): one text message of a
// hub channel.
namespace PoeShared.Scaffolding;

public sealed class TextMessage
{
    public string Content { get; set; }
}
