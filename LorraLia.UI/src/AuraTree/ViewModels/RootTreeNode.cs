/*
 * Wraps a top-level item and an observable cache of its children as a tree node that has no
 * parent.
 */
using System;
using DynamicData;
using DynamicData.Kernel;

namespace LorraLia.UI.AuraTree.ViewModels;

internal sealed class RootTreeNode<TField, TKey, TChild> : ITreeNodeWithChildren<TField, TKey, TChild>, IDisposable, IEquatable<ITreeNodeWithChildren<TField, TKey, TChild>>
    where TField : class
    where TChild : class
{
    private readonly TField item;
    private readonly IObservableCache<TChild, TKey> children;
    /// <summary>
    /// Stays None for every instance, because a root node has no parent.
    /// </summary>
    private readonly Optional<TField> parent = Optional<TField>.None;

    public RootTreeNode(TField item, IObservableCache<TChild, TKey> children)
    {
        this.item = item;
        this.children = children;
    }

    /// <summary>
    /// Does nothing, so the children cache passed in is not disposed here.
    /// </summary>
    public void Dispose()
    {
    }

    public bool Equals(ITreeNodeWithChildren<TField, TKey, TChild> other)
    {
        // Equality compares only the wrapped items. The result is false when Item is null, and the
        // children are ignored.
        return Item?.Equals(other?.Item) ?? false;
    }

    public TField Item => item;
    public Optional<TField> Parent => parent;
    public IObservableCache<TChild, TKey> Children => children;
}
