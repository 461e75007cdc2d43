/*
 * Edits the list of auras shown by an overlay dependencies viewer by pointing the shared aura
 * selector at the viewer's LinkedAuras. Each time Source changes, the selector receives the new
 * source's context, self-link flag and aura list. When Source is null, it receives null, false and
 * null instead.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using LorraLia.Shared.ViewModels;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using log4net;
using Newtonsoft.Json;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using ReactiveUI;
using Unity;

namespace LorraLia.UI.Core.ViewModels
{
    internal sealed class OverlayDependenciesViewerEditorViewModel : AuraPropertiesEditorBase<OverlayDependenciesViewer>
    {
        private static readonly IFluentLog Logger = typeof(OverlayDependenciesViewerEditorViewModel).PrepareLogger();
        private readonly IAuraListStateEvaluatorEditor auraListSelector;

        public OverlayDependenciesViewerEditorViewModel(AuraListSelectorViewModel auraListSelector)
        {
            // The selector is added to Anchors and is therefore disposed together with this
            // editor.
            this.auraListSelector = auraListSelector.AddTo(Anchors);
            // The selector edits the auras the edited viewer lists, seen from the aura that holds it.
            this.WhenAnyValue(x => x.Source)
                .Subscribe(x =>
                {
                    // A context is passed only when LinkedAuras is the concrete
                    // AuraListStateEvaluator. Otherwise the selector sorts only by FullPath and
                    // skips the cycle check.
                    auraListSelector.Context = (x?.LinkedAuras as AuraListStateEvaluator)?.Context;
                    auraListSelector.AllowSelfLink = x?.LinkedAuras.AllowSelfLink ?? false;
                    auraListSelector.ItemsSource = x?.LinkedAuras;
                })
                .AddTo(Anchors);
        }

        public IAuraListStateEvaluatorEditor AuraListSelector => auraListSelector;
    }
}
