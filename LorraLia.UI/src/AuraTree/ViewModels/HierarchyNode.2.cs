/*
 * Pairs one item with an observable cache of its children to form a tree node; the parent is
 * always empty, and equality looks only at the item.
 */
using System;
using DynamicData;
using DynamicData.Kernel;
namespace LorraLia.UI.AuraTree.ViewModels;
internal sealed class HierarchyNode<TObject, TKey, TChild>
    : ITreeNode<TObject, TKey, TChild>, IDisposable, IEquatable<ITreeNode<TObject, TKey, TChild>>
    where TObject : class
    where TChild : class
{
    private readonly Optional<TObject> parent = Optional<TObject>.None;
    private readonly TObject item;
    private readonly IObservableCache<TChild, TKey> children;
    public HierarchyNode(TObject item, IObservableCache<TChild, TKey> children)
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
    public bool Equals(ITreeNode<TObject, TKey, TChild> other)
    {
        // A null Item makes this node unequal to any node, even one whose Item is also null;
        // otherwise the other node's Item, or null when other is null, goes to Item.Equals.
        if (Item != null)
        {
            return Item.Equals(other?.Item);
        }
        return false;
    }
    public TObject Item => item;
    public Optional<TObject> Parent => parent;
    public IObservableCache<TChild, TKey> Children => children;
}
