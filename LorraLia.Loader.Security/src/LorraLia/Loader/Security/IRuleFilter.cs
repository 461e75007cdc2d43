/*
 * Adds FilterBy to ITypeProvider: it takes a predicate over ValidationSubject and returns an
 * IWhenBuilder.
 */
using System;

namespace LorraLia.Loader.Security
{
    public interface IRuleFilter : ITypeProvider
    {
        IWhenBuilder FilterBy(Predicate<ValidationSubject> predicate);
    }
}
