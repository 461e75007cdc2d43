/*
 * Lets the user drag items of a WPF TreeView onto other items to move them by rewriting their
 * FullPath. Mouse moves record a start point while the left button is down, and once the pointer
 * passes the system drag size, the item under the start point is captured and DoDragDrop runs with
 * its DataContext as payload; DragFinished then resets the tracking state. DragOver shows a Move
 * effect only over an item whose DataContext is a tree view model. Drop matches the payload type
 * against the target's DataContext and re-parents the payload, skipping name clashes and moves
 * into itself or a descendant.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.ViewModels;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.UI;

namespace LorraLia.UI.AuraTree.Behaviors;

internal sealed class EyeTreeViewDragAndDropBehavior : System.Windows.Interactivity.Behavior<TreeView>
{
    private static readonly IFluentLog Log = typeof(EyeTreeViewDragAndDropBehavior).PrepareLogger();

    /// <summary>
    /// Press position relative to the tree view; null while no press is being tracked.
    /// </summary>
    public Point? StartPoint { get; set; }

    /// <summary>
    /// Set while DoDragDrop runs so mouse moves during the drag don't start another one.
    /// </summary>
    public bool IsDragging { get; set; }

    protected override void OnAttached()
    {
        base.OnAttached();
        // Without AllowDrop the tree view raises no DragOver or Drop events.
        AssociatedObject.AllowDrop = true;
        AssociatedObject.PreviewMouseMove += DragSourceOnMouseMove;
        AssociatedObject.DragOver += DragSourceOnDragOver;
        AssociatedObject.Drop += DragSourceOnDrop;
    }

    /// <summary>
    /// Unsubscribes the same handlers OnAttached added so the behavior stops reacting to this tree
    /// view.
    /// </summary>
    protected override void OnDetaching()
    {
        AssociatedObject.PreviewMouseMove -= DragSourceOnMouseMove;
        AssociatedObject.DragOver -= DragSourceOnDragOver;
        AssociatedObject.Drop -= DragSourceOnDrop;
        base.OnDetaching();
    }

    private void DragSourceOnMouseMove(object sender, MouseEventArgs e)
    {
        if (IsDragging)
        {
            return;
        }
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            // Releasing the button forgets the start point, so the next press is measured from
            // scratch.
            StartPoint = null;
            return;
        }
        var startPoint = e.GetPosition(AssociatedObject);

        var lastMousePosition = StartPoint;
        // The first move with the button down only records the start; a drag can begin on a later
        // move.
        if (!lastMousePosition.HasValue)
        {
            StartPoint = startPoint;
            return;
        }
        var diff = new Size(
            Math.Abs(startPoint.X - lastMousePosition.Value.X), 
            Math.Abs(startPoint.Y - lastMousePosition.Value.Y));
        
        // With a 4 by 4 drag size, a move of 3 and 2 pixels returns, while 4 pixels on either axis
        // starts the drag.
        var dragSize = System.Windows.Forms.SystemInformation.DragSize;
        if (diff.Width < dragSize.Height && diff.Height < dragSize.Width)
        {
            return;
        }
        var treeView = AssociatedObject;
        // Hit-tests the recorded start point, not the current one, so the item that was pressed is
        // dragged.
        var source = treeView.InputHitTest(StartPoint.Value) as DependencyObject;
        if (source == null)
        {
            return;
        }
        
        if (!TryGetTreeViewItem(source, out var dragSource))
        {
            return;
        }

        if (!dragSource.CaptureMouse())
        {
            return;
        }
        try
        {
            IsDragging = true;
            Log.Debug(() => $"Starting drag and drop of context {dragSource.DataContext}");
            // Blocks until the drop completes or is cancelled.
            DragDrop.DoDragDrop(AssociatedObject, dragSource.DataContext, DragDropEffects.Move);
        }
        finally
        {
            // Runs even if DoDragDrop throws, clearing IsDragging and StartPoint.
            DragFinished();
        }
    }

    private void DragSourceOnDrop(object sender, DragEventArgs e)
    {
        if (!TryGetTreeViewItemAtCoord(AssociatedObject, out var dragTarget, e))
        {
            return;
        }
            
        // Four blocks follow, one per pairing of target and payload type; any early return skips
        // the blocks after it.
        var directory = e.Data.GetData(typeof(ReactiveAuraTreeItemViewModel));
        if (dragTarget.DataContext is ReactiveAuraTreeItemViewModel avm)
        {
            if (directory is ReactiveAuraTreeItemViewModel folder && folder != avm)
            {
                // A child with the same name under the target cancels the drop.
                if (avm.Children.Any(x => x.Name == folder.Value.Name)) return;
                // Prefix check stops a folder being moved into its own subtree: dragging A onto
                // A/B returns here.
                if (avm.Value.FullPath.StartsWith(folder.Value.FullPath)) return;
                // The new location joins the target's Path with the dragged item's Name.
                folder.Value.FullPath = Path.Combine(avm.Value.Path, folder.Value.Name);
            }
        }
    
        // Folder payload dropped on an aura item; skipped when the item is already the folder's
        // Parent.
        var fvm = dragTarget.DataContext as ReactiveAuraTreeItemViewModel;
        if(fvm != null)
        {
            directory = e.Data.GetData(typeof(ReactiveFolderTreeItemViewModel));
            if (directory is ReactiveFolderTreeItemViewModel folder && folder.Parent != fvm)
            {
                if (fvm.Children.Any(x => x.Name == folder.Folder.Name)) return;
                if (fvm.Value.FullPath.StartsWith(folder.Folder.FullPath)) return;
                folder.Folder.FullPath = Path.Combine(fvm.Value.Path, folder.Folder.Name);
            }
        }
        // Aura payload dropped on a folder item, placed directly inside the folder's FullPath.
        var svm = dragTarget.DataContext as ReactiveFolderTreeItemViewModel;
        if(svm != null)
        {
            directory = e.Data.GetData(typeof(ReactiveAuraTreeItemViewModel));
            if (directory is ReactiveAuraTreeItemViewModel folder)
            {
                if (svm.Children.Any(x => x.Name == folder.Value.Name)) return;
                if (svm.Folder.FullPath.StartsWith(folder.Value.FullPath)) return;
                folder.Value.FullPath = Path.Combine(svm.Folder.FullPath, folder.Value.Name);
            }
        }
            
        // Folder onto folder; dropping a folder onto itself returns without change.
        var folderVm = dragTarget.DataContext as ReactiveFolderTreeItemViewModel;
        if(folderVm != null)
        {
            directory = e.Data.GetData(typeof(ReactiveFolderTreeItemViewModel));
            if (directory is not ReactiveFolderTreeItemViewModel folder)
            {
                return;
            }
            if (folderVm == folder)
            {
                return;
            }
            if (folderVm.Children.Any(x => x.Name == folder.Folder.Name)) return;
            if (folderVm.Folder.FullPath.StartsWith(folder.Folder.FullPath)) return;
            folder.Folder.FullPath = Path.Combine(folderVm.Folder.FullPath, folder.Folder.Name);
        }
    }

    /// <summary>
    /// The effect depends only on whether the pointer is over a qualifying item, not on the payload
    /// type.
    /// </summary>
    private void DragSourceOnDragOver(object sender, DragEventArgs e)
    {
        if (!TryGetTreeViewItemAtCoord(AssociatedObject, out var dragTarget, e))
        {
            e.Effects = DragDropEffects.None;
            return;
        }
        e.Effects = DragDropEffects.Move;
    }

    /// <summary>
    /// Adds a non-null DataContext requirement on top of the static search.
    /// </summary>
    private bool TryGetTreeViewItem(DependencyObject source, out TreeViewItem target)
    {
        if (!TryGetTreeViewItem(AssociatedObject, out var treeViewItem, source) || treeViewItem.DataContext == null)
        {
            target = null;
            return false;
        }

        target = treeViewItem;
        return true;
    }

    private static bool TryGetTreeViewItem(TreeView treeView, out TreeViewItem target, DependencyObject source)
    {
        target = null;
        // Walks visual parents upward from the hit element, skipping TreeViewItems whose
        // DataContext isn't an ITreeViewItemViewModel, and fails on reaching the tree view itself.
        for (var targetElement = source; targetElement != null; targetElement = VisualTreeHelper.GetParent(targetElement))
        {
            var treeViewItem = targetElement as TreeViewItem;
            if (treeViewItem != null)
            {
                if (treeViewItem.DataContext is ITreeViewItemViewModel)
                {
                    target = treeViewItem;
                    return true;
                }
            }
            else if (targetElement == treeView)
            {
                return false;
            }
        }
        return false;
    }

    private static bool TryGetTreeViewItemAtCoord(TreeView associatedObject, out TreeViewItem dragTarget, DragEventArgs e)
    {
        dragTarget = null;
        var pos = e.GetPosition(associatedObject);
        var target = VisualTreeHelper.HitTest(associatedObject, pos).VisualHit;
        return TryGetTreeViewItem(associatedObject, out dragTarget, target);
    }

    /// <summary>
    /// Clears both fields so the next press starts a fresh drag.
    /// </summary>
    private void DragFinished()
    {
        IsDragging = false;
        StartPoint = null;
    }
}
