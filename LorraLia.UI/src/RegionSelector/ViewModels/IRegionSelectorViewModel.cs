using System;
using LorraLia.Controls.ViewModels;
using PoeShared.RegionSelector;
using PoeShared.Scaffolding;

namespace LorraLia.UI.RegionSelector.ViewModels;

/// <summary>
/// The region selector screen: the window under the mouse as the current candidate and the
/// dragged selection matched to a window.
/// </summary>
public interface IRegionSelectorViewModel : IDisposableReactiveObject
{
    ISelectionAdornerViewModel SelectionAdorner { get; }

    RegionSelectorResult SelectionCandidate { get; }

    IObservable<RegionSelectorResult> SelectWindow(System.Drawing.Size minAllowedSize);
}
