using System;
using System.Linq;
using System.Threading;
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Core.ViewModels;
using PoeShared;
using PoeShared.Scaffolding;
using LorraLia.UI.Triggers.AuraIsActive;
using Xunit;

namespace LorraLia.Tests
{
#pragma warning disable CS0618 // the obsolete id list is what older saves hold
    public sealed class AuraIsActiveTests
    {
        private sealed class Links : AuraModelBase<AuraEvaluatorProperties>, IAuraListStateEvaluator
        {
            private bool isActive;
            private int count;
            public AuraEvaluatorProperties Loaded;
            public bool IsActive { get => isActive; set => RaiseAndSetIfChanged(ref isActive, value); }
            public int Count { get => count; set => RaiseAndSetIfChanged(ref count, value); }
            public IAuraContext Context => null;
            public bool HasCyclicReferences { get; set; }
            public bool AllowSelfLink { get; set; } = true;
            public bool? DefaultIsActive { get; set; }
            public AuraEvaluatorOperationMode OperationMode { get; set; }
            protected override void VisitLoad(AuraEvaluatorProperties source) => Loaded = source;
            public IAuraEvaluator Add(string auraId) => throw new NotSupportedException();
            public IAuraEvaluator AddFolderById(string folderId) => throw new NotSupportedException();
            public void Remove(string auraId) => throw new NotSupportedException();
            public bool Contains(string auraId) => throw new NotSupportedException();
        }

        private sealed class Aura : DisposableReactiveObject, IAuraViewModel
        {
            private bool isActive;
            public Aura(string id) => Id = id;
            public string Id { get; }
            public IAuraProperties Properties { get; set; }
            public string FullPath => Id;
            public string Name => Id;
            public string Path => string.Empty;
            public bool IsSelected { get; set; }
            public IAuraFolderModel ParentFolder { get; init; }
            public IAuraContext Model { get; init; }
            public bool IsActive { get => isActive; set => RaiseAndSetIfChanged(ref isActive, value); }
        }

        private sealed class Workspace : ISharedContext
        {
            public readonly SourceCache<IAuraViewModel, string> Auras = new(x => x.Id);
            public IObservableCache<IAuraViewModel, string> AurasById => Auras;
        }

        [Fact]
        public void CombinesTwoLinkedAurasAsAllOrAny()
        {
            var workspace = new Workspace();
            var a = new Aura("a") { IsActive = true };
            var b = new Aura("b");
            workspace.Auras.AddOrUpdate(new[] { a, b });
            using var trigger = new AuraIsActiveTrigger(new AuraListStateEvaluator(workspace));
            trigger.Properties = new AuraIsActiveTriggerProperties { AuraIds = new[] { "a", "b" } };
            Assert.Equal(2, trigger.LinkedAuras.Count);
            Assert.False(trigger.IsActive); // all: b is not active
            b.IsActive = true;
            Assert.True(trigger.IsActive);
            a.IsActive = false;
            Assert.False(trigger.IsActive);

            trigger.Properties = new AuraIsActiveTriggerProperties { AuraIds = new[] { "a", "b" }, OperationMode = AuraIsActiveOperationMode.Any };
            Assert.True(trigger.IsActive); // any: b is active
            b.IsActive = false;
            Assert.False(trigger.IsActive);
        }

        [Fact]
        public void FollowsLinkedAurasAndLoadsOldSaves()
        {
            var links = new Links { IsActive = true };
            using var trigger = new AuraIsActiveTrigger(links);
            Assert.False(links.AllowSelfLink);
            Assert.False(trigger.IsActive); // nothing linked
            links.Count = 2;
            Assert.True(trigger.IsActive);
            links.IsActive = false;
            Assert.False(trigger.IsActive);

            trigger.Properties = new AuraIsActiveTriggerProperties { AuraIds = new[] { "a", "b" }, OperationMode = AuraIsActiveOperationMode.Any };
            Assert.Equal(AuraEvaluatorOperationMode.Any, links.Loaded.OperationMode);
            Assert.Equal(new[] { "a", "b" }, links.Loaded.LinkedAuraIds.OrderBy(x => x));
            trigger.Properties = new AuraIsActiveTriggerProperties { AuraIds = new[] { "a" } };
            Assert.Equal(AuraEvaluatorOperationMode.All, links.Loaded.OperationMode);

            // With cyclic links the trigger settles after a short delay instead of at once.
            links.HasCyclicReferences = true;
            links.IsActive = true;
            SpinWait.SpinUntil(() => trigger.IsActive, TimeSpan.FromSeconds(5));
            Assert.True(trigger.IsActive);
        }

        [Fact]
        public void AnAuraBelowALinkedFolderTurnsTheTriggerActive()
        {
            var workspace = new Workspace();
            var folder = AuraTreeTests.Fake.Of<IAuraFolderModel>(("Id", "folder"));
            var below = new Aura("b") { ParentFolder = AuraTreeTests.Fake.Of<IAuraFolderModel>(("Id", "subfolder"), ("ParentFolder", folder)) };
            workspace.Auras.AddOrUpdate(new[] { below, new Aura("elsewhere") { IsActive = true } });
            using var trigger = new AuraIsActiveTrigger(new AuraListStateEvaluator(workspace));
            trigger.Properties = new AuraIsActiveTriggerProperties { EvaluatorProperties = new AuraEvaluatorProperties { Conditions = new[] { new AuraStateDescriptor { FolderId = "folder", IsActive = true } } } };

            Assert.Equal(new[] { "folder" }, trigger.Properties.LinkedFolderIds);
            Assert.False(trigger.IsActive);
            below.IsActive = true;
            Assert.True(trigger.IsActive);
        }

        private static AuraIsActiveTrigger[] TwoAurasWithTriggers(Workspace workspace)
        {
            return new[] { "a", "b" }.Select(id =>
            {
                var aura = new ComplexAuraModel(null, new Clock(), AuraTreeTests.Fake.Of<IEyeAuraWorkspace>(), null, null) { Properties = new AuraModelProperties { Id = id, FullPath = id } };
                var trigger = new AuraIsActiveTrigger(new AuraListStateEvaluator(workspace));
                aura.Triggers.Add(trigger);
                workspace.Auras.AddOrUpdate(new Aura(id) { Model = aura });
                return trigger;
            }).ToArray();
        }

        [Fact]
        public void ReportsACyclicLinkBetweenTwoAurasThatFollowEachOther()
        {
            var workspace = new Workspace();
            var triggers = TwoAurasWithTriggers(workspace);

            triggers[0].Properties = new AuraIsActiveTriggerProperties { AuraIds = new[] { "b" } };
            Assert.False(triggers[0].LinkedAuras.HasCyclicReferences);
            triggers[1].Properties = new AuraIsActiveTriggerProperties { AuraIds = new[] { "a" } };
            Assert.True(triggers[0].LinkedAuras.HasCyclicReferences);
            Assert.True(triggers[1].LinkedAuras.HasCyclicReferences);
        }

        [Fact]
        public async System.Threading.Tasks.Task TriggerEditorLinksAndUnlinksAurasButRefusesACyclicLink()
        {
            var workspace = new Workspace();
            var triggers = TwoAurasWithTriggers(workspace);
            triggers[1].Properties = new AuraIsActiveTriggerProperties { AuraIds = new[] { "a" } };
            using var editor = new AuraIsActiveTriggerEditor(new AuraListSelectorViewModel(workspace)) { Source = triggers[0] };
            var selector = (AuraListSelectorViewModel) editor.AuraListSelector;
            Assert.Equal(new[] { "b" }, selector.AllAuraList.Select(x => x.Id));

            await selector.AddAuraCommand.ExecuteAsync("b");
            Assert.IsType<InvalidOperationException>(selector.AddAuraCommand.Error);
            Assert.False(triggers[0].LinkedAuras.Contains("b"));

            triggers[1].Properties = new AuraIsActiveTriggerProperties();
            await selector.AddAuraCommand.ExecuteAsync("b");
            Assert.Equal(new[] { "b" }, triggers[0].Properties.LinkedAuraIds);
            await selector.RemoveAuraCommand.ExecuteAsync("b");
            Assert.Empty(triggers[0].Properties.LinkedAuraIds);
        }
    }
#pragma warning restore CS0618
}
