/*
 * Keeps a list of condition evaluators, each built from an AuraStateDescriptor that targets either
 * a folder or a single aura, and exposes it as observable lists. Adding by aura id creates an
 * AuraListEvaluator2. Adding by folder id first resolves the folder in the shared workspace, then
 * drops existing aura conditions whose aura path falls in or under that folder, and only then adds
 * a FolderEvaluatorContainer. Every new evaluator inherits this model's context before it is
 * appended to the list. On save, the properties of each condition and the operation mode are
 * written back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Scaffolding;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Services;
using DynamicData.Kernel;
using PoeShared.Bindings;
using PoeShared.Scaffolding;

namespace LorraLia.UI.AuraListEvaluator
{
    internal sealed class AuraListEvaluatorViewModel : AuraModelBase<AuraEvaluatorProperties>, IAuraListStateEvaluator
    {
        private static readonly PropertyBinder.Binder<AuraListEvaluatorViewModel> Binder = new();

        private readonly IEyeAuraWorkspace sharedContext;
        private readonly IScheduler scheduler;
        /// <summary>
        /// Backing list for ListEvaluators; Remove, Clear and both Add methods change it, and
        /// VisitSave and the cyclic-reference check read it.
        /// </summary>
        private readonly ISourceListEx<IAuraListEvaluator> conditions = new SourceListEx<IAuraListEvaluator>();
        private readonly ISourceListEx<IAuraEvaluator> evaluators = new SourceListEx<IAuraEvaluator>();

        private bool isActive;
        private int count;
        private bool hasCyclicReferences;
        private bool allowDisabledAuras;
        private bool allowSelfLink;
        /// <summary>
        /// Null means no preferred state. Aura descriptors receive it as IsActive unchanged, while
        /// folder descriptors get it mapped to a condition type.
        /// </summary>
        private bool? defaultIsActive;
        private AuraEvaluatorOperationMode operationMode;

        public bool IsActive => isActive;

        public int Count
        {
            get => count;
            private set => RaiseAndSetIfChanged(ref count, value);
        }

        public bool HasCyclicReferences
        {
            get => hasCyclicReferences;
            private set => RaiseAndSetIfChanged(ref hasCyclicReferences, value);
        }

        public bool AllowDisabledAuras => allowDisabledAuras;

        public bool AllowSelfLink => allowSelfLink;

        public bool? DefaultIsActive => defaultIsActive;

        public AuraEvaluatorOperationMode OperationMode => operationMode;

        public DynamicData.IObservableList<IAuraListEvaluator> ListEvaluators => conditions;

        public DynamicData.IObservableList<IAuraEvaluator> Evaluators => evaluators;

        public DynamicData.IObservableCache<IAuraViewModel, string> AurasById { get; }

        public DynamicData.IObservableCache<IAuraFolderModel, string> FoldersById { get; }

        public void Remove(IAuraListEvaluator evaluator)
        {
            conditions.Remove(evaluator);
        }

        public void AddAuraById(string auraId)
        {
            // With AllowDisabledAuras false, IsLoaded is set to true, so the condition requires
            // the aura to be loaded. With it true, IsLoaded stays null.
            Create(new AuraStateDescriptor
            {
                AuraId = auraId,
                IsActive = DefaultIsActive,
                IsLoaded = AllowDisabledAuras ? null : true,
            }).AddTo(conditions);
        }

        public void AddFolderById(string folderId)
        {
            // The mapping is true to Any, false to None, and null to no condition type.
            Create(new AuraStateDescriptor
            {
                FolderId = folderId,
                Condition = DefaultIsActive switch
                {
                    null => null,
                    true => AuraEvaluatorConditionType.Any,
                    false => AuraEvaluatorConditionType.None
                },
                IsLoaded = AllowDisabledAuras ? null : true,
            }).AddTo(conditions);
        }

        public void Clear() => conditions.Clear();
        
        protected override void VisitSave(AuraEvaluatorProperties properties)
        {
            // Takes an array snapshot of each condition's properties, in list order, so later list
            // changes do not alter what was saved.
            properties.Conditions = ListEvaluators
                                    .Items.Select(x => x.Properties)
                                    .ToArray();
            properties.OperationMode = OperationMode;
        }

        private AuraListEvaluatorBase Create(AuraStateDescriptor descriptor)
        {
            Log.Info($"Creating condition evaluator from descriptor: {descriptor}");
            // FolderId is checked first, so a descriptor that carries both ids becomes a folder
            // condition.
            if (!string.IsNullOrEmpty(descriptor.FolderId))
            {
                // An unknown folder id logs the available folders and throws ArgumentException. In
                // that case nothing is removed or added.
                if (sharedContext.FoldersById.Lookup(descriptor.FolderId).ValueOrDefault() is not {} folder)
                {
                    Log.Warn($"Failed to find folder for descriptor {descriptor}, context: {Context}, Available folders:\n{sharedContext.FoldersById.Items.Select(x => new {x.Id, x.FullPath}).DumpToTable("Folders")}");
                    throw new ArgumentException($"Failed to find folder for Id {descriptor.FolderId}");
                }

                // Selects only aura-based conditions with a resolved aura whose path IsDirOrSubDir
                // places inside the folder's full path. Those conditions are removed before the
                // folder condition is created.
                var trash = this.ListEvaluators.Items.OfType<AuraListEvaluator2>()
                    .Where(x => x.Evaluator.Aura != null && PathUtils.IsDirOrSubDir(folder.FullPath, x.Evaluator.Aura.Path))
                    .ToArray();
                if (trash.Any())
                {
                    Log.Info($"Found conditions related to the removed/relocated folder: {folder.FullPath}\n{trash.Select(x => new {x.Evaluator.AuraId, x.Evaluator.Aura?.FullPath}).DumpToTable("Folders")}");
                    trash.ForEach(Remove);
                }
                AuraListEvaluatorBase evaluator = new FolderEvaluatorContainer(sharedContext, descriptor, scheduler);
                // The context is inherited here, before the caller appends the evaluator to the
                // list through AddTo.
                evaluator.InheritContext(this);
                return evaluator;
            }
            if (!string.IsNullOrEmpty(descriptor.AuraId))
            {
                AuraListEvaluatorBase evaluator = new AuraListEvaluator2(sharedContext, descriptor, scheduler);
                evaluator.InheritContext(this);
                return evaluator;
            }

            // This is reached when both FolderId and AuraId are null or empty.
            throw new ArgumentException($"Failed to find folder for descriptor {descriptor}");
        }

        private void HandleCountChanged(int x)
        {
            // RaiseAndSetIfChanged only raises a notification when the new count differs from the
            // stored one.
            Count = x;
        }

        private void HandleEvaluatorsChanged(ItemChange<IAuraEvaluator> evaluatorChange)
        {
            Log.Debug($"{evaluatorChange.Reason}, {evaluatorChange}");
        }

        private void HandleCyclicReferenceChanged(Unit unit)
        {
            // The Unit argument carries no data; the flag is recomputed from every current
            // condition. An empty list gives false.
            HasCyclicReferences = conditions.Items.Any(x => x.HasCyclicReferences);
        }

        private void HandleDescriptorProcessingError(AuraStateDescriptor descriptor, Exception ex)
        {
            // The failure is only logged as a warning and is not rethrown.
            Log.Warn($"Failed to process condition descriptor {descriptor}", ex);
        }
    }
}
