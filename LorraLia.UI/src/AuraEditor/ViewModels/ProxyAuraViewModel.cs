/*
 * Wraps raw aura properties: Id comes from them, and loading or saving throws
 * InvalidOperationException unless a subclass overrides it.
 */
using System;
using LorraLia.Shared;

namespace LorraLia.UI.AuraEditor.ViewModels;

internal class ProxyAuraViewModel : AuraModelBase
{
    public IAuraProperties ProxyProperties { get; set; }
    
    public override string Id => ProxyProperties.Id;

    protected override void LoadProperties(IAuraProperties source)
    {
        throw new InvalidOperationException();
    }

    protected override IAuraProperties SaveProperties()
    {
        throw new InvalidOperationException();
    }
}
