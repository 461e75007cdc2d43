using System;
using System.Windows;
using PoeShared.Scaffolding;

namespace LorraLia.Controls.ViewModels;

/// <summary>
/// The overlay on which the user draws a region with the mouse over its owner element; the
/// rectangle is in the owner's coordinates.
/// </summary>
public interface ISelectionAdornerViewModel : IDisposableReactiveObject
{
    UIElement Owner { get; set; }

    Point MousePosition { get; }

    IObservable<Rect> StartSelection();
}
