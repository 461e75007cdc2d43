// Stand-in for the maker's PoeShared library (not served by any registry): a flag with a note
// that tells why it is set.
namespace PoeShared.Scaffolding;

public readonly record struct AnnotatedBoolean(bool Value, string Annotation);
