using System;
using System.Linq;
using System.Threading.Tasks;
using System.Reactive.Concurrency;
using System.Threading;
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using LorraLia.UI.AuraEditor.ViewModels;
using LorraLia.UI.AuraTree.Services;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Bindings.Models;
using LorraLia.UI.Bindings.ViewModels;
using LorraLia.Shared.Bindings;
using LorraLia.Shared.Modularity;
using PoeShared.UI;
using System.Reactive.Linq;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.ViewModels;
using LorraLia.UI.Prism;
using LorraLia.UI.Prism.Modularity;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Triggers.AuraIsActive;
using PoeShared;
using PoeShared.Modularity;
using PoeShared.Native;
using Prism.Ioc;
using PropertyTools;
using Unity;
using Xunit;

namespace LorraLia.Tests
{
    public sealed class EditorTests
    {
        public sealed class PartProperties : AuraTriggerPropertiesBase
        {
            public override int Version { get; set; } = 1;
        }

        public sealed class OtherProperties : AuraTriggerPropertiesBase
        {
            public override int Version { get; set; } = 1;
        }

        public sealed class Part : AuraTriggerBase<PartProperties>
        {
            private string text;

            public string Text
            {
                get => text;
                set => RaiseAndSetIfChanged(ref text, value);
            }

            public override string TriggerName => "Part";

            public override string TriggerDescription => "Part";
        }

        public sealed class Other : AuraTriggerBase<OtherProperties>
        {
            public override string TriggerName => "Other";

            public override string TriggerDescription => "Other";
        }

        public sealed class ActProperties : AuraActionPropertiesBase
        {
            public override int Version { get; set; } = 1;
        }

        public sealed class Act : AuraActionBase<ActProperties>
        {
            public override string ActionName => "Act";

            public override string ActionDescription => "Act";

            protected override void ExecuteInternal()
            {
            }
        }

        public sealed class ActEditor : AuraPropertiesEditorBase<Act>
        {
        }

        public sealed class PartEditor : AuraPropertiesEditorBase<Part>
        {
        }

        public sealed class OtherEditor : AuraPropertiesEditorBase<Other>
        {
        }

        private sealed class Registry : IContainerRegistry
        {
            public Registry(IUnityContainer container) => Container = container;

            public IUnityContainer Container { get; }

            public void RegisterSingleton<TFrom, TTo>() where TTo : TFrom => Container.RegisterSingleton<TFrom, TTo>();
        }

        private sealed class Config<T> : IConfigProvider<T> where T : IPoeEyeConfig, new()
        {
            public T ActualConfig { get; } = new();

            public IObservable<TValue> ListenTo<TValue>(System.Linq.Expressions.Expression<Func<T, TValue>> fieldToMonitor) => Observable.Return(fieldToMonitor.Compile()(ActualConfig));

            public void Save(T config) => throw new NotSupportedException();
        }

        private sealed class Workspace : ISharedContext
        {
            public IObservableCache<IAuraViewModel, string> AurasById { get; } = new SourceCache<IAuraViewModel, string>(x => x.Id);
        }

        [Fact]
        public void RegistryReadsModuleRegistrationsAndCreatesPartsFromProperties()
        {
            var container = new UnityContainer();
            container.RegisterInstance<IScheduler>("BackgroundScheduler", Scheduler.Immediate);
            container.RegisterInstance<IScheduler>("UiScheduler", Scheduler.Immediate);
            container.RegisterInstance<IPoeConfigMetadataReplacementService>(new PoeConfigMetadataReplacementService());
            container.RegisterInstance<ISharedContext>(new Workspace());
            container.RegisterType<IAuraListStateEvaluator, AuraListStateEvaluator>();
            var modules = new Registry(container);
            modules.RegisterAura<Part, PartEditor>();
            using var registry = container.Resolve<AuraRegistry>();
            modules.RegisterAura<Other, OtherEditor>();
            modules.RegisterAura<AuraIsActiveTrigger, AuraIsActiveTriggerEditor>();

            Assert.Equal(new[] { typeof(AuraIsActiveTrigger), typeof(Other), typeof(Part) }, registry.KnownAuraTypes.Select(x => x.GetType()).OrderBy(x => x.Name));
            Assert.Equal(typeof(PartProperties), registry.ResolveDefaultProperties(new PartProperties()).GetType());

            var properties = new PartProperties { Id = "saved" };
            Assert.True(registry.TryResolveModelType(properties, out var modelType));
            Assert.Equal(typeof(Part), modelType);
            var part = registry.CreateModel<IAuraTrigger>(properties);
            Assert.IsType<Part>(part);
            Assert.Equal("saved", part.Id);
            Assert.IsType<PartEditor>(registry.CreateEditor(part));
            Assert.IsType<OtherEditor>(registry.CreateEditor(registry.CreateModel<IAuraTrigger>(new OtherProperties())));
        }

        [Fact]
        public void AuraEditorAddsClonesAndRemovesTheSelectedAurasTriggersAndActions()
        {
            var container = new UnityContainer();
            var modules = new Registry(container);
            new MainModule(container).RegisterTypes(modules);
            container.RegisterInstance<IScheduler>("BackgroundScheduler", Scheduler.Immediate);
            container.RegisterInstance<IScheduler>("UiScheduler", Scheduler.Immediate);
            container.RegisterInstance<IPoeConfigMetadataReplacementService>(new PoeConfigMetadataReplacementService());
            container.RegisterInstance<ISharedContext>(new Workspace());
            container.RegisterType(typeof(PoeShared.Prism.IFactory<>), typeof(PoeShared.Prism.Factory<>));
            container.RegisterInstance(AuraTreeTests.Fake.Of<IClipboardManager>());
            container.RegisterInstance<IConfigSerializer>(new JsonConfigSerializer(new PoeConfigMetadataReplacementService()));
            container.RegisterInstance<IConfigProvider<DefaultPropertiesConfig>>(new Config<DefaultPropertiesConfig>());
            modules.RegisterAura<Part, PartEditor>();
            modules.RegisterAura<Act, ActEditor>();
            using var aura = new ComplexAuraModel(null, new Clock(), AuraTreeTests.Fake.Of<IEyeAuraWorkspace>(), null, null);
            aura.Properties = new AuraModelProperties { Id = "aura", FullPath = "Aura" };

            using var editor = (AuraEditorViewModel) container.Resolve<IAuraEditorOwner>();
            editor.Source = AuraTreeTests.Fake.Of<IAuraTreeAura>(("Model", aura));
            editor.AddTriggerCommand.Execute(editor.KnownTriggers.OfType<Part>().Single());
            editor.AddOnEnterActionCommand.Execute(editor.KnownActions.OfType<Act>().Single());
            editor.CloneActionCommand.Execute(aura.OnEnterActions.Items.Single());

            Assert.IsType<PartProperties>(Assert.Single(aura.Properties.TriggerProperties).Value);
            Assert.Equal(2, aura.Properties.OnEnterActionProperties.Count(x => x.Value is ActProperties));
            Assert.Equal((1, 2), (editor.TriggerEditors.Count, editor.OnEnterActionEditors.Count));

            // An editor dropped before the one just below it stays; dropped after it, it goes below.
            var actions = aura.OnEnterActions.Items.ToArray();
            Assert.False(editor.OnEnterActionEditors[1].DragDropController.CanDrop(editor.OnEnterActionEditors[0], DropPosition.Inside, default));
            editor.OnEnterActionEditors[1].DragDropController.Drop(new[] { editor.OnEnterActionEditors[0] }, DropPosition.Before, default, default);
            Assert.Equal(actions, aura.OnEnterActions.Items);
            editor.OnEnterActionEditors[1].DragDropController.Drop(new[] { editor.OnEnterActionEditors[0] }, DropPosition.After, default, default);
            Assert.Equal(actions.Reverse(), aura.OnEnterActions.Items);

            // Closing an item's editor takes the item out of the aura.
            editor.TriggerEditors.Single().CloseCommand.Execute(null);
            editor.OnEnterActionEditors.First().CloseCommand.Execute(null);
            Assert.Empty(aura.Properties.TriggerProperties);
            Assert.Single(aura.Properties.OnEnterActionProperties);
            Assert.Equal((0, 1), (editor.TriggerEditors.Count, editor.OnEnterActionEditors.Count));
        }

        [Fact]
        public async Task DefaultsSavedByOneEditorAreReadBackByTheNextWhileItsViewShows()
        {
            using var start = new ProgramStart();
            var workspace = start.Container.Resolve<IEyeAuraWorkspace>();
            await workspace.CreateAura(new OverlayAuraProperties { Id = "aura", FullPath = "Aura" });
            var aura = workspace.TabListById.Lookup("aura").Value;
            AuraEditorViewModel Shown()
            {
                var editor = (AuraEditorViewModel) start.Container.Resolve<IAuraEditorOwner>();
                editor.IsLoaded = true; // as the editor's view does while it shows
                editor.Source = aura;
                return editor;
            }

            using var first = Shown();
            Assert.True(SpinWait.SpinUntil(() => aura.Model != null && first.KnownTriggers.Any(), TimeSpan.FromSeconds(5)));
            first.AddTriggerCommand.Execute(first.KnownTriggers.OfType<AuraIsActiveTrigger>().Single());
            var trigger = aura.Model.Triggers.Items.Single();
            trigger.Properties = new AuraIsActiveTriggerProperties { EvaluatorProperties = new() { OperationMode = AuraEvaluatorOperationMode.Any } };
            first.SaveAsDefaultPropertiesCommand.Execute(trigger);

            using var next = Shown();
            next.AddTriggerCommand.Execute(next.KnownTriggers.OfType<AuraIsActiveTrigger>().Single());
            Assert.Equal(AuraEvaluatorOperationMode.Any, ((AuraIsActiveTriggerProperties) aura.Model.Triggers.Items.Last().Properties).EvaluatorProperties.OperationMode);
        }

        [Fact]
        public async Task BindingsEditorBindsAPropertyToThatOfTheAuraSelectedInTheMainTreeUntilTheBindingIsRemoved()
        {
            using var start = new ProgramStart();
            var workspace = start.Container.Resolve<IEyeAuraWorkspace>();
            var source = await workspace.CreateAura(new OverlayAuraProperties { Id = "source", FullPath = "Source" });
            var target = await workspace.CreateAura(new OverlayAuraProperties { Id = "target", FullPath = "Target" });
            var tree = start.Container.Resolve<IEyeTreeViewAdapter>();
            tree.SelectedItem = tree.TreeViewItems.OfType<ReactiveAuraTreeItemViewModel>().Single(x => x.Value == source);

            var editor = (AuraBindingsEditor) start.Container.Resolve<IAuraBindingsEditor>();
            editor.EditBindingCommand.Execute(target.Model);
            editor.PropertyPath = nameof(ComplexAuraModel.WhileActiveActionsCanBeInterrupted);
            var offered = editor.BindablePropertiesTree
                .SelectMany(x => x.FindChildrenOfType<BindablePropertyTreeItemViewModel>())
                .Single(x => x.Wrapper.Source == source.Model && x.Wrapper.BindablePropertyInfo.PropertyPath == editor.PropertyPath);
            editor.AddBindingCommand.Execute(offered);

            var model = (ComplexAuraModel) source.Model;
            model.WhileActiveActionsCanBeInterrupted = !model.WhileActiveActionsCanBeInterrupted;
            Assert.Equal(model.WhileActiveActionsCanBeInterrupted, ((ComplexAuraModel) target.Model).WhileActiveActionsCanBeInterrupted);

            editor.RemoveBindingCommand.Execute(null);
            model.WhileActiveActionsCanBeInterrupted = !model.WhileActiveActionsCanBeInterrupted;
            Assert.NotEqual(model.WhileActiveActionsCanBeInterrupted, ((ComplexAuraModel) target.Model).WhileActiveActionsCanBeInterrupted);
        }
    }
}
