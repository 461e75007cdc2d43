// Stand-in for the maker's PoeShared library (not served by any registry): the result of a filter
// together with the reason it was evaluated.
namespace PoeShared.UI;

public sealed record FilterReason<TReason, TFilter>(TReason reason, TFilter filter);
