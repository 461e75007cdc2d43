/*
 * Exposes an aura view cache keyed by id that can be attached from outside.
 */
using DynamicData;
using LorraLia.Shared;

namespace LorraLia.UI.Core.Services;

internal interface IAuraViewCacheAware
{
    IObservableCache<IAuraViewModel, string> AurasById { get; }
    
    void AttachAurasCache(IObservableCache<IAuraViewModel, string> aurasCache);
}
