/*
 * Keeps a set of aura view models keyed by id, and a cache of graph nodes that wrap them for
 * display in a reactive MSAGL-backed graph. Add and Remove throw ArgumentException for a duplicate
 * or absent id before they change the aura cache. When an aura is added, its node is looked up by
 * id or newly built. When an aura is removed, its node is dropped and disposed only if the aura is
 * still gone and no drawn edge names its id. Each node is colored by a three-state activity flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows.Media;
using Microsoft.Msagl.Drawing;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Controls.MsGraphViewer;
using LorraLia.Controls.Scaffolding;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.Shared.Services;
using QuikGraph;
using Color = System.Windows.Media.Color;

namespace LorraLia.UI.Core.Models
{
    public partial class AuraDependenciesGraph : DisposableReactiveObject
    {
        private static readonly IFluentLog Log = typeof(AuraDependenciesGraph).PrepareLogger();
        /// <summary>
        /// Keyed by aura Id: Add, Remove and CleanupGraphNode all look auras up by that key.
        /// </summary>
        private readonly ISourceCache<IAuraViewModel, string> auras;
        /// <summary>
        /// Node cache keyed by the same id string, so an aura and its node share a key.
        /// </summary>
        private readonly ISourceCache<AuraNode, string> auraItems;
        private readonly AdjacencyGraph<AuraNode, TaggedEdge<AuraNode, string>> adjacencyGraph;
        private readonly IScheduler uiScheduler;
        private readonly ReactiveGraph graph;
        
        public ReactiveGraph Graph => graph;

        /// <summary>
        /// Live view over the aura cache, not a snapshot.
        /// </summary>
        public IEnumerable<IAuraViewModel> Items => auras.Items;

        public void Add(IAuraViewModel aura)
        {
            Log.Debug($"Adding aura {aura} (currently {auras.Count} auras)");
            // Rejects duplicates up front, so the AddOrUpdate below never replaces an existing
            // entry.
            if (auras.Lookup(aura.Id).HasValue)
            {
                Log.Warn($"Aura {aura} is already added to the graph, aura collection:\n{auras.Items.ToStringTable(x => new {x?.Id, x?.Name})}");
                throw new ArgumentException($"Aura {aura.Id} already added");
            }

            auras.AddOrUpdate(aura);
            Log.Debug($"Aura {aura} added, currently {auras.Count} elements");
        }
        
        public void Remove(IAuraViewModel aura)
        {
            Log.Debug($"Removing aura {aura} (currently {auras.Count} auras)");
            // The stored instance is removed, not the argument, so a different view model with the
            // same Id still removes the cached one.
            var maybeExisting = auras.Lookup(aura.Id);
            if (!maybeExisting.HasValue)
            {
                Log.Warn($"Aura {aura} does not existing in the graph auras, items:\n{auras.Items.ToStringTable(x => new {x.Id, x.Name})}");
                throw new ArgumentException($"Aura {aura.Id} is not in the graph");
            }

            Log.Debug($"Removing existing aura {maybeExisting.Value} from aura graph");
            auras.Remove(maybeExisting.Value);
            Log.Debug($"Removed existing aura {maybeExisting.Value}, remained to be {auras.Count} elements");
        }
        
        /// <summary>
        /// Lookup-or-create: returns the cached node for the aura's id if there is one, otherwise
        /// builds a new AuraNode bound to this graph; it does not insert the node into auraItems.
        /// </summary>
        private AuraNode CreateAuraItem(IAuraViewModel aura)
        {
            var maybeAuraItem = auraItems.Lookup(aura.Id);
            if (maybeAuraItem.HasValue)
            {
                Log.Debug($"Item already initialized in cache for aura {aura}: {maybeAuraItem.Value}");
                return maybeAuraItem.Value;
            }

            Log.Debug($"Initializing aura graph clone: {aura}");
            var result = new AuraNode(this, aura);
            Log.Debug($"Initialized aura graph clone for {aura}: {result}");
            return result;
        }
        
        /// <summary>
        /// Drops a removed aura's node only when three checks pass: a node exists, the aura is
        /// absent from the aura cache, and no edge still refers to it.
        /// </summary>
        private void CleanupGraphNode(IAuraViewModel aura)
        {
            var maybeGraphNode = auraItems.Lookup(aura.Id);
            if (!maybeGraphNode.HasValue)
            {
                Log.Debug($"There are no existing graph nodes for aura {aura}, not going to cleanup");
                return;
            }
            
            // Covers an aura with the same id that was added again, which keeps the existing node
            // alive.
            if (auras.Lookup(aura.Id).HasValue)
            {
                Log.Debug("Aura is still here, not going to cleanup");
                return;
            }
            
            // Edges are matched by id string on either end; with edges A=>B and B=>C, removing B
            // finds two edges and keeps its node.
            var existingEdges = Graph.Graph.Edges.Where(x => x.Source == aura.Id || x.Target == aura.Id).ToArray();
            Log.Debug($"Found graph node {maybeGraphNode.Value} for removed aura {aura}, existing edges: {existingEdges.Length}");
            if (existingEdges.Length == 0)
            {
                Log.Debug($"No remaining edges for aura {maybeGraphNode.Value}, cleaning up");
                // Removed from the cache before disposal, so later lookups for this id build a
                // fresh node rather than return the disposed one.
                auraItems.RemoveKey(maybeGraphNode.Value.Id);
                maybeGraphNode.Value.Dispose();
                return;
            }
            
            Log.Debug($"There are {existingEdges.Length} remaining edges for aura {maybeGraphNode.Value} (dependees: {aura}), not removing it:\n{existingEdges.Select(x => $"{x.Source}=>{x.Target}").DumpToString()}");
        }

        private void AddNode(AuraNode item)
        {
            // Forwards the wrapped drawing node, not the AuraNode itself.
            graph.AddNode(item.Node);
        }

        private void RemoveNode(AuraNode item)
        {
            graph.RemoveNode(item.Node);
        }
        
        private void OnAuraAdded(IAuraViewModel aura)
        {
            var graphNode = CreateAuraItem(aura);
        }

        private void OnAuraRemoved(IAuraViewModel aura)
        {
            CleanupGraphNode(aura);
        }

        private sealed partial class AuraNode : DisposableReactiveObject
        {
            private readonly ReadOnlyObservableCollection<IAuraEvaluator> links;
            private readonly IAuraViewModel aura;
            private readonly string id;
            private readonly Node node;

            public ReadOnlyObservableCollection<IAuraEvaluator> Links => links;

            public IAuraViewModel Aura => aura;

            public string Id => id;

            public Node Node => node;
    
            /// <summary>
            /// Maps the flag: true gives green, false gives red, and null gives orange.
            /// </summary>
            private static Color GetColor(bool? isActive)
            {
                if (isActive.HasValue)
                {
                    if (isActive.Value)
                    {
                        return Colors.Green;
                    }
                    else
                    {
                        return Colors.Red;
                    }
                }

                return Colors.Orange;
            }

            public override string ToString()
            {
                return $"Graph item (aura {Aura}, links: {Links.ToStringTable()})";
            }
        }
    }
}
