/*
 * Holds an aura's cores, triggers and three action lists, loads them from serialized metadata and
 * writes them back, and runs each action list only when the active and paused state allows it. On
 * load, VisitLoad calls SetupCollection for each list. That goes through the metadata overload of
 * CreateModel, which deserializes and drops null or empty configs. It then goes through the aura
 * overload, which gives child Ids the aura's Id as a prefix, and finally through the repository
 * overload, which builds the model. VisitSave turns each list back into metadata through
 * IsSerializable and ToMetadata. A string-keyed cache of variables is exposed through an indexer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Services;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PropertyBinder;
using ReactiveUI;
using DynamicData;

namespace LorraLia.UI.Core.Models
{
    internal sealed partial class ComplexAuraModel : AuraModelBase<AuraModelProperties>, IEyeAuraModel, IAuraContext
    {
        private static readonly IFluentLog Log = typeof(ComplexAuraModel).PrepareLogger();

        private readonly PoeShared.Logging.IFluentLog logger;
        private readonly AuraSharedContext pauseController;
        private readonly IUniqueIdGenerator uniqueIdGenerator;
        private readonly IAuraRepository auraRepository;
        private readonly IConfigSerializer configSerializer;
        private readonly OverlayModel overlay;
        private readonly ComplexAuraAction onAuraActiveAction;
        private readonly ComplexAuraAction whileActiveAction;
        private readonly ComplexAuraAction onAuraPausedAction;
        private readonly ComplexAuraTrigger triggers;
        private readonly ComplexAuraCore cores;
        private readonly SourceCache<KeyValuePair<string, object>, string> variables;

        private static readonly Binder<ComplexAuraModel> Binder = new Binder<ComplexAuraModel>();
        private readonly Fallback<string> name;
        private readonly ObservableAsPropertyHelper<bool> isPausedProperty;
        private readonly ObservableAsPropertyHelper<bool> isInitialized;

        static ComplexAuraModel()
        {
            // The static Binder is shared by every instance, and this binding copies the aura's
            // Name into the overlay's Name.
            Binder.Bind(x => x.Name).To(x => x.overlay.Name);
        }

        public bool IsPaused => isPausedProperty.Value;

        private bool isActive;

        public bool IsActive
        {
            get => isActive;
            private set => RaiseAndSetIfChanged(ref isActive, value);
        }

        public bool IsInitialized => isInitialized.Value;

        public IAuraModelController AuraModelController { get; }

        public IComplexAuraCore Cores { get; }

        public IComplexAuraTrigger Triggers { get; }

        public IComplexAuraAction OnEnterActions { get; }

        public IComplexAuraAction WhileActiveActions { get; }

        public IComplexAuraAction OnExitActions { get; }

        [AuraProperty]
        public bool WhileActiveActionsCanBeInterrupted
        {
            get => whileActiveActionsCanBeInterrupted;
            set => RaiseAndSetIfChanged(ref whileActiveActionsCanBeInterrupted, value);
        }

        public SourceCache<KeyValuePair<string, object>, string> Variables { get; }

        /// <summary>
        /// Reading a missing key returns null, the same as a key whose stored value is null.
        /// Writing adds a new entry or replaces the existing one in a single Edit.
        /// </summary>
        public object this[string key]
        {
            get
            {
                var item = Variables.Lookup(key);
                return item.HasValue ? item.Value.Value : null;
            }
            set => Variables.Edit(x => x.AddOrUpdate(new KeyValuePair<string, object>(key, value)));
        }
            
        [AuraProperty] public string Name { get => name.Value; set => name.SetValue(value); }

        [AuraProperty]
        public string Path
        {
            get => path;
            set => RaiseAndSetIfChanged(ref path, value);
        }

        private string path;
        private Rectangle? bounds;
        private IWindowHandle attachedWindow;
        private DateTime createdAt;
        private bool whileActiveActionsCanBeInterrupted;

        public Rectangle? Bounds
        {
            get => bounds;
            private set => RaiseAndSetIfChanged(ref bounds, value);
        }

        public IWindowHandle AttachedWindow
        {
            get => attachedWindow;
            private set => RaiseAndSetIfChanged(ref attachedWindow, value);
        }

        public DateTime CreatedAt
        {
            get => createdAt;
            set => RaiseAndSetIfChanged(ref createdAt, value);
        }

        /// <summary>
        /// Three checks apply in order. An empty OnEnter list returns without logging. Otherwise
        /// the aura must be active, and neither the tracker state nor the aura may be paused; only
        /// then does onAuraActiveAction run.
        /// </summary>
        private void ExecuteOnEnterActions(ActivityTracker.IActivityState state)
        {
            if (!OnEnterActions.Items.Any())
            {
                return;
            }

            if (!isActive)
            {
                logger.Debug($"Aura is not active, skipping OnEnter actions, state: {state}");
                return;
            }

            if (state.IsPaused || IsPaused)
            {
                logger.Debug($"Aura is paused (context paused: {((IPauseController)pauseController).IsPaused}), skipping OnEnter actions, state: {state}");
                return;
            }

            logger.Debug($"Executing OnEnter actions: {OnEnterActions.Items.Select(x => x.ToString()).DumpToString()}, triggers: {Triggers.Items.Select(x => x.ToString()).DumpToString()}");
            onAuraActiveAction.Execute();
        }

        /// <summary>
        /// This mirrors the OnEnter checks but needs the aura to be inactive. When both the OnExit
        /// list is non-empty and the aura is not paused, it runs onAuraPausedAction.
        /// </summary>
        private void ExecuteOnExitActions(ActivityTracker.IActivityState state)
        {
            if (!OnExitActions.Items.Any())
            {
                return;
            }

            if (isActive)
            {
                logger.Debug($"Aura is still active, skipping OnExit actions, state: {state}");
                return;
            }

            if (state.IsPaused || IsPaused)
            {
                logger.Debug($"Aura is paused (context paused: {((IPauseController)pauseController).IsPaused}), skipping OnExit actions, state: {state}");
                return;
            }

            logger.Debug($"Executing OnExit actions: {OnExitActions.Items.Select(x => x.ToString()).DumpToString()}, triggers: {Triggers.Items.Select(x => x.ToString()).DumpToString()}");
            onAuraPausedAction.Execute();
        }

        /// <summary>
        /// The checks match the OnEnter ones: the list must be non-empty, the aura must be active,
        /// and neither the state nor the aura may be paused. Then whileActiveAction runs.
        /// </summary>
        private void ExecuteWhileActiveActions(ActivityTracker.IActivityState state)
        {
            if (!WhileActiveActions.Items.Any())
            {
                return;
            }

            if (!isActive)
            {
                logger.Debug($"Aura is not active, skipping WhileActive actions, state: {state}");
                return;
            }

            if (state.IsPaused || IsPaused)
            {
                logger.Debug($"Aura is paused (context paused: {((IPauseController)pauseController).IsPaused}), skipping WhileActive actions, state: {state}");
                return;
            }

            logger.Debug($"Executing WhileActive actions: {WhileActiveActions.Items.Select(x => x.ToString()).DumpToString()}, triggers: {Triggers.Items.Select(x => x.ToString()).DumpToString()}");
            whileActiveAction.Execute();
        }

        /// <summary>
        /// Empties the three action lists first, then the triggers, then the cores, each in its own
        /// Edit.
        /// </summary>
        private void ClearModels()
        {
            WhileActiveActions.Edit(ClearCollection<IAuraAction>);
            OnExitActions.Edit(ClearCollection<IAuraAction>);
            OnEnterActions.Edit(ClearCollection<IAuraAction>);
            Triggers.Edit(ClearCollection<IAuraTrigger>);
            Cores.Edit(ClearCollection<IAuraCore>);
        }

        /// <summary>
        /// The scalar properties are copied first. Then SetupCollection replaces the contents of
        /// each of the five lists with models built from the stored metadata.
        /// </summary>
        protected override void VisitLoad(AuraModelProperties properties)
        {
            Name = properties.Name;
            Path = properties.Path;
            CreatedAt = properties.CreatedAt;
            WhileActiveActionsCanBeInterrupted = properties.WhileActiveActionsCanBeInterrupted;

            // Only the cores list is given an empty default here; the other four property lists
            // are passed on as they are.
            properties.CoresProperties ??= new List<PoeConfigMetadata<IAuraProperties>>();
            SetupCollection(this, properties.CoresProperties, Cores);
            SetupCollection(this, properties.TriggerProperties, Triggers);
            SetupCollection(this, properties.OnEnterActionProperties, OnEnterActions);
            SetupCollection(this, properties.WhileActiveActionProperties, WhileActiveActions);
            SetupCollection(this, properties.OnExitActionProperties, OnExitActions);
        }

        /// <summary>
        /// In each list, the items' Properties go through IsSerializable, so null and
        /// EmptyAuraProperties entries are left out of the saved config. The rest are converted by
        /// ToMetadata.
        /// </summary>
        protected override void VisitSave(AuraModelProperties properties)
        {
            properties.Name = Name;
            properties.Path = Path;
            properties.CreatedAt = CreatedAt;
            properties.CoresProperties = Cores.Items.Select(x => x.Properties).Where(x => IsSerializable(logger, x)).Select(ToMetadata).ToList();
            properties.TriggerProperties = Triggers.Items.Select(x => x.Properties).Where(x => IsSerializable(logger, x)).Select(ToMetadata).ToList();
                
            properties.OnEnterActionProperties = OnEnterActions.Items.Select(x => x.Properties).Where(x => IsSerializable(logger, x)).Select(ToMetadata).ToList();
            properties.WhileActiveActionProperties = WhileActiveActions.Items.Select(x => x.Properties).Where(x => IsSerializable(logger, x)).Select(ToMetadata).ToList();
            properties.OnExitActionProperties = OnExitActions.Items.Select(x => x.Properties).Where(x => IsSerializable(logger, x)).Select(ToMetadata).ToList();
            properties.WhileActiveActionsCanBeInterrupted = WhileActiveActionsCanBeInterrupted;
        }

        /// <summary>
        /// Passes this aura to the static overload, so any Id reassignment uses this aura's Id and
        /// generator.
        /// </summary>
        public T CreateModel<T>(IAuraProperties properties) where T : IAuraModel
        {
            return CreateModel<T>(this, properties);
        }


        private static T CreateModel<T>(ComplexAuraModel aura, IAuraProperties properties)
            where T : IAuraModel
        {
            // Id rules apply only to properties that implement ICanSetId, and they need the aura
            // itself to have an Id. A child Id that is empty or lacks the aura's Id as a prefix is
            // replaced. For example, with aura Id "A1", a child "B2" becomes "A1_" followed by the
            // generator's next value, while "A1_5" is kept. Because only the prefix is checked,
            // "A12" is also kept.
            if (properties is ICanSetId setId)
            {
                if (string.IsNullOrEmpty(aura.Id))
                {
                    throw new InvalidOperationException($"Current Aura {aura} does not have an Id assigned");
                }

                if (string.IsNullOrEmpty(setId.Id) || !setId.Id.StartsWith(aura.Id))
                {
                    var newId = aura.Id + "_" + aura.uniqueIdGenerator.Next();
                    aura.logger.Warn($"Reassigned Id {properties.GetType()}:{setId.Id} -> {newId}");
                    setId.Id = newId;
                }
            }
                
            return CreateModel<T>(aura.auraRepository, properties);
        }
            
        /// <summary>
        /// Clearing and refilling happen inside one Edit, so observers see a single change set.
        /// Configs that fail to load come back as default and are filtered out before adding.
        /// </summary>
        private static void SetupCollection<T>(ComplexAuraModel aura, IEnumerable<PoeConfigMetadata<IAuraProperties>> properties, ISourceList<T> target) where T : IAuraModel
        {
            target.Edit(x =>
            {
                x.Clear();
                properties.Select(prop => CreateModel<T>(aura, prop)).Where(p => p != null).ForEach(x.Add);
            });
        }

        /// <summary>
        /// The deserializer's factory wraps the result in AuraPropertiesWithMetadata. That wrapper
        /// lets ToMetadata later return the same metadata on save. A null or EmptyAuraProperties
        /// result is logged and yields default instead of a model.
        /// </summary>
        private static T CreateModel<T>(ComplexAuraModel aura, PoeConfigMetadata<IAuraProperties> properties)
            where T : IAuraModel
        {
            var deserializedConfig = aura.configSerializer.DeserializeOrDefault<IAuraProperties>(properties, x => new AuraPropertiesWithMetadata(x));
            if (!IsSerializable(aura.logger, deserializedConfig))
            {
                aura.logger.Warn($"Not loading model {properties} - no configuration found: {properties.DumpToTextRaw()}");
                return default;
            }
                
            return CreateModel<T>(aura, deserializedConfig);
        }
            
        /// <summary>
        /// Any exception from the repository is rethrown as an ApplicationException. The message
        /// carries a dump of the properties, and the original exception is kept as the inner one.
        /// </summary>
        private static T CreateModel<T>(IAuraRepository auraRepository, IAuraProperties properties)
            where T : IAuraModel
        {
            try
            {
                return auraRepository.CreateModel<T>(properties);
            }
            catch (Exception e)
            {
                throw new ApplicationException($"Failed to create aura model {properties} for properties:" +
                                               $"{properties.DumpToTextRaw()}", e);
            }
        }

        /// <summary>
        /// Properties loaded through the wrapper return their original metadata unchanged. Any
        /// other properties are wrapped in new metadata.
        /// </summary>
        private static PoeConfigMetadata<IAuraProperties> ToMetadata(IAuraProperties properties)
        {
            if (properties is AuraPropertiesWithMetadata sd)
            {
                return sd.Metadata;
            }
                
            return new PoeConfigMetadata<IAuraProperties>(properties);
        }

        /// <summary>
        /// Null is rejected without a log entry, and EmptyAuraProperties is rejected with a
        /// warning. Both load and save use this filter.
        /// </summary>
        private static bool IsSerializable(PoeShared.Logging.IFluentLog logger, IAuraProperties properties)
        {
            if (properties == null)
            {
                return false;
            }

            if (properties is EmptyAuraProperties)
            {
                logger.Warn($"Skipping {nameof(EmptyAuraProperties)}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Without an Id this yields just the Name. Otherwise it yields, for example, "Fire#A1"
        /// when inactive or "Fire#A1[IN]" when active.
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrEmpty(Id)
                ? Name
                : $"{Name}#{Id}{(IsActive ? "[IN]" : null)}";
        }
    }
}
