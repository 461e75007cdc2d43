using System;
using System.Linq;
using System.Reactive.Concurrency;
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using LorraLia.UI.AuraEditor.ViewModels;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Triggers.AuraIsActive;
using PoeShared.Modularity;
using Prism.Ioc;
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
            public override string TriggerName => "Part";

            public override string TriggerDescription => "Part";
        }

        public sealed class Other : AuraTriggerBase<OtherProperties>
        {
            public override string TriggerName => "Other";

            public override string TriggerDescription => "Other";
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
    }
}
