// Stand-in for the maker's PoeShared library (not served by any registry): settings that can tell
// whether they are complete enough to use.
namespace PoeShared.Serializing;

public interface IHasValidation
{
    bool IsValid { get; }
}
