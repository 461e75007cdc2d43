/*
 * Wraps a DynamicData tree node as a view-model whose child lines are built lazily. The first read
 * of Children connects to the node's child cache, optionally moves changes onto the given
 * scheduler, maps each child through createChild, and disposes lines as they leave the cache.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Kernel;
using PoeShared.Scaffolding;

namespace LorraLia.UI.AuraTree.ViewModels;

internal sealed class TreeNodeViewModel<T, TKey, TLine> : DisposableReactiveObject, ITreeNodeWithChildren<T, TKey, TLine>
    where T : class
    where TLine : class
{
    private readonly Lazy<IObservableCache<TLine, TKey>> lineCache;
    
    private readonly Node<T, TKey> node;
    private readonly Optional<T> parent;
    
    public TreeNodeViewModel(Node<T, TKey> node, Func<Node<T, TKey>, TLine> createChild, IScheduler? scheduler = null)
    {
        this.node = node.AddTo(Anchors);
        // A root node has no parent, so Parent holds None.
        parent = node.Parent.HasValue ? node.Parent.Value.Item : Optional<T>.None;
        
        // Lazy defers the subscription until Children is first read.
        lineCache = new Lazy<IObservableCache<TLine, TKey>>(() =>
        {
            var obs = this.node.Children.Connect();
            
            var observable = scheduler != null ? obs.ObserveOn(scheduler) : obs;

            return observable
                .Transform(createChild)
                .DisposeMany()
                .AsObservableCache(true);
        });
    }

    public Node<T, TKey> Node => node;

    public T Item => Node.Item;

    public Optional<T> Parent => parent;

    public IObservableCache<TLine, TKey> Children => lineCache.Value;
    
    public bool Equals(ITreeNodeWithChildren<T, TKey, TLine>? other)
    {
        // Only Item is compared, and a null Item gives false.
        return Item?.Equals(other?.Item) == true;
    }
}
