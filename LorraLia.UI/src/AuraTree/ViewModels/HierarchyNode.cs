/*
 * Holds one tree item and the observable cache of its children, with equality based on the item.
 * The parent is fixed to None, and Dispose releases nothing, so the children cache is not disposed
 * here.
 */
using System;
using PoeShared.Scaffolding;

namespace LorraLia.UI.AuraTree.ViewModels
{
    internal sealed class HierarchyNode<TItem, TKey, TChild> : ITreeNodeWithChildren<TItem, TKey, TChild>, IDisposable, IEquatable<ITreeNodeWithChildren<TItem, TKey, TChild>> where TItem : class where TChild : class
    {
        private readonly TItem item;
        /// <summary>
        /// Nothing assigns this field, so Parent always returns None.
        /// </summary>
        private readonly DynamicData.Kernel.Optional<TItem> parent = DynamicData.Kernel.Optional<TItem>.None;
        private readonly DynamicData.IObservableCache<TChild, TKey> children;

        public HierarchyNode(TItem item, DynamicData.IObservableCache<TChild, TKey> children)
        {
            this.item = item;
            this.children = children;
        }

        public void Dispose() { }

        public bool Equals(ITreeNodeWithChildren<TItem, TKey, TChild> other)
        {
            // Returns false when this node's Item is null. Otherwise it compares Item with the
            // other node's Item, or with null when the other node is null.
            return (Item == null ? (false) : true) && Item.Equals((other == null ? (default(TItem)) : other.Item));
        }

        public TItem Item
        {
            get
            {
                return item;
            }
        }

        public DynamicData.Kernel.Optional<TItem> Parent
        {
            get
            {
                return parent;
            }
        }

        public DynamicData.IObservableCache<TChild, TKey> Children
        {
            get
            {
                return children;
            }
        }
    }
}
