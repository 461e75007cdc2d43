using System;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Input;
using LorraLia.Controls.ViewModels;
using PoeShared.Scaffolding;

namespace LorraLia.UI.RegionSelector.ViewModels;

/// <summary>
/// Follows the mouse over its owner element; a selection is the rectangle between the point where
/// the left button goes down and the point where it comes up, in the owner's coordinates.
/// </summary>
internal sealed class SelectionAdornerViewModel : DisposableReactiveObject, ISelectionAdornerViewModel
{
    private UIElement owner;
    private Point mousePosition;

    public UIElement Owner
    {
        get => owner;
        set => RaiseAndSetIfChanged(ref owner, value);
    }

    public Point MousePosition
    {
        get => mousePosition;
        private set => RaiseAndSetIfChanged(ref mousePosition, value);
    }

    public IObservable<Rect> StartSelection()
    {
        return Observable.Create<Rect>(observer =>
        {
            var element = owner;
            Point? start = null;
            MouseButtonEventHandler down = (_, args) => start = args.GetPosition(element);
            MouseEventHandler move = (_, args) => MousePosition = args.GetPosition(element);
            MouseButtonEventHandler up = (_, args) =>
            {
                if (start == null)
                {
                    return;
                }

                observer.OnNext(new Rect(start.Value, args.GetPosition(element)));
                start = null;
            };
            element.MouseLeftButtonDown += down;
            element.MouseMove += move;
            element.MouseLeftButtonUp += up;
            return () =>
            {
                element.MouseLeftButtonDown -= down;
                element.MouseMove -= move;
                element.MouseLeftButtonUp -= up;
            };
        });
    }
}
