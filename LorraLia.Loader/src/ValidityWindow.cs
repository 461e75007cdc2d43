/*
 * Holds an id with its valid-from and valid-to values, of any three types, and compares windows by
 * value, so equal windows can act as the same set or dictionary key.
 */
using System.Collections.Generic;

internal sealed class ValidityWindow<TId, TValidFrom, TValidTo> 
{
    public ValidityWindow(TId id, TValidFrom validFrom, TValidTo validTo)
    {
        Id = id;
        ValidFrom = validFrom;
        ValidTo = validTo;
    }

    public TId Id { get; }

    public TValidFrom ValidFrom { get; }

    public TValidTo ValidTo { get; }

    public override bool Equals(object obj)
    {
        ValidityWindow<TId, TValidFrom, TValidTo> tempToken = obj as ValidityWindow<TId, TValidFrom, TValidTo>;
        ValidityWindow<TId, TValidFrom, TValidTo> other = tempToken;
        // All three members must match under their default comparers; a null obj or other
        // instantiation fails the cast.
        return this == other || (other != null &&
               EqualityComparer<TId>.Default.Equals(Id, other.Id) &&
               EqualityComparer<TValidFrom>.Default.Equals(ValidFrom, other.ValidFrom) &&
               EqualityComparer<TValidTo>.Default.Equals(ValidTo, other.ValidTo));
    }

    public override int GetHashCode()
    {
        // Each member's hash is folded in after multiplying the running value by the same
        // constant, so member order matters; unchecked lets products wrap instead of throwing.
        return unchecked(((-1920634346 * -1521134295 + EqualityComparer<TId>.Default.GetHashCode(Id)) * -1521134295 +
               EqualityComparer<TValidFrom>.Default.GetHashCode(ValidFrom)) * -1521134295 +
               EqualityComparer<TValidTo>.Default.GetHashCode(ValidTo));
    }

    public override string ToString()
    {
        return string.Format(ResourceStrings.Lookup(9771), Id?.ToString(), ValidFrom?.ToString(), ValidTo?.ToString());
    }
}
