/*
 * Keeps an editable list of aura and folder evaluators and exposes it alongside lookup caches and
 * derived state. Adding by aura id or folder id builds a state descriptor from DefaultIsActive and
 * AllowDisabledAuras, creates the matching evaluator through CreateEvaluator, and appends it to
 * the list. Adding a folder first removes aura evaluators already in the list whose aura lies
 * inside that folder. Saving copies each entry's properties, in list order, plus the operation
 * mode into the properties object. Private handlers set Count from a supplied number and
 * HasCyclicReferences from the current entries.
 */
using System;
using System.Linq;
using System.Reactive.Concurrency;
using DynamicData;
using DynamicData.Kernel;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Scaffolding;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Services;
using PoeShared.Scaffolding;
using PropertyBinder;

namespace LorraLia.UI.AuraListEvaluator
{
    internal sealed class AuraListEvaluatorModel : AuraModelBase<AuraEvaluatorProperties>, IAuraListStateEvaluator
    {
        private static readonly Binder<AuraListEvaluatorModel> Binder = new Binder<AuraListEvaluatorModel>();

        private readonly AuraDependencies context;
        private readonly IScheduler scheduler;

        private readonly ISourceListEx<IAuraListEvaluator> listEvaluators;
        private readonly ISourceListEx<IAuraEvaluator> evaluators;

        private bool isActive;
        private int count;
        private bool hasCyclicReferences;
        private bool allowDisabledAuras;
        private bool allowSelfLink;

        private bool? defaultIsActive;
        private AuraEvaluatorOperationMode operationMode;

        private readonly IObservableCache<IAuraViewModel, string> auraByIdCache;
        private readonly IObservableCache<IAuraFolderModel, string> foldersByIdCache;

        public bool IsActive => isActive;

        public int Count
        {
            get => count;
            // RaiseAndSetIfChanged only raises a change notification when the new value differs
            // from the stored one.
            private set => this.RaiseAndSetIfChanged(ref count, value);
        }

        public bool HasCyclicReferences
        {
            get => hasCyclicReferences;
            private set => this.RaiseAndSetIfChanged(ref hasCyclicReferences, value);
        }

        public bool AllowDisabledAuras => allowDisabledAuras;

        public bool AllowSelfLink
        {
            set => this.RaiseAndSetIfChanged(ref allowSelfLink, value);
            get => allowSelfLink;
        }

        public bool? DefaultIsActive => defaultIsActive;

        public AuraEvaluatorOperationMode OperationMode => operationMode;

        public IObservableList<IAuraListEvaluator> ListEvaluators => listEvaluators;

        public IObservableList<IAuraEvaluator> Evaluators => evaluators;

        public IObservableCache<IAuraViewModel, string> AurasById => auraByIdCache;

        public IObservableCache<IAuraFolderModel, string> FoldersById => foldersByIdCache;

        public void Remove(IAuraListEvaluator evaluator)
        {
            listEvaluators.Remove(evaluator);
        }

        public void AddAuraById(string auraId)
        {
            // IsActive copies DefaultIsActive as is, and IsLoaded is left null when disabled auras
            // are allowed but set to true otherwise.
            CreateEvaluator(new AuraStateDescriptor
            {
                AuraId = auraId,
                IsActive = DefaultIsActive,
                IsLoaded = AllowDisabledAuras ? (bool?) null : true,
            })
            .AddTo(listEvaluators);
        }

        public void AddFolderById(string folderId)
        {
            // DefaultIsActive maps to a folder condition: true gives Any, false gives None, and
            // null leaves Condition null.
            CreateEvaluator(new AuraStateDescriptor
            {
                FolderId = folderId,
                Condition = DefaultIsActive switch
                {
                    null => null,
                    true => AuraEvaluatorConditionType.Any,
                    false => AuraEvaluatorConditionType.None,
                },
                IsLoaded = AllowDisabledAuras ? (bool?) null : true,
            })
            .AddTo(listEvaluators);
        }

        public void Clear()
        {
            listEvaluators.Clear();
        }
        
        protected override void VisitSave(AuraEvaluatorProperties properties)
        {
            // Conditions follow the list's current order, so a later load sees entries in the
            // order they were added.
            properties.Conditions = listEvaluators.Items.Select(x => x.Properties).ToArray();
            properties.OperationMode = OperationMode;
        }

        private AuraListEvaluatorBase CreateEvaluator(AuraStateDescriptor evaluator)
        {
            Log.Info($"Creating new aura evaluator for {evaluator}");

            AuraListEvaluatorBase result;
            // FolderId is checked before AuraId, so a descriptor carrying both ids always produces
            // a folder evaluator.
            if (!string.IsNullOrEmpty(evaluator.FolderId))
            {
                // The folder must already be known to the shared context; otherwise the known
                // folders are logged and an ArgumentException is thrown before anything is added.
                var folder = ((ISharedContext)context).FoldersById.Lookup(evaluator.FolderId).ValueOrDefault();
                if (folder == null)
                {
                    Log.Warn($"Failed to find folder {evaluator} in context {Context}, known folders:\n\t{((ISharedContext)context).FoldersById.Items.Select(x => new {x.Id, x.FullPath}).DumpToTable("  ")}");
                    throw new ArgumentException($"Folder of provided id was not found - {evaluator.FolderId}");
                }
                
                // Only AuraListEvaluator2 entries whose Aura is resolved are considered, and
                // PathUtils.IsDirOrSubDir against the folder's full path decides whether each is
                // covered; folder evaluators are never removed here.
                var existingEvaluatorsOfFolder = listEvaluators.Items.OfType<AuraListEvaluator2>().Where(x => x.Evaluator.Aura != null && PathUtils.IsDirOrSubDir(folder.FullPath, x.Evaluator.Aura.Path)).ToArray();
                if (existingEvaluatorsOfFolder.Any())
                {
                    Log.Info($"Found existing child evaluators of {folder.FullPath}:\n{existingEvaluatorsOfFolder.Select(x => new {x.Evaluator.AuraId, FullPath = x.Evaluator.Aura?.FullPath}).DumpToTable("  ")}");
                    // Matching entries are removed before the folder evaluator is created, so they
                    // are gone even if its construction then fails.
                    existingEvaluatorsOfFolder.ForEach(Remove);
                }
                result = new FolderEvaluatorList(context, evaluator, scheduler);
            }
            else if (!string.IsNullOrEmpty(evaluator.AuraId))
            {
                result = new AuraListEvaluator2(context, evaluator, scheduler);
            }
            else
            {
                // A descriptor with neither a FolderId nor an AuraId is rejected rather than
                // producing an evaluator.
                throw new ArgumentException($"Cannot create evaluator - prohibited combination of AuraId/FolderId, evaluator {evaluator}");
            }

            // The new evaluator inherits this model's context before it is returned, so it already
            // has that context by the time AddAuraById or AddFolderById puts it in the list.
            AuraModelExtensions.InheritContext(result, this);
            return result;
        }

        private void LogEvaluatorChange(ItemChange<IAuraEvaluator> obj)
        {
            Log.Debug($"Reason: {obj.Reason}, change: {obj}");
        }

        private void UpdateHasCyclicReferences(System.Reactive.Unit obj)
        {
            // Recomputed over every entry each time it is called; an empty list gives false.
            HasCyclicReferences = listEvaluators.Items.Any(x => x.HasCyclicReferences);
        }

        private void UpdateCount(int x)
        {
            Count = x;
        }

        private void LogSetupFailure(AuraStateDescriptor evaluator, Exception e)
        {
            Log.Warn($"Setup failure: {evaluator}", e);
        }
    }
}
