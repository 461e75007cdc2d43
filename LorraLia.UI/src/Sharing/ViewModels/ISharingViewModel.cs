/*
 * Declares a sharing view model whose content is a settable array of overlay aura properties.
 */
using System.Reactive.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using DynamicData;
using LorraLia.UI.Core.Models;
using LorraLia.Shared.Sharing.Services;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;
using ReactiveUI;

namespace LorraLia.UI.Sharing.ViewModels
{
    internal interface ISharingViewModel : IDisposableReactiveObject
    {
        OverlayAuraProperties[] Content { get; set; }
    }
}
