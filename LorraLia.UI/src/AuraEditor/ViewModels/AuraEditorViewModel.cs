/*
 * Lets the user edit one selected aura's cores, triggers and its on-enter, while-active and
 * on-exit action lists, each shown through its own editor list and collection view.
 * SyncSourceSelected rebuilds the editor wiring through a serial disposable, so the previous
 * aura's subscriptions are torn down first. The move, copy and paste handlers work directly on the
 * selected aura's model lists, and clipboard text carries serialized properties both ways. Saved
 * default properties live in a cache keyed by properties type and are written back to the config
 * provider whenever one is saved or cleared. A nested drop handler reorders rows within a list, or
 * moves them into another list of the same model kind by rebuilding the model from its properties.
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
using System.Windows;
using DynamicData;
using DynamicData.Kernel;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using LorraLia.UI.ImportExport;
using GongSolutions.Wpf.DragDrop;
using Newtonsoft.Json;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.Services;
using PropertyBinder;
using LorraLia.UI.Prism.Modularity;
using PoeShared.Prism;

namespace LorraLia.UI.AuraEditor.ViewModels
{
    internal sealed partial class AuraEditorViewModel : DisposableReactiveObject, IAuraEditorOwner
    {
        private static readonly TimeSpan PreviewUpdateTime = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Each key holds its own field name as its string value, via nameof, so the three
        /// drag-drop contexts stay distinct.
        /// </summary>
        public static readonly string CoresDragDropContext = nameof(CoresDragDropContext);
        public static readonly string TriggersDragDropContext = nameof(TriggersDragDropContext);
        public static readonly string ActionsDragDropContext = nameof(ActionsDragDropContext);
        
        private static readonly Binder<AuraEditorViewModel> Binder = new Binder<AuraEditorViewModel>();
        
        /// <summary>
        /// Holds the subscriptions that tie the editor lists to the selected aura; assigning a new
        /// inner disposable disposes the previous one, which is how switching auras drops the old
        /// wiring.
        /// </summary>
        private readonly SerialDisposable sourceEditorConnectionDisposable = new SerialDisposable();
        private readonly IClipboardManager clipboardManager;
        private readonly IComparisonService comparisonService;
        private readonly IConfigProvider<DefaultPropertiesConfig> configProvider;
        private readonly IConfigSerializer configSerializer;
        /// <summary>
        /// Editor view models for the selected aura's cores; SyncSourceSelected passes this list to
        /// WrapAuraCollection with the context's Cores list, and the other editor lists pair the
        /// same way with triggers and the three action lists.
        /// </summary>
        private readonly SourceListEx<IAuraItemEditorViewModel> coreEditors = new SourceListEx<IAuraItemEditorViewModel>();
        private readonly SourceCache<IAuraProperties, Type> customDefaultProperties = new SourceCache<IAuraProperties, Type>(x => x.GetType());
        private readonly SourceListEx<IAuraItemEditorViewModel> onEnterActionEditors = new SourceListEx<IAuraItemEditorViewModel>();
        private readonly SourceListEx<IAuraItemEditorViewModel> onExitActionEditors = new SourceListEx<IAuraItemEditorViewModel>();
        private readonly IFactory<AuraItemEditor> propertyEditorFactory;
        private readonly IAuraRepository repository;
        private readonly IUiSharedResourceLatch resourceLatch;
        /// <summary>
        /// Saved default properties keyed by the runtime type of the properties object, so each
        /// properties class has at most one entry and AddOrUpdate replaces it; SyncChildProperties
        /// writes these items to the config.
        /// </summary>
        private readonly SourceCache<IAuraProperties, Type> savedProperties = new SourceCache<IAuraProperties, Type>(x => x.GetType());
        private readonly SourceListEx<IAuraItemEditorViewModel> triggerEditors = new SourceListEx<IAuraItemEditorViewModel>();
        private readonly IScheduler uiScheduler;
        private readonly SourceListEx<IAuraItemEditorViewModel> whileActiveActionEditors = new SourceListEx<IAuraItemEditorViewModel>();
        /// <summary>
        /// The aura being edited; Source exposes it, and the move and paste handlers reach its
        /// model lists through it.
        /// </summary>
        private IAuraTreeAura source;
        private IFluentLog Log { get; }
        public bool IsDebugMode { get; } = false;

        private bool canModifyProperties;
        public bool CanModifyProperties
        {
            get => canModifyProperties;
            // The setter raises PropertyChanged only when the value actually changes, so assigning
            // the same value again causes no UI refresh.
            private set
            {
                if (canModifyProperties == value)
                {
                    return;
                }

                canModifyProperties = value;
                RaisePropertyChanged();
            }
        }
        
        private bool canModifyItems;
        public bool CanModifyItems
        {
            get => canModifyItems;
            // Same change-only notification as CanModifyProperties.
            private set
            {
                if (canModifyItems == value)
                {
                    return;
                }

                canModifyItems = value;
                RaisePropertyChanged();
            }
        }
        
        public CommandWrapper PastePropertiesFromClipboard { get; }
        public CommandWrapper HideAll { get; }
        public CommandWrapper ShowAll { get; }

        public IDropTarget DropTarget { get; }
        public ReadOnlyObservableCollection<IAuraTrigger> KnownTriggers { get; }
        public ReadOnlyObservableCollection<IAuraAction> KnownActions { get; }
        public ReadOnlyObservableCollection<IAuraCore> KnownCores { get; }

        public ICollectionView TriggerEditorsView { get; }
        public ICollectionView OnEnterActionEditorsView { get; }
        public ICollectionView WhileActiveActionEditors { get; }
        public ICollectionView OnExitActionEditorsView { get; }
        public ICollectionView CoreEditorsView { get; }

        public CommandWrapper ClearDefaultPropertiesCommand { get; }
        public CommandWrapper SaveAsDefaultPropertiesCommand { get; }

        public CommandWrapper AddTriggerCommand { get; }

        public CommandWrapper AddCoreCommand { get; }

        public CommandWrapper AddOnEnterActionCommand { get; }

        public CommandWrapper AddOnExitActionCommand { get; }

        public CommandWrapper AddWhileActiveActionCommand { get; }

        public CommandWrapper CloneActionCommand { get; }

        public CommandWrapper ExecuteOnEnterActionsCommand { get; }

        public CommandWrapper ExecuteWhileActiveActionsCommand { get; }
        
        public CommandWrapper ExecuteOnExitActionsCommand { get; }

        public CommandWrapper CopyIdToClipboard { get; }
        public CommandWrapper CopyPropertiesToClipboard { get; }

        public CommandWrapper UnloadAll { get; }
        public CommandWrapper LoadAll { get; }

        public CommandWrapper MoveItemUp { get; }

        public CommandWrapper MoveItemDown { get; }

        public CommandWrapper MoveItemToTop { get; }

        public CommandWrapper MoveItemToBottom { get; }

        public bool IsBusy => resourceLatch.IsBusy;

        public IAuraTreeAura Source => source;

        /// <summary>
        ///     Move the item to the bottom of its collection
        /// </summary>
        /// <param name="arg"></param>
        private void MoveToBottom(object arg)
        {
            Guard.ArgumentMustBeOfType<IAuraModel>(arg, nameof(arg));

            // Cores are tested first, then triggers, then actions, so a model implementing more
            // than one of these interfaces is moved only in the first matching list.
            var core = arg as IAuraCore;
            if (core != default)
            {
                Source.Model.Cores.MoveItemToBottom(core);
                return;
            }
            var trigger = arg as IAuraTrigger;
            if (trigger != default)
            {
                Source.Model.Triggers.MoveItemToBottom(trigger);
                return;
            }
            var action = arg as IAuraAction;
            // A model that is none of the three kinds is ignored and nothing moves.
            if (action == default)
            {
                return;
            }

            // Which action list holds the action is not tracked here, so the move is requested on
            // all three action lists.
            Source.Model.OnEnterActions.MoveItemToBottom(action);
            Source.Model.WhileActiveActions.MoveItemToBottom(action);
            Source.Model.OnExitActions.MoveItemToBottom(action);
        }

        /// <summary>
        ///     Move the item to the top of its collection
        /// </summary>
        /// <param name="arg"></param>
        private void MoveToTop(object arg)
        {
            Guard.ArgumentMustBeOfType<IAuraModel>(arg, nameof(arg));

            var core = arg as IAuraCore;
            if (core != default)
            {
                Source.Model.Cores.MoveItemToTop(core);
                return;
            }
            var trigger = arg as IAuraTrigger;
            if (trigger != default)
            {
                Source.Model.Triggers.MoveItemToTop(trigger);
                return;
            }
            var action = arg as IAuraAction;
            if (action == default)
            {
                return;
            }

            // As in MoveToBottom, the action's list is not known here, so all three action lists
            // are asked to move it.
            Source.Model.OnEnterActions.MoveItemToTop(action);
            Source.Model.WhileActiveActions.MoveItemToTop(action);
            Source.Model.OnExitActions.MoveItemToTop(action);
        }

        /// <summary>
        ///     Move the item one row down
        /// </summary>
        /// <param name="arg"></param>
        private void MoveDown(object arg)
        {
            Guard.ArgumentMustBeOfType<IAuraModel>(arg, nameof(arg));

            var core = arg as IAuraCore;
            if (core != default)
            {
                Source.Model.Cores.MoveItemDown(core);
                return;
            }
            var trigger = arg as IAuraTrigger;
            if (trigger != default)
            {
                Source.Model.Triggers.MoveItemDown(trigger);
                return;
            }
            var action = arg as IAuraAction;
            if (action == default)
            {
                return;
            }

            // As above, the move is requested on all three action lists.
            Source.Model.OnEnterActions.MoveItemDown(action);
            Source.Model.WhileActiveActions.MoveItemDown(action);
            Source.Model.OnExitActions.MoveItemDown(action);
        }

        /// <summary>
        ///     Move the item one row up
        /// </summary>
        /// <param name="arg"></param>
        private void MoveUp(object arg)
        {
            Guard.ArgumentMustBeOfType<IAuraModel>(arg, nameof(arg));

            var core = arg as IAuraCore;
            if (core != default)
            {
                Source.Model.Cores.MoveItemUp(core);
                return;
            }
            var trigger = arg as IAuraTrigger;
            if (trigger != default)
            {
                Source.Model.Triggers.MoveItemUp(trigger);
                return;
            }
            var action = arg as IAuraAction;
            if (action == default)
            {
                return;
            }

            // As above, the move is requested on all three action lists.
            Source.Model.OnEnterActions.MoveItemUp(action);
            Source.Model.WhileActiveActions.MoveItemUp(action);
            Source.Model.OnExitActions.MoveItemUp(action);
        }

        private void PasteProperties(object arg)
        {
            // arg is the collection view being pasted into; it is matched by reference against the
            // five editor view properties, both when picking properties and when adding models.
            var targetCollection = arg;
            Log.Debug(() => $"Pasting properties into {targetCollection}");
            var clipboardText = clipboardManager.GetText();
            Log.Debug(() => $"Clipboard content: {clipboardText}");
            // The clipboard may hold a single properties object or a list of them; either way the
            // result is an array.
            var loadedProperties = configSerializer.DeserializeSingleOrList<IAuraProperties>(clipboardText);
            var loadedModels = new List<IAuraModel>();
            // A single AuraModelProperties stands for a whole aura, so only the sub-list matching
            // the target view is taken. Example: pasting a copied aura onto TriggerEditorsView
            // adds only its triggers, and an aura with no trigger list adds nothing because of
            // EmptyIfNull.
            if (loadedProperties.Length == 1 && loadedProperties[0] is AuraModelProperties auraProperties)
            {
                IEnumerable<PoeConfigMetadata<IAuraProperties>> itemProperties;
                if (targetCollection == TriggerEditorsView)
                {
                    itemProperties = auraProperties.TriggerProperties.EmptyIfNull();
                }
                else if (targetCollection == CoreEditorsView)
                {
                    itemProperties = auraProperties.CoresProperties.EmptyIfNull();
                }
                else if (targetCollection == OnEnterActionEditorsView)
                {
                    itemProperties = auraProperties.OnEnterActionProperties.EmptyIfNull();
                }
                else if (targetCollection == WhileActiveActionEditors)
                {
                    itemProperties = auraProperties.WhileActiveActionProperties.EmptyIfNull();
                }
                else if (targetCollection == OnExitActionEditorsView)
                {
                    itemProperties = auraProperties.OnExitActionProperties.EmptyIfNull();
                }
                else
                {
                    // An unknown target view throws before any model is created.
                    throw new ArgumentException($"Unsupported collection: {targetCollection}");
                }

                foreach (var metadata in itemProperties)
                {
                    Log.Debug(() => $"Creating model from metadata {metadata}");
                    // Models are created through the selected aura's model, so they are built for
                    // that aura.
                    var model = source.Model.CreateModel<IAuraModel>(metadata);
                    loadedModels.Add(model);
                }
            }
            else
            {
                // Any other content, including a single properties object that is not a whole
                // aura, becomes one model per entry.
                foreach (var properties in loadedProperties)
                {
                    Log.Debug(() => $"Creating model from properties {properties}");
                    var model = source.Model.CreateModel<IAuraModel>(properties);
                    loadedModels.Add(model);
                }
            }

            Log.Debug(() => $"Created {loadedModels.Count} model(s) from clipboard");
            // Models are added in clipboard order.
            foreach (var model in loadedModels)
            {
                if (targetCollection == TriggerEditorsView && model is IAuraTrigger trigger)
                {
                    source.Model.Triggers.Add(trigger);
                    continue;
                }

                if (targetCollection == CoreEditorsView && model is IAuraCore core)
                {
                    source.Model.Cores.Add(core);
                    continue;
                }

                if (targetCollection == OnEnterActionEditorsView && model is IAuraAction onEnterAction)
                {
                    source.Model.OnEnterActions.Add(onEnterAction);
                    continue;
                }

                if (targetCollection == WhileActiveActionEditors && model is IAuraAction whileActiveAction)
                {
                    source.Model.WhileActiveActions.Add(whileActiveAction);
                    continue;
                }

                if (targetCollection == OnExitActionEditorsView && model is IAuraAction onExitAction)
                {
                    source.Model.OnExitActions.Add(onExitAction);
                    continue;
                }

                // A model of the wrong kind for the target view, such as a core pasted into the
                // trigger view, throws; models added earlier in this loop stay in their list.
                throw new ArgumentException($"Unsupported model {model}, type: {model.GetType()}");
            }
        }

        private void SyncProperties(object arg)
        {
            // The copied value is either one properties object or an array, which matches the
            // single-or-list form PasteProperties reads back.
            object properties;
            if (arg is IAuraModel auraModel)
            {
                properties = auraModel.Properties;
            }
            else if (arg is ReadOnlyObservableCollection<IAuraItemEditorViewModel> collection)
            {
                // Editors whose Value is null are skipped. Example: three editors with one empty
                // copy an array of two.
                properties = collection.Where(x => x.Value != null).Select(x => x.Value.Properties).ToArray();
            }
            else if (arg is ICollectionView collectionView)
            {
                // For a collection view only items of the concrete AuraItemEditor type in its
                // source collection are taken, then filtered the same way.
                properties = collectionView.SourceCollection.OfType<AuraItemEditor>().Where(x => x.Value != null).Select(x => x.Value.Properties).ToArray();
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(arg), arg, "Unknown type");
            }

            // The serialized text replaces the clipboard content.
            var json = configSerializer.Serialize(properties);
            clipboardManager.SetText(json);
        }

        private void ClearDefaultProperties(object arg)
        {
            IAuraProperties properties;
            if (arg is IAuraProperties auraProperties)
            {
                properties = auraProperties;
            }
            else if (arg is IAuraModel model)
            {
                properties = model.Properties;
            }
            else
            {
                throw new ArgumentException($"Unknown type: {arg}");
            }

            // The default for this properties type is resolved and then run through
            // SyncChildProperties, the same compare-and-store path a normal save uses.
            var defaultProperties = ResolveDefaultProperties(properties);
            SyncChildProperties(defaultProperties);
        }

        private void SyncChildProperties(object arg)
        {
            IAuraProperties sourceProperties;
            if (arg is IAuraProperties properties)
            {
                sourceProperties = properties;
            }
            else if (arg is IAuraModel model)
            {
                sourceProperties = model.Properties;
            }
            else
            {
                throw new ArgumentException($"Unknown type: {arg}");
            }

            // The source is compared against the resolved default for its own type.
            var resolvedProperties = ResolveDefaultProperties(sourceProperties);
            
            var isEquals = comparisonService.Compare(resolvedProperties, sourceProperties).AreEqual;
            // When they match, the entry for that type is dropped, so the cache keeps only
            // properties that differ from the resolved default; otherwise the entry for the type
            // is added or replaced.
            if (isEquals)
            {
                savedProperties.RemoveKey(sourceProperties.GetType());
            }
            else
            {
                savedProperties.AddOrUpdate(sourceProperties);
            }

            // The with expression copies the current config record, so a new instance is saved
            // rather than ActualConfig being changed in place. Every cached entry is written out
            // each time, not only the one just changed.
            var newValue = configProvider.ActualConfig with{};
            newValue.SavedProperties = savedProperties.Items.Select(x => new PoeConfigMetadata<IAuraProperties>(x)).ToArray();
            configProvider.Save(newValue);
        }

        private Optional<IAuraProperties> GetCustomDefault(IAuraProperties properties)
        {
            // Returns an empty Optional when nothing is saved for the exact runtime type; an entry
            // saved for a base or derived type does not match.
            return savedProperties.Lookup(properties.GetType());
        }

        private void SyncSourceSelected(IAuraTreeAura source)
        {
            // A fresh empty CompositeDisposable is installed before any check, so the previous
            // aura's wiring is disposed even when the method returns early.
            var anchors = new CompositeDisposable().AssignTo(sourceEditorConnectionDisposable);
            if (source == null)
            {
                return;
            }

            // A null parent folder counts as editable; only a read-only effective edit mode stops
            // the wiring.
            var parentFolder = source.ParentFolder;
            if (parentFolder != null && parentFolder.EffectiveEditMode == AuraEditMode.ReadOnly)
            {
                return;
            }

            // Without a model context there are no lists to wire, so the editors stay
            // disconnected.
            var context = source.Model?.Context;
            if (context == null)
            {
                return;
            }

            // Each wrapper is added to anchors, so the next call to this method disposes all five
            // together.
            WrapAuraCollection<IAuraCore>(this, context, context.Cores, propertyEditorFactory, coreEditors).AddTo(anchors);
            WrapAuraCollection<IAuraTrigger>(this, context, context.Triggers, propertyEditorFactory, triggerEditors).AddTo(anchors);
            WrapAuraCollection<IAuraAction>(this, context, context.OnEnterActions, propertyEditorFactory, onEnterActionEditors).AddTo(anchors);
            WrapAuraCollection<IAuraAction>(this, context, context.WhileActiveActions, propertyEditorFactory, whileActiveActionEditors).AddTo(anchors);
            WrapAuraCollection<IAuraAction>(this, context, context.OnExitActions, propertyEditorFactory, onExitActionEditors).AddTo(anchors);
        }

        private async Task<TAuraModel> PrepareAuraModel<TAuraModel>(object arg, ISourceList<TAuraModel> collection)
            where TAuraModel : IAuraModel
        {
            // CreateAuraModel runs on a thread-pool thread, and the await resumes on the caller's
            // context.
            return await Task.Run(() => CreateAuraModel<TAuraModel>(arg, collection));
        }

        private async Task Execute(IAuraAction action)
        {
            // Because the method is async, this exception is stored in the returned task and
            // surfaces when the task is awaited, not at the call.
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            // The action runs on a thread-pool thread, off the calling thread.
            await Task.Run(() => action.Execute());
        }

        private sealed class AuraDropHandler : DefaultDropHandler
        {
            private readonly AuraEditorViewModel owner;

            public AuraDropHandler(AuraEditorViewModel owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// Dragging an item onto itself is refused by setting the effect to None; any other
            /// target goes through the default drop checks.
            /// </summary>
            public override void DragOver(IDropInfo dropInfo)
            {
                if (dropInfo.DragInfo?.SourceItem == dropInfo.TargetItem)
                {
                    dropInfo.Effects = DragDropEffects.None;
                    return;
                }

                base.DragOver(dropInfo);
            }

            public override void Drop(IDropInfo dropInfo)
            {
                // Drops whose data is not an editor view model, or whose editor has no model, are
                // ignored.
                var item = dropInfo.DragInfo?.Data as IAuraItemEditorViewModel;
                var sourceModel = item?.Value;
                if (item == null || sourceModel == null)
                {
                    return;
                }

                // The editor's home list is found by searching the source collections of the five
                // views in the order listed and taking the first that contains it.
                var sourceCollection = new[]
                    {
                        owner.CoreEditorsView,
                        owner.TriggerEditorsView,
                        owner.OnEnterActionEditorsView,
                        owner.OnExitActionEditorsView,
                        owner.WhileActiveActionEditors
                    }
                    .Select(x => new IndexedItem<ICollectionView, int>(x, (x.SourceCollection as IEnumerable<IAuraItemEditorViewModel>).IndexOf(item)))
                    .Where(x => x.Idx >= 0)
                    .Select(x => x.Collection)
                    .FirstOrDefault();
                // An editor found in none of the views throws.
                if (sourceCollection == null)
                {
                    throw new ArgumentException($"Failed to find source collection of {item}");
                }

                // The home view is mapped to the context list that holds the model, since moves
                // work on models, not on editors.
                object sourceList;
                if (sourceCollection == owner.CoreEditorsView)
                {
                    sourceList = item.Context.Cores;
                }
                else if (sourceCollection == owner.TriggerEditorsView)
                {
                    sourceList = item.Context.Triggers;
                }
                else if (sourceCollection == owner.OnEnterActionEditorsView)
                {
                    sourceList = item.Context.OnEnterActions;
                }
                else if (sourceCollection == owner.WhileActiveActionEditors)
                {
                    sourceList = item.Context.WhileActiveActions;
                }
                else if (sourceCollection == owner.OnExitActionEditorsView)
                {
                    sourceList = item.Context.OnExitActions;
                }
                else
                {
                    throw new ArgumentException($"Failed to resolve source list of model {sourceModel}");
                }

                // The target item may be null, and then targetModel is null too; a target from a
                // different aura is refused outright.
                var targetItem = dropInfo.TargetItem as IAuraItemEditorViewModel;
                var targetModel = targetItem?.Value;
                if (targetItem != null && item.Context != targetItem.Context)
                {
                    throw new NotSupportedException("Moving items between different auras is not supported");
                }

                // The context comes from the dragged editor, so the target lists used below belong
                // to the same aura as the source.
                var context = item.Context;
                if (context == null)
                {
                    throw new ArgumentException($"Context is not set for item {item}");
                }

                var targetCollection = dropInfo.TargetCollection;
                if (targetCollection == null)
                {
                    throw new ArgumentException("Target collection is not set");
                }

                // Each branch needs the target view, the dragged model's kind and the source
                // list's element type to agree. Actions can move between any two action views
                // because all three lists hold IAuraAction; a core dropped on the trigger view
                // matches no branch and only logs a warning.
                if (targetCollection == owner.CoreEditorsView && sourceModel is IAuraCore sourceCore && sourceList is ISourceList<IAuraCore> sourceCores)
                {
                    // A null targetModel passes through the cast unchanged and is handled in
                    // MoveModel.
                    MoveModel(owner, context, sourceCore, sourceCores, (IAuraCore)targetModel, context.Cores, dropInfo.InsertPosition);
                    return;
                }

                if (targetCollection == owner.TriggerEditorsView && sourceModel is IAuraTrigger sourceTrigger && sourceList is ISourceList<IAuraTrigger> sourceTriggers)
                {
                    MoveModel(owner, context, sourceTrigger, sourceTriggers, (IAuraTrigger)targetModel, context.Triggers, dropInfo.InsertPosition);
                    return;
                }

                if (targetCollection == owner.OnEnterActionEditorsView && sourceModel is IAuraAction onEnterAction && sourceList is ISourceList<IAuraAction> onEnterSource)
                {
                    MoveModel(owner, context, onEnterAction, onEnterSource, (IAuraAction)targetModel, context.OnEnterActions, dropInfo.InsertPosition);
                    return;
                }

                if (targetCollection == owner.WhileActiveActionEditors && sourceModel is IAuraAction whileActiveAction && sourceList is ISourceList<IAuraAction> whileActiveSource)
                {
                    MoveModel(owner, context, whileActiveAction, whileActiveSource, (IAuraAction)targetModel, context.WhileActiveActions, dropInfo.InsertPosition);
                    return;
                }

                if (targetCollection == owner.OnExitActionEditorsView && sourceModel is IAuraAction onExitAction && sourceList is ISourceList<IAuraAction> onExitSource)
                {
                    MoveModel(owner, context, onExitAction, onExitSource, (IAuraAction)targetModel, context.OnExitActions, dropInfo.InsertPosition);
                    return;
                }

                owner.Log.Warn($"Unsupported drop of model {sourceModel} onto target {targetModel}");
            }

            private static void MoveModel<TModel>(
                AuraEditorViewModel owner,
                IAuraContext context,
                TModel sourceItem,
                ISourceList<TModel> sourceCollection,
                TModel targetModel,
                ISourceList<TModel> targetCollection,
                RelativeInsertPosition insertPosition) where TModel : IAuraModel
            {
                owner.Log.Debug(() => $"Dropping {sourceItem} onto {targetModel}, position: {insertPosition}");
                // With no target model the index is the last row, kept at 0 or above. Example: 5
                // rows give 4, and an empty list gives 0.
                var targetIndex = targetModel == null
                    ? Math.Max(0, targetCollection.Count - 1)
                    : targetCollection.Items.IndexOf(targetModel);
                // A target model that is not in the target list throws.
                if (targetIndex < 0)
                {
                    throw new InvalidOperationException($"Failed to find target model {targetModel}");
                }

                // Dropping after the target or onto its centre places the item one row below it;
                // dropping before places it at the target's index. Example: after the last of 5
                // rows gives 4 + 1 = 5, the end of the list.
                var offset = insertPosition.HasFlag(RelativeInsertPosition.AfterTargetItem) || insertPosition.HasFlag(RelativeInsertPosition.TargetItemCenter) ? 1 : 0;

                // Within one list the model is reordered in place and keeps its instance.
                if (sourceCollection == targetCollection)
                {
                    var sourceIndex = targetCollection.Items.IndexOf(sourceItem);
                    if (sourceIndex < 0)
                    {
                        throw new InvalidOperationException($"Failed to find source model for {targetModel}");
                    }

                    // Within one list the target index is read before the source is taken out, so
                    // when moving down one is subtracted to make up for the row the moved item leaves behind.
                    // Example: moving row 1 after row 3 gives 3 + 1 - 1 = 3. The result is clamped
                    // to 0 and the list count.
                    var newIndex = Math.Max(0, Math.Min(targetCollection.Count, targetIndex + offset - (sourceIndex < targetIndex + offset ? 1 : 0)));
                    owner.Log.Debug(() => $"Moving {sourceItem} from index {sourceIndex} to {newIndex}");
                    targetCollection.Move(sourceIndex, newIndex);
                    return;
                }

                // Across lists the model is removed from its own list and a new model is built
                // from its properties for the target list, so the inserted model is a fresh
                // instance, not the dragged one.
                owner.Log.Debug(() => $"Moving {sourceItem} to another collection");
                var properties = sourceItem.Properties;
                owner.Log.Debug(() => $"Removing {sourceItem} from source collection");
                sourceCollection.Remove(sourceItem);
                // targetIndex was read from the other list, so removing the source does not shift
                // it; the index is still clamped to the target list's current count.
                var insertIndex = Math.Max(0, Math.Min(targetCollection.Count, targetIndex + offset));
                var model = context.CreateModel<TModel>(properties);
                owner.Log.Debug(() => $"Inserting {model} at index {insertIndex}");
                targetCollection.Insert(insertIndex, model);
            }
        }
    }
}
