using System;
using System.ComponentModel;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Linq;
using System.Threading.Tasks;
using DynamicData;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.Services;
using LorraLia.UI.AuraTree.ViewModels;
using PoeShared.UI;
using Xunit;

namespace LorraLia.Tests
{
    public sealed class AuraTreeTests
    {
        private sealed class Item : IAuraItemModel
        {
            public event PropertyChangedEventHandler PropertyChanged;

            public string Id { get; init; }

            public IAuraProperties Properties { get; set; }

            public string FullPath { get; set; }

            public void Dispose()
            {
            }
        }

        private sealed class Node : TreeViewItemViewModelBase
        {
            public Node(string id, params ITreeViewItemViewModel[] children)
                : base(new HierarchyNode<IAuraItemModel, string, ITreeViewItemViewModel>(new Item { Id = id }, Cache(children)))
            {
                Name = id;
            }

            private static IObservableCache<ITreeViewItemViewModel, string> Cache(ITreeViewItemViewModel[] children)
            {
                var cache = new SourceCache<ITreeViewItemViewModel, string>(x => ((Node) x).Id);
                cache.AddOrUpdate(children);
                return cache.AsObservableCache();
            }
        }

        [Fact]
        public async Task RenameCommitsOrCancelsAndRefusesASiblingsName()
        {
            var a = new Node("A");
            var b = new Node("B");
            var root = new Node("Root", a, b);
            Assert.Same(root, b.Parent);

            await b.RenameCommand.ExecuteAsync(null);
            Assert.True(b.IsFlipped);
            await b.CancelRenameCommand.ExecuteAsync(null);
            Assert.False(b.IsFlipped);
            Assert.Equal("B", b.Name);

            await a.RenameCommand.ExecuteAsync(null);
            await b.RenameCommand.ExecuteAsync(null);
            Assert.False(a.IsFlipped);
            await b.RenameCommand.ExecuteAsync("A");
            Assert.NotNull(b.RenameCommand.Error);
            Assert.Equal("B", b.Name);

            await b.RenameCommand.ExecuteAsync(" C ");
            Assert.Equal("C", b.Name);
            Assert.False(b.IsFlipped);
        }

        private sealed class Adapter : AuraTreeAdapterBase
        {
            public Adapter() : base(null, ImmediateScheduler.Instance)
            {
            }

            public void Apply(Node node)
            {
                node.Filter = x => CreateFilterMatchStream((TreeViewItemViewModelBase) x).Select(y => y.Value);
            }

            protected override IAuraTreeAuraNode CreateAuraNodeWrapper(ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel> node) => throw new NotSupportedException();

            protected override IAuraTreeFolderNode CreateFolderNodeWrapper(ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel> node) => throw new NotSupportedException();
        }

        [Fact]
        public void FilterKeepsMatchingAurasAndTheirFoldersByTextOrRegexWithMatchCase()
        {
            var aura = new Node("Mana Flask");
            var other = new Node("Life");
            var folder = new Node("Potions", aura);
            var adapter = new Adapter();
            foreach (var node in new[] { aura, other, folder })
            {
                adapter.Apply(node);
            }

            Assert.True(aura.MatchesFilter && other.MatchesFilter && folder.MatchesFilter);

            adapter.FilterText = " flask ";
            Assert.True(aura.MatchesFilter);
            Assert.False(other.MatchesFilter);
            Assert.False(folder.ItemMatchesFilter);
            Assert.True(folder.MatchesFilter);

            adapter.FilterMatchCase = true;
            Assert.False(aura.MatchesFilter);

            adapter.FilterText = "^M.*k$";
            Assert.False(aura.MatchesFilter);
            adapter.FilterIsRegex = true;
            Assert.True(aura.MatchesFilter);
            Assert.False(other.MatchesFilter);
        }
    }
}
