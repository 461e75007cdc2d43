// Stand-in for the maker's PoeShared library (not served by any registry): the outcome of a screen
// region selection; no caller reads a member yet.
namespace PoeShared.RegionSelector;

public sealed record RegionSelectorResult;
