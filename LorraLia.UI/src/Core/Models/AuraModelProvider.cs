/*
 * Creates aura models and their properties for a host model, and publishes a reload signal when
 * the aura repository's set of known entities changes. Properties wrapped as ProxyAuraProperties
 * are unwrapped to their metadata, both when resolving configs and when creating models. Other
 * properties are used directly. Null entries and entries that failed to parse are skipped with a
 * warning. Ids that SetUniqueIdIfNecessary rejects are replaced with one built from the host Id
 * and a newly generated id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.Services;
using ReactiveUI;
using Unity;

namespace LorraLia.UI.Core.Models
{
    internal sealed partial class AuraModelProvider : DisposableReactiveObject, IAuraModelFactory
    {
        /// <summary>
        /// Quiet period the repository must keep before a reload is signalled. A burst of changes
        /// inside one second produces a single signal.
        /// </summary>
        private static readonly TimeSpan ReevaluateTimeout = TimeSpan.FromSeconds(1);

        private readonly IConfigSerializer configSerializer;
        private readonly IUniqueIdGenerator idGenerator;
        private readonly IAuraRepository auraRepository;

        public AuraModelProvider(
            IUniqueIdGenerator idGenerator,
            IAuraRepository auraRepository,
            IConfigSerializer configSerializer,
            [Dependency("BackgroundScheduler")] IScheduler backgroundScheduler)
        {
            this.idGenerator = idGenerator;
            this.auraRepository = auraRepository;
            this.configSerializer = configSerializer;
            Log = typeof(AuraModelProvider).PrepareLogger();
            // SkipInitial drops the first changeset, so loading the repository does not itself
            // trigger a reload. StartWithDefault then emits one value at once, so every subscriber
            // evaluates immediately. Throttled values are delivered on the background scheduler.
            var reloadModelsSink = auraRepository.KnownEntities
                .Connect()
                .SkipInitial()
                .ToUnit()
                .Throttle(ReevaluateTimeout)
                .ObserveOn(backgroundScheduler)
                .Do(_ => Log.Debug(() => $"Scheduling AuraCollection to reevaluate"))
                .StartWithDefault()
                .Publish();

            // Publish plus one Connect shares a single repository subscription among all
            // subscribers. Adding the connection to Anchors ends it when the provider is disposed.
            reloadModelsSink
                .Connect()
                .AddTo(Anchors);
            ReloadModelsSink = reloadModelsSink;
        }

        private IFluentLog Log { get; }

        public IObservable<Unit> ReloadModelsSink { get; }

        public IEnumerable<PoeConfigMetadata<IAuraProperties>> ResolveConfigs(IEnumerable<IAuraProperties> properties)
        {
            // Evaluated lazily, so the filtering and any warnings happen each time the result is
            // enumerated, not when the method is called.
            return properties
                .Where(x => LogIfPropertiesAreWrong(Log, x))
                .Select(x => x is ProxyAuraProperties proxy ? proxy.Metadata : new PoeConfigMetadata<IAuraProperties>(x));
        }

        public bool IsSupported(IAuraProperties property)
        {
            return auraRepository.TryResolveModelType(property, out _);
        }

        public TAura CreateModelFromProperties<TAura>(IEyeAuraModel hostModel, IAuraProperties props) where TAura : IAuraModel
        {
            // A proxy carries its metadata, so it is rebuilt through the metadata path instead of
            // being used as real properties.
            if (props is ProxyAuraProperties proxy)
            {
                return CreateModelFromMetadata<TAura>(hostModel, proxy.Metadata);
            }
            
            return CreateModel<TAura>(this, hostModel, props);
        }

        public TAura CreateModelFromMetadata<TAura>(IEyeAuraModel hostModel, PoeConfigMetadata<IAuraProperties> properties) where TAura : IAuraModel
        {
            var props = CreateProperties(hostModel, properties);
            return CreateModel<TAura>(this, hostModel, props);
        }

        private static IAuraProperties SetCollectionAwareId(AuraModelProvider owner, IFluentLog log, IEyeAuraModel hostModel, IAuraProperties props)
        {
            // Mutates props in place and returns the same instance. For example, a host with Id
            // "H" and a generator result "G" gives the new Id "H_G".
            var patch = SetUniqueIdIfNecessary(log, hostModel, props.Id);
            if (patch.Value)
            {
                var newId = hostModel.Id + "_" + owner.idGenerator.Next();
                log.Warn($"Model of type {props.GetType()} contains invalid Id ({patch}): {props.Id}, patching it with {newId}");
                props.Id = newId;
            }

            return props;
        }
        
        private static bool LogIfPropertiesAreWrong(IFluentLog log, IAuraProperties properties)
        {
            // Returning false removes the entry from ResolveConfigs. Null is dropped without a log
            // entry.
            if (properties is null)
            {
                return false;
            }

            if (properties is EmptyAuraProperties)
            {
                log.Warn($"Failed to parse underlying properties");
                return false;
            }
            
            return true;
        }
    }
}
