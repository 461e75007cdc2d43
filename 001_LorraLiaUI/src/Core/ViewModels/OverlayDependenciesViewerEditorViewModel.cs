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
using LorraLia.UI.Core.Utils;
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
    /// <summary>
    /// Editor for an overlay's dependency list; it exposes the aura list selector for the view to
    /// bind to.
    /// </summary>
    internal sealed class OverlayDependenciesViewerEditorViewModel : AuraPropertiesEditorBase<OverlayDependenciesViewer>
    {
        private static readonly IFluentLog Logger = typeof(OverlayDependenciesViewerEditorViewModel).PrepareLogger();
        private readonly IAuraListSelectorViewModel auraListSelector;

        public IAuraListSelectorViewModel AuraListSelector => auraListSelector;
    }
}
