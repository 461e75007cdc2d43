using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Linq;
using System.Threading.Tasks;
using DynamicData;
using LorraLia.Shared;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using PoeShared.Prism;
using LorraLia.UI.AuraTree.Services;
using LorraLia.UI.AuraTree.ViewModels;
using PoeShared.UI;
using Unity;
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

        /// <summary>An interface whose properties keep what is set, and read default otherwise.</summary>
        public class Fake : DispatchProxy
        {
            private readonly Dictionary<string, object> values = new();

            public static T Of<T>(params (string Name, object Value)[] values)
            {
                var fake = Create<T, Fake>();
                foreach (var (name, value) in values)
                {
                    ((Fake) (object) fake).values[name] = value;
                }

                return fake;
            }

            protected override object Invoke(MethodInfo method, object[] args)
            {
                if (method.Name.StartsWith("set_"))
                {
                    values[method.Name[4..]] = args[0];
                }

                return method.Name.StartsWith("get_") && values.TryGetValue(method.Name[4..], out var value) ? value
                    : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
            }
        }

        private sealed class Factory<T> : IFactory<T, IEyeTreeViewAdapter, ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel>>
        {
            private readonly Func<IEyeTreeViewAdapter, ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel>, T> create;

            public Factory(Func<IEyeTreeViewAdapter, ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel>, T> create) => this.create = create;

            public T Create(IEyeTreeViewAdapter owner, ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel> node) => create(owner, node);
        }

        [Fact]
        public async Task TreeFollowsTheFoldersAndAurasTheWorkspaceCreatesAndItsFilterKeepsTheFolderOfAMatch()
        {
            using var start = new ProgramStart();
            var workspace = start.Container.Resolve<IEyeAuraWorkspace>();
            using var adapter = start.Container.Resolve<IEyeTreeViewAdapter>();

            await workspace.CreateFolderAsync(new AuraFolderProperties { FullPath = "Potions" });
            await workspace.CreateAura(new OverlayAuraProperties { Id = "mana", FullPath = System.IO.Path.Combine("Potions", "Mana") });
            await workspace.CreateAura(new OverlayAuraProperties { Id = "life", FullPath = "Life" });

            var folder = adapter.TreeViewItems.OfType<ReactiveFolderTreeItemViewModel>().Single();
            var life = adapter.TreeViewItems.OfType<ReactiveAuraTreeItemViewModel>().Single();
            var mana = folder.Children.OfType<ReactiveAuraTreeItemViewModel>().Single();
            Assert.Equal(("Potions", "Life", "Mana"), (folder.Name, life.Name, mana.Name));
            Assert.Equal(3, adapter.TreeViewItemsById.Count);

            adapter.FilterText = "mana";
            Assert.True(mana.MatchesFilter);
            Assert.True(folder.MatchesFilter);
            Assert.False(life.MatchesFilter);

            adapter.SelectedItem = mana;
            Assert.Same(mana.Value, adapter.SelectedAura);
            Assert.True(mana.IsSelected);
        }

        [Fact]
        public async Task ItemsMadeInAFolderKeepItsPathAndARenameMovesThemAlsoUnderTheSelectorsTree()
        {
            using var start = new ProgramStart();
            var workspace = start.Container.Resolve<IEyeAuraWorkspace>();
            var adapter = start.Container.Resolve<IEyeTreeViewAdapter>();
            await workspace.CreateFolderAsync(new AuraFolderProperties { FullPath = "Alpha" });

            // The main window's new folder command in "Alpha", twice, and its new aura command in the first.
            var folder = await adapter.FindTreeItemAsync(System.IO.Path.Combine("Alpha", "New Folder"));
            var other = await adapter.FindTreeItemAsync(System.IO.Path.Combine("Alpha", "New Folder"));
            var aura = (await workspace.FindAurasAsync(new ImportOptions(new[] { OverlayAuraProperties.Default with { Path = folder.FullPath, Name = "Boss" } }) { FixInvalidIds = true })).Single();
            var inner = await workspace.CreateFolderAsync(new AuraFolderProperties { FullPath = System.IO.Path.Combine(folder.FullPath, "Inner") });
            Assert.Equal((System.IO.Path.Combine("Alpha", "New Folder"), System.IO.Path.Combine("Alpha", "New Folder (1)")), (folder.Folder.FullPath, other.Folder.FullPath));
            Assert.Equal(System.IO.Path.Combine("Alpha", "New Folder", "Boss"), aura.FullPath);

            using var selector = start.Container.Resolve<LorraLia.UI.AuraListEvaluator.IAuraListEvaluatorViewModel>();
            Assert.Equal(System.IO.Path.Combine("Alpha", "New Folder", "Boss"), aura.FullPath);

            folder.RenameCommand.Execute(null);
            folder.RenameCommand.Execute("Raid");
            var raid = System.IO.Path.Combine("Alpha", "Raid");
            Assert.Equal((raid, raid, System.IO.Path.Combine(raid, "Boss")), (folder.FullPath, folder.Folder.FullPath, aura.FullPath));
            Assert.Same(aura, workspace.AurasByPath.Lookup(System.IO.Path.Combine(raid, "Boss")).Value);
            Assert.Same(folder.Folder, workspace.FoldersByPath.Lookup(raid).Value);
            Assert.Same(inner, workspace.FoldersByPath.Lookup(System.IO.Path.Combine(raid, "Inner")).Value);
            Assert.False(workspace.FoldersByPath.Lookup(System.IO.Path.Combine("Alpha", "New Folder")).HasValue);
        }

        [Fact]
        public async Task DropMovesAnAuraAndAFolderWithItsAuraInTheTreeAndItsPathLookUpsAtOnce()
        {
            using var start = new ProgramStart();
            var workspace = start.Container.Resolve<IEyeAuraWorkspace>();
            var adapter = start.Container.Resolve<IEyeTreeViewAdapter>();
            foreach (var path in new[] { "Potions", "Source", "Target" })
            {
                await workspace.CreateFolderAsync(new AuraFolderProperties { FullPath = path });
            }

            await workspace.CreateAura(new OverlayAuraProperties { Id = "mana", FullPath = "Mana" });
            await workspace.CreateAura(new OverlayAuraProperties { Id = "boss", FullPath = System.IO.Path.Combine("Target", "Boss") });
            ReactiveFolderTreeItemViewModel Node(string name) => adapter.TreeViewItems.OfType<ReactiveFolderTreeItemViewModel>().Single(x => x.Name == name);

            // The drop handler's statements: aura "Mana" onto "Potions", then folder "Target" onto "Source".
            var mana = adapter.TreeViewItems.OfType<ReactiveAuraTreeItemViewModel>().Single();
            mana.Value.FullPath = System.IO.Path.Combine(Node("Potions").Folder.FullPath, mana.Value.Name);
            var target = Node("Target");
            target.Folder.FullPath = System.IO.Path.Combine(Node("Source").Folder.FullPath, target.Folder.Name);

            Assert.Equal(new[] { "Potions", "Source" }, adapter.TreeViewItems.Select(x => x.Name).OrderBy(x => x));
            Assert.Equal("Mana", Node("Potions").Children.Single().Name);
            var moved = (ReactiveFolderTreeItemViewModel) Node("Source").Children.Single();
            Assert.Equal(("Target", "Boss"), (moved.Name, moved.Children.Single().Name));
            var boss = System.IO.Path.Combine("Source", "Target", "Boss");
            Assert.True(workspace.AurasByPath.Lookup(System.IO.Path.Combine("Potions", "Mana")).HasValue && workspace.AurasByPath.Lookup(boss).HasValue);
            Assert.False(workspace.AurasByPath.Lookup("Mana").HasValue || workspace.FoldersByPath.Lookup("Target").HasValue);
            Assert.Same(target.Folder, workspace.FoldersByPath.Lookup(System.IO.Path.Combine("Source", "Target")).Value);
            Assert.Equal(3, workspace.FoldersById.Count);

            await workspace.CloseTabAsync("mana");
            Assert.Empty(Node("Potions").Children);
        }

        [Fact]
        public async Task LockedFolderIsRemovedWithItsAurasOnceTheUserConfirms()
        {
            using var start = new ProgramStart();
            var workspace = start.Container.Resolve<IEyeAuraWorkspace>();
            var folder = await workspace.CreateFolderAsync(new AuraFolderProperties { FullPath = "Raid" });
            await workspace.CreateAura(new OverlayAuraProperties { Id = "boss", FullPath = System.IO.Path.Combine("Raid", "Boss") });
            folder.EditMode = AuraEditMode.ReadOnly;

            var messages = (LorraLia.UI.MainWindow.Services.MessageBoxService) start.Container.Resolve<PoeShared.Dialogs.Services.IMessageBoxService>();
            var removal = workspace.CloseTabAsync(folder.Id);
            messages.MessageBox.CloseMessageBoxCommand.Execute(PoeShared.Dialogs.ViewModels.MessageBoxElement.Yes);
            await removal;
            Assert.Empty(workspace.TabListById.Items);
            Assert.False(workspace.FoldersByPath.Lookup("Raid").HasValue);
        }

        private sealed class Clock : PoeShared.IClock
        {
            public DateTime UtcNow => DateTime.UtcNow;

            public DateTime Now => DateTime.Now;
        }

        [Fact]
        public void AuraFollowsItsFolderWhenTheFolderMovesIntoAnotherFolder()
        {
            var folders = new AuraFolderService(new Clock(), new CoreFactory<IAuraFolderModel, AuraFolderProperties>(x => new LorraLia.UI.Core.Models.AuraFolderModel(x, null, null)), new UniqueIdGenerator());
            var potions = folders.GetFolderByPath("Potions");
            using var aura = new AuraItemViewModel(
                new LorraLia.UI.Core.Models.OverlayAuraProperties { Id = "mana", FullPath = System.IO.Path.Combine("Potions", "Mana"), IsLoaded = false },
                folders,
                new Clock(),
                null,
                new PoeShared.Scaffolding.WPF.UiSharedResourceLatch(),
                ImmediateScheduler.Instance,
                ImmediateScheduler.Instance);
            Assert.Same(potions, aura.ParentFolder);

            potions.FullPath = System.IO.Path.Combine("Flasks", "Potions");

            Assert.Equal((System.IO.Path.Combine("Flasks", "Potions", "Mana"), "Mana"), (aura.FullPath, aura.Name));
        }

        private sealed class CoreFactory<T, TParam> : IFactory<T, TParam>
        {
            private readonly Func<TParam, T> create;

            public CoreFactory(Func<TParam, T> create) => this.create = create;

            public T Create(TParam param) => create(param);
        }
    }
}
