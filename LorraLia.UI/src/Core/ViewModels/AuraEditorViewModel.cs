/*
 * Edits one aura. It mirrors the aura's cores, triggers and on-enter, while-active and on-exit
 * action lists into five lists of property editors, and offers commands to add, clone, reorder,
 * run and copy items, and to save or reset per-type default properties. Setting Source rents the
 * UI latch and sets the edit flags. It then calls ExtractAndSubscribeProperties, which swaps the
 * per-aura subscriptions through a SerialDisposable; monitorChange turns each model list into
 * editors and copies every change into the editor SourceLists behind the public collections.
 * Defaults live in two caches keyed by the properties' runtime type: one caches repository
 * defaults lazily, the other holds user-saved defaults, which are read from config whenever
 * IsLoaded becomes true and written back on save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using DynamicData;
using DynamicData.Binding;
using DynamicData.Kernel;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.AuraEditor.ViewModels;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Prism.Modularity;
using log4net;
using PoeShared;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.Services;
using PropertyTools;
using ReactiveUI;
using Unity;

namespace LorraLia.UI.Core.ViewModels
{
    internal sealed partial class AuraEditorViewModel : DisposableReactiveObject, IAuraEditorOwner
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AuraEditorViewModel));

        /// <summary>
        /// Holds the subscriptions for the current aura's lists; assigning a new
        /// CompositeDisposable disposes the previous aura's, which also clears the editor lists
        /// through the Clear registered in monitorChange.
        /// </summary>
        private readonly SerialDisposable configMonitorDisposable = new();
        private readonly IClipboardManager clipboardManager;
        private readonly IConfigSerializer configSerializer;
        private readonly IConfigProvider<DefaultPropertiesConfig> defaultPropertyProvider;
        private readonly IComparisonService comparisonService;
        private readonly IFactory<IPropertyEditorViewModel> propertyEditorFactory;
        /// <summary>
        /// Rented around bulk changes to models and editors; IsBusy reports its state.
        /// </summary>
        private readonly IUiSharedResourceLatch uiLatch;

        private readonly IAuraRepository auraRepository;
        /// <summary>
        /// User-saved defaults, at most one per properties type because the key is GetType();
        /// AddOrUpdate replaces an existing entry of the same type. Its full contents are what
        /// SaveAsDefaultProperties writes back to config.
        /// </summary>
        private readonly SourceCache<IAuraProperties, Type> savedDefaultPropertySource;
        /// <summary>
        /// Repository defaults, filled on first request per type by ResolveDefaultProperties and
        /// kept for the view model's lifetime.
        /// </summary>
        private readonly SourceCache<IAuraProperties, Type> defaultPropertySource;

        /// <summary>
        /// Editor lists behind the public read-only collections; their contents are written only by
        /// monitorChange, which mirrors the matching model list.
        /// </summary>
        private readonly SourceList<IPropertyEditorViewModel> triggersSource;
        private readonly SourceList<IPropertyEditorViewModel> onEnterActionSource;
        private readonly SourceList<IPropertyEditorViewModel> whileActiveActionSource;
        private readonly SourceList<IPropertyEditorViewModel> onExitActionSource;
        private readonly SourceList<IPropertyEditorViewModel> coreSource;
        
        private IAuraTreeAura source;
        private bool isLoaded;
        private bool canModifyItems;
        private bool canModifyProperties;

        /// <summary>
        /// The order of setup matters: the editor SourceLists are created before the Source
        /// subscription that fills them, and the commands capture members that already exist.
        /// </summary>
        public AuraEditorViewModel(
            IAuraRepository auraRepository,
            IClipboardManager clipboardManager,
            IConfigSerializer configSerializer,
            IConfigProvider<DefaultPropertiesConfig> defaultPropertyProvider,
            IComparisonService comparisonService,
            IFactory<IPropertyEditorViewModel> propertyEditorFactory,
            IUiSharedResourceLatch uiLatch,
            [Dependency("UiScheduler")] IScheduler uiScheduler)
        {
            this.clipboardManager = clipboardManager;
            this.configSerializer = configSerializer;
            this.defaultPropertyProvider = defaultPropertyProvider;
            this.comparisonService = comparisonService;
            this.propertyEditorFactory = propertyEditorFactory;
            this.uiLatch = uiLatch;
            this.auraRepository = auraRepository;

            defaultPropertySource = new SourceCache<IAuraProperties, Type>(x => x.GetType());
            savedDefaultPropertySource = new SourceCache<IAuraProperties, Type>(x => x.GetType());

            // Runs each time IsLoaded turns true, false values being filtered out. Entries are
            // added or replaced by type but never removed here, so toggling IsLoaded again only
            // refreshes them.
            this.WhenAnyValue(x => x.IsLoaded)
                .Where(x => x)
                .Select(_ => defaultPropertyProvider.ActualConfig.SavedProperties)
                .Subscribe(savedProperties =>
                {
                    Log.Debug("Restoring default properties from config:\n" + savedProperties
                        .Select(x => new NameValuePair<string, string>(x.AssemblyName, x.TypeName))
                        .ToStringTable("Saved properties"));
                    foreach (var metadata in savedProperties)
                    {
                        // A null entry in the config array is logged and skipped rather than
                        // stopping the restore.
                        if (metadata == null)
                        {
                            Log.Warn("Saved properties contain an empty entry");
                            continue;
                        }

                        // The fallback factory wraps the metadata in a ProxyAuraProperties, so a
                        // result of that type is what marks a failed restore below.
                        var properties = configSerializer.DeserializeOrDefault<IAuraProperties>(metadata, x => new ProxyAuraProperties(x));
                        if (properties is ProxyAuraProperties)
                        {
                            Log.Warn($"Failed to restore saved properties {properties} from {metadata}");
                        }
                        else
                        {
                            savedDefaultPropertySource.AddOrUpdate(properties);
                        }
                    }
                })
                .AddTo(Anchors);
            
            {
                // Action types from the repository, sorted by ActionName and bound into
                // KnownActions; the empty Subscribe keeps the binding alive until Anchors is
                // disposed.
                auraRepository.KnownAuraTypes
                    .ToObservableChangeSet()
                    .Filter(x => x is IAuraAction)
                    .Transform(x => x as IAuraAction)
                    .Sort(SortExpressionComparer<IAuraAction>.Ascending(x => x.ActionName))
                    .Bind(out var knownActions)
                    .Subscribe()
                    .AddTo(Anchors);
                this.KnownActions = knownActions;
                
                // Same pipeline for triggers, sorted by TriggerName.
                auraRepository.KnownAuraTypes
                    .ToObservableChangeSet()
                    .Filter(x => x is IAuraTrigger)
                    .Transform(x => x as IAuraTrigger)
                    .Sort(SortExpressionComparer<IAuraTrigger>.Ascending(x => x.TriggerName))
                    .Bind(out var knownTriggers)
                    .Subscribe()
                    .AddTo(Anchors);
                this.KnownTriggers = knownTriggers;
                
                // Cores are not sorted, so they keep the repository's order.
                auraRepository.KnownAuraTypes
                    .ToObservableChangeSet()
                    .Filter(x => x is IAuraCore)
                    .Transform(x => x as IAuraCore)
                    .Bind(out var knownCores)
                    .Subscribe()
                    .AddTo(Anchors);
                this.KnownCores = knownCores;
            }

            {
                // The editor lists and their bindings go into their own container. Its disposal is
                // posted to the UI scheduler instead of running on the thread that disposes
                // Anchors.
                var editorsAnchors = new CompositeDisposable();
                Disposable.Create(() => uiScheduler.Schedule(() =>
                {
                    Log.Info("Disposing property editors");
                    editorsAnchors.Dispose();
                })).AddTo(Anchors);

                // Each SourceList is owned by editorsAnchors, so it lives until that scheduled
                // disposal.
                this.triggersSource = new SourceList<IPropertyEditorViewModel>().AddTo(editorsAnchors);
                this.onEnterActionSource = new SourceList<IPropertyEditorViewModel>().AddTo(editorsAnchors);
                this.whileActiveActionSource = new SourceList<IPropertyEditorViewModel>().AddTo(editorsAnchors);
                this.onExitActionSource = new SourceList<IPropertyEditorViewModel>().AddTo(editorsAnchors);
                this.coreSource = new SourceList<IPropertyEditorViewModel>().AddTo(editorsAnchors);

                // Bind copies each change of the SourceList into the ReadOnlyObservableCollection
                // exposed as TriggerEditors; the four lists below are wired the same way.
                this.triggersSource.Connect().Bind(out var editors).Subscribe().AddTo(editorsAnchors);
                this.TriggerEditors = editors;

                this.onEnterActionSource.Connect().Bind(out var editors2).Subscribe().AddTo(editorsAnchors);
                this.OnEnterActionEditors = editors2;

                this.whileActiveActionSource.Connect().Bind(out var editors3).Subscribe().AddTo(editorsAnchors);
                this.WhileActiveActionEditors = editors3;

                this.onExitActionSource.Connect().Bind(out var editors4).Subscribe().AddTo(editorsAnchors);
                this.OnExitActionEditors = editors4;

                this.coreSource.Connect().Bind(out var editors5).Subscribe().AddTo(editorsAnchors);
                this.CoreEditors = editors5;

                // When Anchors is disposed, every editor still in the five public collections gets
                // its Value cleared, detaching it from its model.
                Disposable.Create(() => new[] { TriggerEditors, OnEnterActionEditors, WhileActiveActionEditors, OnExitActionEditors, CoreEditors }
                    .SelectMany(x => x)
                    .ForEach(x =>
                    {
                        Log.Info($"Resetting property editor {x}");
                        x.Value = null;
                    })).AddTo(Anchors);
            }

            // Null sources are ignored, so clearing Source leaves the previous editors in place.
            this.WhenAnyValue(x => x.Source)
                .Where(x => x != null)
                .Subscribe(aura =>
                {
                    // An aura in a read-only folder is shown but neither its items nor their
                    // properties can be changed.
                    CanModifyItems = CanModifyProperties = aura.ParentFolder?.EffectiveEditMode != AuraEditMode.ReadOnly;
                    // Editors for the new aura are built while the latch is held.
                    using (uiLatch.Rent())
                    {
                        ExtractAndSubscribeProperties(aura.Model);
                    }
                })
                .AddTo(Anchors);

            {
                // Clearing defaults resolves the repository default and passes it to the save
                // path, as traced in ResetDefaultProperties.
                ClearDefaultPropertiesCommand = CommandWrapper.Create<object>(ResetDefaultProperties).AddTo(Anchors);
                SaveAsDefaultPropertiesCommand = CommandWrapper.Create<object>(SaveAsDefaultProperties).AddTo(Anchors);
                
                {
                    // The command argument is a template model, such as an item of KnownTriggers;
                    // a new model of its type is added to the matching list of the current aura.
                    AddTriggerCommand = CommandWrapper.Create<object>(rawModel => AddPropertyEditor<IAuraTrigger>(rawModel, Source?.Model?.Triggers)).AddTo(Anchors);
                    AddCoreCommand = CommandWrapper.Create<object>(rawModel => AddPropertyEditor<IAuraCore>(rawModel, Source?.Model?.Cores)).AddTo(Anchors);
                    AddOnEnterActionCommand = CommandWrapper.Create<object>(rawModel => AddPropertyEditor<IAuraAction>(rawModel, Source?.Model?.OnEnterActions)).AddTo(Anchors);
                    AddWhileActiveActionCommand = CommandWrapper.Create<object>(rawModel => AddPropertyEditor<IAuraAction>(rawModel, Source?.Model?.WhileActiveActions)).AddTo(Anchors);
                    AddOnExitActionCommand = CommandWrapper.Create<object>(rawModel => AddPropertyEditor<IAuraAction>(rawModel, Source?.Model?.OnExitActions)).AddTo(Anchors);
                    CloneActionCommand = CommandWrapper.Create<object>(CloneAction).AddTo(Anchors);
                }

                {
                    // Each command runs the whole action list of the current aura on the thread
                    // pool via ExecuteActions.
                    ExecuteOnEnterActionsCommand = CommandWrapper.Create(() => ExecuteActions(Source?.Model?.OnEnterActions)).AddTo(Anchors);
                    ExecuteWhileActiveActionsCommand = CommandWrapper.Create(() => ExecuteActions(Source?.Model?.WhileActiveActions)).AddTo(Anchors);
                    ExecuteOnExitActionsCommand = CommandWrapper.Create(() => ExecuteActions(Source?.Model?.OnExitActions)).AddTo(Anchors);
                }

                {
                    // Each lambda maps (index, count) to a target index, which MoveItem clamps.
                    // Example with 5 items: Up from index 0 gives -1, clamped to 0; Down from
                    // index 4 gives 5, clamped to 4, so the item stays put.
                    MoveItemUp = CommandWrapper.Create<object>(x => MoveItem(x, (index, count) => index - 1)).AddTo(Anchors);
                    MoveItemDown = CommandWrapper.Create<object>(x => MoveItem(x, (index, count) => index + 1)).AddTo(Anchors);
                    MoveItemToTop = CommandWrapper.Create<object>(x => MoveItem(x, (index, count) => 0)).AddTo(Anchors);
                    MoveItemToBottom = CommandWrapper.Create<object>(x => MoveItem(x, (index, count) => count - 1)).AddTo(Anchors);
                    // LoadAll and UnloadAll set IsLoaded on every editor of all five lists, not on
                    // this view model.
                    LoadAll = CommandWrapper.Create(() => SetIsLoaded(true)).AddTo(Anchors);
                    UnloadAll = CommandWrapper.Create(() => SetIsLoaded(false)).AddTo(Anchors);
                }

                // Copies the id of the current aura; Source is dereferenced directly here.
                CopyIdToClipboard = CommandWrapper.Create(() => clipboardManager.SetText(Source.Id)).AddTo(Anchors);
                CopyPropertiesToClipboard = CommandWrapper.Create<object>(CopyPropertiesToClipboardImpl).AddTo(Anchors);
            }
        }

        /// <summary>
        /// Set once in the constructor and kept live by the repository bindings.
        /// </summary>
        public ReadOnlyObservableCollection<IAuraTrigger> KnownTriggers { get; }
        public ReadOnlyObservableCollection<IAuraAction> KnownActions { get; }
        public ReadOnlyObservableCollection<IAuraCore> KnownCores { get; }
        
        /// <summary>
        /// Filled from the models of the current Source through monitorChange; they are empty until
        /// a non-null model is set.
        /// </summary>
        public ReadOnlyObservableCollection<IPropertyEditorViewModel> TriggerEditors { get; }
        public ReadOnlyObservableCollection<IPropertyEditorViewModel> OnEnterActionEditors { get; }
        public ReadOnlyObservableCollection<IPropertyEditorViewModel> WhileActiveActionEditors { get; }
        public ReadOnlyObservableCollection<IPropertyEditorViewModel> OnExitActionEditors { get; }
        public ReadOnlyObservableCollection<IPropertyEditorViewModel> CoreEditors { get; }
        
        public CommandWrapper ClearDefaultPropertiesCommand { get; }
        public CommandWrapper SaveAsDefaultPropertiesCommand { get; }
        public CommandWrapper AddTriggerCommand { get; }
        public CommandWrapper AddCoreCommand { get; }
        public CommandWrapper AddOnEnterActionCommand { get; }
        public CommandWrapper AddOnExitActionCommand { get; }
        public CommandWrapper AddWhileActiveActionCommand { get; }
        public CommandWrapper ExecuteOnEnterActionsCommand { get; }
        public CommandWrapper ExecuteWhileActiveActionsCommand { get; }
        public CommandWrapper ExecuteOnExitActionsCommand { get; }
        public CommandWrapper CopyIdToClipboard { get; }
        public CommandWrapper CopyPropertiesToClipboard { get; }
        public CommandWrapper CloneActionCommand { get; }
        public CommandWrapper MoveItemUp { get; }
        public CommandWrapper MoveItemDown { get; }
        public CommandWrapper MoveItemToTop { get; }
        public CommandWrapper MoveItemToBottom { get; }
        public CommandWrapper LoadAll { get; }
        public CommandWrapper UnloadAll { get; }

        // The views are made on first use by the window, so nothing here touches WPF before that.
        public ICollectionView TriggerEditorsView => CollectionViewSource.GetDefaultView(TriggerEditors);
        public ICollectionView OnEnterActionEditorsView => CollectionViewSource.GetDefaultView(OnEnterActionEditors);
        /// <summary>
        /// Implemented explicitly because the class already has a public WhileActiveActionEditors
        /// property of a different type.
        /// </summary>
        ICollectionView IAuraEditorOwner.WhileActiveActionEditors => CollectionViewSource.GetDefaultView(WhileActiveActionEditors);
        public ICollectionView OnExitActionEditorsView => CollectionViewSource.GetDefaultView(OnExitActionEditors);
        public ICollectionView CoreEditorsView => CollectionViewSource.GetDefaultView(CoreEditors);

        /// <summary>
        /// CanModifyItems and CanModifyProperties are always set together, from the parent folder's
        /// edit mode when Source changes.
        /// </summary>
        public bool CanModifyItems
        {
            get => canModifyItems;
            private set => RaiseAndSetIfChanged(ref canModifyItems, value);
        }

        public bool CanModifyProperties
        {
            get => canModifyProperties;
            private set => RaiseAndSetIfChanged(ref canModifyProperties, value);
        }

        /// <summary>
        /// A copy of the action, with the same properties, is put right after it in its own list.
        /// </summary>
        private void CloneAction(object rawModel)
        {
            // Throws unless the argument is an IAuraAction.
            Guard.ArgumentMustBeOfType<IAuraAction>(rawModel, nameof(rawModel));
            var action = (IAuraAction)rawModel;
            var context = Source.Model;
            // First throws InvalidOperationException if the action is in none of the three lists.
            var list = new[] { context.OnEnterActions, context.WhileActiveActions, context.OnExitActions }.First(x => x.Items.Contains(action));
            using (uiLatch.Rent())
            {
                // The clone is created empty and inserted first, so its editor exists before the
                // properties are assigned.
                var clone = CreateModel<IAuraAction>(action.GetType());
                list.Insert(list.Items.IndexOf(action) + 1, clone);
                clone.Properties = action.Properties;
            }
        }

        /// <summary>
        /// Moves the item within the list of the aura that holds it; the place is kept inside the list.
        /// </summary>
        private void MoveItem(object arg, Func<int, int, int> destination)
        {
            // Actions are tried in all three lists, and Move skips a list that does not contain
            // the item (index -1). A type that matches no case is left where it is.
            Guard.ArgumentMustBeOfType<IAuraModel>(arg, nameof(arg));
            var context = Source.Model;
            switch (arg)
            {
                case IAuraCore core:
                    Move(context.Cores, core);
                    break;
                case IAuraTrigger trigger:
                    Move(context.Triggers, trigger);
                    break;
                case IAuraAction action:
                    Move(context.OnEnterActions, action);
                    Move(context.WhileActiveActions, action);
                    Move(context.OnExitActions, action);
                    break;
            }

            void Move<T>(ISourceList<T> list, T item)
            {
                var index = list.Items.IndexOf(item);
                if (index >= 0)
                {
                    // The target is clamped to 0..Count-1, so MoveItemToBottom maps to count - 1
                    // and out-of-range steps become no-op moves.
                    list.Move(index, Math.Min(list.Count - 1, Math.Max(0, destination(index, list.Count))));
                }
            }
        }

        /// <summary>
        /// Sets IsLoaded on every editor currently shown, over all five lists.
        /// </summary>
        private void SetIsLoaded(bool value)
        {
            new[] { TriggerEditors, OnEnterActionEditors, WhileActiveActionEditors, OnExitActionEditors, CoreEditors }
                .SelectMany(x => x)
                .ForEach(x => x.IsLoaded = value);
        }

        /// <summary>
        /// Only the model's Properties are serialized, not the model itself; any other argument,
        /// null included, throws ArgumentOutOfRangeException.
        /// </summary>
        private void CopyPropertiesToClipboardImpl(object rawModel)
        {
            IAuraModel model;
            switch (rawModel)
            {
                case IAuraModel m:
                    model = m;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(rawModel), rawModel, $"Unrecognized model {rawModel} (type {rawModel?.GetType()})");
            }

            var serializedModel = configSerializer.Serialize(model.Properties);
            clipboardManager.SetText(serializedModel);
        }

        /// <summary>
        /// Read straight from the latch; no change notification is raised for it here.
        /// </summary>
        public bool IsBusy => uiLatch.IsBusy;

        /// <summary>
        /// Setting this to true reloads the saved defaults from config, through the constructor
        /// subscription.
        /// </summary>
        public bool IsLoaded
        {
            get => isLoaded;
            set => RaiseAndSetIfChanged(ref isLoaded, value);
        }

        /// <summary>
        /// The assignment is timed and done under the latch; the Source subscription rents the
        /// latch again while it rebuilds the editors.
        /// </summary>
        public IAuraTreeAura Source
        {
            get => source;
            set
            {
                using (new BenchmarkTimer($"Changing source from {source} to {value}", null, nameof(Source)))
                {
                    using (uiLatch.Rent())
                    {
                        RaiseAndSetIfChanged(ref source, value);
                    }
                }
            }
        }

        /// <summary>
        /// Adds cloneCount editors that all point at the same model; zero or a negative count adds
        /// nothing.
        /// </summary>
        private static void PopulatePropertyEditors(IAuraModel model, IFactory<IPropertyEditorViewModel> factory, int cloneCount, ISourceList<IPropertyEditorViewModel> source)
        {
            for (var index = 0; index < cloneCount; index++)
            {
                var vm = factory.Create();
                vm.Value = model;
                source.Add(vm);
            }
        }

        /// <summary>
        /// Accepts properties or a model. Passing the repository default to SaveAsDefaultProperties
        /// makes its equality check succeed, so the saved entry for that type is removed and the
        /// config is rewritten without it.
        /// </summary>
        private void ResetDefaultProperties(object rawModel)
        {
            IAuraProperties properties;
            if (rawModel is IAuraProperties props)
            {
                properties = props;
            }
            else if (rawModel is IAuraModel item)
            {
                properties = item.Properties;
            }
            else
            {
                throw new ArgumentException($"Failed to saved properties from {rawModel}: unrecognized type {rawModel}");
            }
            var defaultProperties = ResolveDefaultProperties(properties);

            SaveAsDefaultProperties(defaultProperties);
        }

        /// <summary>
        /// Accepts properties or a model, as ResetDefaultProperties does.
        /// </summary>
        private void SaveAsDefaultProperties(object rawModel)
        {
            IAuraProperties properties;
            if (rawModel is IAuraProperties props)
            {
                properties = props;
            }
            else if (rawModel is IAuraModel item)
            {
                properties = item.Properties;
            }
            else
            {
                throw new ArgumentException($"Failed to save properties from {rawModel}: unrecognized type");
            }

            var defaultProperties = ResolveDefaultProperties(properties);
            // Properties equal to the repository default are not stored; removing the key is a
            // no-op if no entry exists.
            if (comparisonService.Compare(defaultProperties, properties).AreEqual)
            {
                savedDefaultPropertySource.RemoveKey(properties.GetType());
            }
            else
            {
                savedDefaultPropertySource.AddOrUpdate(properties);
            }

            // The with expression keeps the other config fields and replaces SavedProperties with
            // all current saved entries, one per type.
            var config = defaultPropertyProvider.ActualConfig with
            {
                SavedProperties = savedDefaultPropertySource.Items.Select(x => new PoeConfigMetadata<IAuraProperties>(x)).ToArray()
            };
            defaultPropertyProvider.Save(config);
        }

        /// <summary>
        /// Runs Execute on the thread pool so the UI thread is not blocked.
        /// </summary>
        private async Task ExecuteActions(IComplexAuraAction action)
        {
            await Task.Run(action.Execute);
        }

        /// <summary>
        /// The template's runtime type picks the new model's type. The new model is added to dest
        /// before its properties are filled, so its editor is created first; the new model, not the
        /// template, is returned.
        /// </summary>
        private TAuraModel AddPropertyEditor<TAuraModel>(object rawModel, ISourceList<TAuraModel> dest)
            where TAuraModel : IAuraModel
        {
            if (!(rawModel is TAuraModel model))
            {
                throw new ArgumentException($"Failed to add new property editor from {rawModel}");
            }

            using (uiLatch.Rent())
            {
                var metadata = CreateModel<TAuraModel>(rawModel.GetType());
                dest.Add(metadata);
                PopulateModelProperty(metadata, model.Properties);
                return metadata;
            }
        }

        /// <summary>
        /// Chooses the properties for a new model. A template that differs from the repository
        /// default is used as is. If it equals the default, a saved default wins only when its
        /// Version is at least the default's; for example, a default at version 3 and a saved copy
        /// at version 2 gives the repository default.
        /// </summary>
        private void PopulateModelProperty(IAuraModel model, IAuraProperties modelProperties)
        {
            var defaultProperties = ResolveDefaultProperties(modelProperties);

            if (comparisonService.Compare(modelProperties, defaultProperties).AreEqual)
            {
                var savedProperties = FindSavedProperties(modelProperties);
                if (savedProperties.HasValue && savedProperties.Value.Version >= defaultProperties.Version)
                {
                    Log.Debug($"[{savedProperties.Value.GetType()}] Using saved default proprties for model {model}");
                    defaultProperties = savedProperties.Value;
                }
                else
                {
                    Log.Debug($"[{defaultProperties.GetType()}] Using default properties from model for {model}");
                }
            }
            else
            {
                Log.Debug($"[{modelProperties.GetType()}] Using properties from model {model}");
                defaultProperties = modelProperties;
            }
            model.Properties = defaultProperties;
        }

        /// <summary>
        /// Proxy properties are rejected because they stand for a failed restore.
        /// </summary>
        private IAuraProperties ResolveDefaultProperties(IAuraProperties rawProperties)
        {
            if (rawProperties is ProxyAuraProperties)
            {
                throw new InvalidOperationException(
                    $"Raw properties cannot be of a type ProxyAuraProperties, got {rawProperties.GetType()}: {rawProperties}");
            }

            var modelPropertyType = rawProperties.GetType();
            // The repository is asked once per runtime type; later calls return the cached value,
            // whichever instance was passed.
            return defaultPropertySource.ComputeIfAbsent(modelPropertyType, _ => auraRepository.ResolveDefaultProperties(rawProperties)).Value;
        }

        /// <summary>
        /// An empty Optional means no user default has been saved for this type.
        /// </summary>
        private Optional<IAuraProperties> FindSavedProperties(IAuraProperties rawProperties)
        {
            return savedDefaultPropertySource.Lookup(rawProperties.GetType());
        }

        private TAuraModel CreateModel<TAuraModel>(Type modelType)
            where TAuraModel : IAuraModel
        {
            return auraRepository.CreateModel<TAuraModel>(modelType);
        }

        /// <summary>
        /// The previous aura's subscriptions are disposed before the null check, so a null model
        /// leaves all five editor lists empty.
        /// </summary>
        private void ExtractAndSubscribeProperties(IAuraContext holder)
        {
            var d = new CompositeDisposable().AssignTo(configMonitorDisposable);
            if (holder == null)
            {
                return;
            }

            // Each of the five model lists gets its own mirror into the matching editor list, all
            // owned by d.
            monitorChange(uiLatch, holder.Cores, propertyEditorFactory, coreSource).AddTo(d);
            monitorChange(uiLatch, holder.Triggers, propertyEditorFactory, triggersSource).AddTo(d);
            monitorChange(uiLatch, holder.OnEnterActions, propertyEditorFactory, onEnterActionSource).AddTo(d);
            monitorChange(uiLatch, holder.WhileActiveActions, propertyEditorFactory, whileActiveActionSource).AddTo(d);
            monitorChange(uiLatch, holder.OnExitActions, propertyEditorFactory, onExitActionSource).AddTo(d);
        }

        /// <summary>
        /// Keeps one editor per model of the list, in the list's order: an editor comes and goes with
        /// its model, is dragged within the list, and closing it removes the model from the aura.
        /// </summary>
        private static IDisposable monitorChange<TAuraModel>(
            IUiSharedResourceLatch latch,
            ISourceList<TAuraModel> models,
            IFactory<IPropertyEditorViewModel> factory,
            ISourceList<IPropertyEditorViewModel> editors)
            where TAuraModel : IAuraModel
        {
            // Owns the change subscription, every drag-drop controller created for this list, and
            // the final Clear.
            var anchors = new CompositeDisposable();
            models.Connect()
                .Transform(model =>
                {
                    // One editor per model, bound to it through Value.
                    var editor = factory.Create();
                    editor.Value = model;
                    // The controller reorders the model list and keeps the editor's Index in step;
                    // the cast reads the model back from a dragged editor's Value.
                    editor.DragDropController = new ListDragDropController<TAuraModel, IPropertyEditorViewModel>(models, editor, model, x => (TAuraModel)x.Value).AddTo(anchors);
                    // Only the concrete PropertyEditorViewModel gets a close action; closing
                    // removes its model from the list, and the mirror then drops the editor.
                    if (editor is PropertyEditorViewModel propertyEditor)
                    {
                        propertyEditor.CloseController = new CloseController(() => models.Remove(model));
                    }
                    return editor;
                })
                .DisposeMany()
                .Subscribe(changes =>
                {
                    using (latch.Rent())
                    {
                        // Clone replays the changeset on the editor list, so editors keep the
                        // models' order, including moves.
                        editors.Edit(list => list.Clone(changes));
                    }
                })
                .AddTo(anchors);
            // Added after the subscription, so the mirror stops before the editor list is emptied.
            Disposable.Create(editors.Clear).AddTo(anchors);
            return anchors;
        }

        /// <summary>
        /// Adapts a delegate to ICloseController; Close just runs it.
        /// </summary>
        private sealed class CloseController : ICloseController
        {
            private readonly Action close;

            public CloseController(Action close) => this.close = close;

            public void Close() => close();
        }

        /// <summary>
        /// Per-item drag-drop logic that reorders a SourceList when other items are dropped before
        /// or after this item.
        /// </summary>
        private sealed class ListDragDropController<TItem, TDragSource> : DisposableReactiveObject, IDragDropControllerViewModel
            where TDragSource : IDragSource, ICanSetIndex
        {
            private readonly ISourceList<TItem> source;
            private readonly TDragSource dragSource;
            private readonly Func<TDragSource, TItem> selector;
            private readonly TItem item;
            private readonly bool isDraggable;

            public ListDragDropController(
                ISourceList<TItem> source,
                TDragSource dragSource,
                TItem item,
                Func<TDragSource, TItem> selector,
                bool isDraggable = true)
            {
                this.source = source;
                this.item = item;
                this.dragSource = dragSource;
                this.selector = selector;
                this.isDraggable = isDraggable;
                // After any change to the list, this item's position is written to the drag
                // source's Index, or -1 once it has been removed.
                source.Connect()
                    .ForEachItemChange(_ => dragSource.Index = source.Items.IndexOf(item))
                    .Subscribe()
                    .AddTo(Anchors);
            }

            /// <summary>
            /// A drop is allowed only before or after this item, in a list of at least two items,
            /// for a drag source of the expected type whose item differs from this one and is
            /// present in the list along with this one.
            /// </summary>
            public bool CanDrop(IDragSource dragSource, DropPosition position, DragDropEffect effect)
            {
                if (position != DropPosition.Before && position != DropPosition.After)
                {
                    return false;
                }

                if (source.Count <= 1)
                {
                    return false;
                }

                if (!(dragSource is TDragSource target))
                {
                    return false;
                }

                var targetItem = selector(target);
                if (ReferenceEquals(item, targetItem))
                {
                    return false;
                }

                var indexOfTarget = source.Items.IndexOf(targetItem);
                if (indexOfTarget < 0)
                {
                    return false;
                }

                var indexOfMe = source.Items.IndexOf(item);
                if (indexOfMe < 0)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Each dragged item is moved next to this item, using this item's index as read before
            /// the loop.
            /// </summary>
            public void Drop(IEnumerable<IDragSource> data, DropPosition position, DragDropEffect effect, DragDropKeyStates effectiveKeys)
            {
                var indexOfMe = source.Items.IndexOf(item);
                if (indexOfMe < 0)
                {
                    throw new InvalidOperationException($"Failed to drop - item is not in the source list\nItem:{item}, Source:[{source.Items.DumpToString()}]");
                }

                // Drag sources of another type and null items are skipped.
                var targets = data.OfType<TDragSource>().Select(selector).Where(x => x != null);
                foreach (var target in targets)
                {
                    int indexDelta;
                    switch (position)
                    {
                        case DropPosition.Before:
                            // The destination is this item's own slot for Before, or the slot
                            // after it for After, one less when the dragged item sits above it
                            // (Move takes it out first), then clamped to the last valid index.
                            indexDelta = indexOfMe;
                            break;
                        case DropPosition.After:
                            indexDelta = indexOfMe + 1;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(position), position, $"Drop position {position} is not supported");
                    }

                    // Example with [A, B, C, D] and this item C at index 2: dropping A After gives
                    // 3, which drops to 2 because A is above; Move(0, 2) gives [B, C, A, D].
                    // Dropping D Before gives 2; Move(3, 2) gives [A, B, D, C].
                    var indexOfTarget = source.Items.IndexOf(target);
                    if (indexOfTarget < 0)
                    {
                        throw new InvalidOperationException($"Failed to drop - item is not in the source list\nItem:{target}, Source:[{source.Items.DumpToString()}]");
                    }
                    if (indexOfTarget < indexDelta)
                    {
                        indexDelta--;
                    }
                    // Clamping keeps the target within 0..Count-1; for example, After on the last
                    // item of 4 gives 4, which becomes 3.
                    indexDelta = Math.Min(source.Count - 1, Math.Max(0, indexDelta));
                    source.Move(indexOfTarget, indexDelta);
                }
            }

            /// <summary>
            /// Nothing is held that needs releasing here; subscriptions go with Anchors.
            /// </summary>
            public void Detach()
            {
            }

            /// <summary>
            /// Fixed at construction; monitorChange uses the default, true.
            /// </summary>
            public bool IsDraggable => isDraggable;
        }
    }
}
