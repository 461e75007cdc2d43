/*
 * While the mouse rests over a selection adorner, this finds the window under it and exposes it as
 * SelectionCandidate; SelectWindow does the same for a rectangle the user drags. Both paths turn
 * the adorner's owner coordinates into a screen rectangle and pass it to SelectWindowInternal.
 * That method uses SelectStickyWindow to pick the topmost visible window of another process whose
 * client area holds the rectangle's top-left corner. The result holds the region relative to that
 * client area and in screen coordinates, or only a Reason when no window matched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows;
using LorraLia.Controls.ViewModels;
using LorraLia.OnTopReplica;
using PoeShared.WindowSeekers;
using LorraLia.Shared.Services;
using log4net;
using PoeShared.Native;
using PoeShared.RegionSelector;
using PoeShared.Scaffolding;
using ReactiveUI;
using Unity;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace LorraLia.UI.RegionSelector.ViewModels
{
    internal sealed class RegionSelectorViewModel : DisposableReactiveObject, IRegionSelectorViewModel
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RegionSelectorViewModel));

        private static readonly TimeSpan ScanFrequency = TimeSpan.FromMilliseconds(ConstantArrays.GetDouble(4));
        /// <summary>
        /// Windows owned by this process are skipped, so a selection never resolves to this
        /// application's own windows.
        /// </summary>
        private static readonly int CurrentProcessId = Process.GetCurrentProcess().Id;
        private static readonly double MinimumAllowedRegionSize = ConstantArrays.GetDouble(10);

        private RegionSelectorResult selectionCandidate;

        private readonly IWindowSeeker windowSeeker;
        private readonly ISelectionAdornerViewModel selectionAdorner;

        public RegionSelectorViewModel(
            IWindowSeeker windowSeeker,
            ISelectionAdornerViewModel selectionAdorner,
            [Dependency("UiScheduler")] IScheduler uiScheduler)
        {
            this.windowSeeker = windowSeeker;
            this.selectionAdorner = selectionAdorner.AddTo(Anchors);
            // Refreshes the seeker's window list once at construction; SelectStickyWindow reads
            // windowSeeker.Windows as it stands at each call. The pipeline below drops updates
            // with no Owner because PointToScreen needs one. After throttling it rereads the
            // adorner on the UI scheduler, since WPF elements can only be used on their own
            // thread.
            OnDebug();

            // The candidate is the window under the mouse: a probe of the minimum size at the mouse
            // position, taken once the mouse rests for the scan period.
            selectionAdorner.WhenAnyValue(x => x.MousePosition, x => x.Owner)
                .Where(x => x.Item2 != null)
                .Throttle(ScanFrequency)
                .ToUnit()
                .ObserveOn(uiScheduler)
                .Select(AdornerMousePosition)
                .Select(x => new Rect(x.Owner.PointToScreen(x.MousePosition), new System.Windows.Size(MinimumAllowedRegionSize, MinimumAllowedRegionSize)).ToWinRectangle())
                .Select(SelectWindowInternal)
                .Subscribe(OnSelectionCandidate)
                .AddTo(Anchors);
        }

        public ISelectionAdornerViewModel SelectionAdorner => selectionAdorner;

        public IObservable<RegionSelectorResult> SelectWindow(Size minAllowedSize)
        {
            // The adorner gives a rectangle in the owner's coordinates; both of its corners are
            // turned into screen coordinates.
            return selectionAdorner.StartSelection()
                .Select(x => new Rect(selectionAdorner.Owner.PointToScreen(x.TopLeft), selectionAdorner.Owner.PointToScreen(x.BottomRight)).ToWinRectangle())
                .Do(x => Log.Debug($"Scaling from {x}"))
                .Select(FilterTooSmallSelection(minAllowedSize))
                .Select(SelectWindowInternal)
                .Do(x => Log.Debug($"Selected {x}"));
        }

        public RegionSelectorResult SelectionCandidate
        {
            get => selectionCandidate;
            // Change notification fires only when the new result differs from the stored one.
            private set => RaiseAndSetIfChanged(ref selectionCandidate, value);
        }

        private RegionSelectorResult SelectWindowInternal(Rectangle absoluteSelection)
        {
            // System.Drawing's IsEmpty needs X, Y, Width and Height all zero, so a zero-size
            // rectangle from FilterTooSmallSelection at (100, 200) is not empty here and still
            // goes on to the window search.
            if (absoluteSelection.IsEmpty)
            {
                return new RegionSelectorResult {Reason = "Result area is empty"};
            }

            Log.Debug($"Check absolute selection bounds {absoluteSelection}");

            // The returned selection is relative to the matched window's client area.
            var (matchingWin, selection) = SelectStickyWindow(absoluteSelection, windowSeeker.Windows);
            if (matchingWin != null)
            {
                var absoluteInGame = selection;
                // Rectangle is a struct, so this shifts only the copy and Selection stays
                // client-relative. Example: client bounds at (100, 50), selection (50, 30, 200,
                // 100) gives AbsoluteSelection (150, 80, 200, 100).
                absoluteInGame.Offset(matchingWin.ClientBounds.Left, matchingWin.ClientBounds.Top);
                Log.Debug($"Selected absolute area {absoluteSelection} to client window {matchingWin}");
                return new RegionSelectorResult
                {
                    AbsoluteSelection = absoluteInGame,
                    Selection = selection,
                    Window = matchingWin,
                    Reason = "Success"
                };
            }

            Log.Warn($"Discarding {absoluteSelection} - There is no suitable window found");
            return new RegionSelectorResult
            {
                Reason = $"Failed to find window at selected area {absoluteSelection}"
            };
        }

        private static (IWindowHandle Window, Rectangle Intersection) SelectStickyWindow(
            Rectangle absoluteSelection,
            IEnumerable<IWindowHandle> windows)
        {
            // Only the top-left corner is tested for containment, so a selection spanning several
            // windows goes to the window under that corner.
            var structure = new
            {
                Source = absoluteSelection,
                TopLeft = new Point(absoluteSelection.Left, absoluteSelection.Top)
            };
            var windowsWithIntersections = windows
                .Where(x => x.ProcessId != CurrentProcessId)
                .Where(x => UnsafeNative.WindowIsVisible(x.Handle))
                .Where(x => x.ClientBounds.IsNotEmpty())
                .Where(x => x.ClientBounds.Contains(structure.TopLeft))
                .Select(win =>
                {
                    Rectangle intersection;
                    // A zero width or height, as FilterTooSmallSelection produces, selects the
                    // window's whole client area instead of a clipped part.
                    if (absoluteSelection.Width > 0 && absoluteSelection.Height > 0)
                    {
                        intersection = win.ClientBounds;
                        intersection.Intersect(absoluteSelection);
                        // Example: client bounds (100, 50, 800, 600) and selection (150, 80, 900,
                        // 100) clip to (150, 80, 750, 100), then shift to (50, 30, 750, 100)
                        // relative to the client area.
                        intersection.Offset(-win.ClientBounds.Left, -win.ClientBounds.Top);
                    }
                    else
                    {
                        intersection = new Rectangle(0, 0, win.ClientBounds.Width, win.ClientBounds.Height);
                    }

                    return new
                    {
                        Window = win,
                        Intersection = intersection,
                        IntersectionArea = intersection.Width * intersection.Height
                    };
                })
                .Where(x => x.Intersection.IsNotEmpty())
                .OrderBy(x => x.Window.ZOrder)
                .ToArray();

            // Among the remaining candidates the topmost handle wins; if no candidate has the
            // returned handle, FirstOrDefault yields null and the empty pair is returned.
            var matchingHwnd = UnsafeNative.GetTopmostHwnd(windowsWithIntersections.Select(x => x.Window.Handle).ToArray());
            var actualIntersection = windowsWithIntersections
                .FirstOrDefault(x => x.Window.Handle == matchingHwnd);

            if (actualIntersection != null)
            {
                return (actualIntersection.Window, actualIntersection.Intersection);
            }

            return (null, Rectangle.Empty);
        }

        private Func<Rectangle, Rectangle> FilterTooSmallSelection(Size minAllowedSize)
        {
            return selection =>
            {
                if (selection.Width >= minAllowedSize.Width && selection.Height >= minAllowedSize.Height)
                {
                    return selection;
                }

                // Keeping the position but dropping the size makes SelectStickyWindow take the
                // whole client area of the window under that point.
                var result = new Rectangle(selection.X, selection.Y, 0, 0);
                Log.Debug($"Selection is too small {selection}, min allowed size is {minAllowedSize}, resulting selection: {result}");
                return result;
            };
        }

        private (System.Windows.Point MousePosition, UIElement Owner) AdornerMousePosition(Unit arg)
        {
            // The adorner is read at call time, so the values are the latest ones after the
            // throttle and not those that started it.
            return (selectionAdorner.MousePosition, selectionAdorner.Owner);
        }

        private void OnSelectionCandidate(RegionSelectorResult selection)
        {
            SelectionCandidate = selection;
        }

        private void OnDebug()
        {
            windowSeeker.Refresh();
        }
    }
}
