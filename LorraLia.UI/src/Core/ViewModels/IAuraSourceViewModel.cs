/*
 * Declares a view model that holds one settable aura as its Source.
 */
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.ViewModels
{
    internal interface IAuraSourceViewModel : IDisposableReactiveObject
    {
        IEyeAuraViewModel Source { get; set; }
    }
}
