/*
 * Abstract base for aura cores built on AuraModelBase: each concrete core must supply a name and a
 * description and can publish an overlay view model, whose assignment goes through
 * RaiseAndSetIfChanged so listeners see the new value.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using LorraLia.OnTopReplica;
using LorraLia.Shared;
using LorraLia.Shared.Helpers;
using LorraLia.Shared.Model;
using LorraLia.Shared.ViewModels;
using Guards;
using log4net;
using PoeShared;
using PoeShared.Native;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace LorraLia.UI.Core.Models
{
    internal abstract class OverlayAuraModel<TProperties> : AuraModelBase<TProperties>, IAuraCore where TProperties : class, IAuraCoreProperties, new()
    {
        private IAuraCoreViewModel overlay;

        public abstract string Name { get; }
        
        public abstract string Description { get; }

        public IAuraCoreViewModel Overlay
        {
            get => overlay;
            // The setter is protected, so only derived cores can replace the overlay.
            protected set => RaiseAndSetIfChanged(ref overlay, value);
        }
    }
}
