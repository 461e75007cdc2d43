/*
 * Keeps an ordered list of aura and folder condition evaluators, built from ids and shared context
 * lookups, and writes their properties back when saved. The add methods build a state descriptor
 * from the default settings, and ConstructEvaluator turns it into a folder or aura evaluator that
 * the caller appends to the inner list. Adding a folder first removes aura evaluators that the
 * folder's path already covers. IsActive, Count and HasCyclicReferences raise change notifications
 * only when their value actually changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using DynamicData;
using DynamicData.Binding;
using DynamicData.Kernel;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Scaffolding;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Services;
using log4net;
using PoeShared.Scaffolding;
using PoeShared.Services;

namespace LorraLia.UI.AuraListEvaluator;

internal sealed class AuraListStateEvaluator : AuraModelBase<AuraEvaluatorProperties>, IAuraListStateEvaluator
{
    private static readonly PropertyBinder.Binder<AuraListStateEvaluator> Binder = new();

    private readonly SharedContextService sharedContext;
    private readonly IScheduler uiScheduler;
    private readonly ISourceListEx<IAuraListEvaluator> innerCollection;
    private readonly ISourceListEx<IAuraEvaluator> innerEvaluators;
    private bool isActive;
    private int count;
    private bool hasCyclicReferences;
    private bool allowDisabledAuras;
    private bool allowSelfLink;
    private bool? defaultIsActive;
    private AuraEvaluatorOperationMode operationMode;

    public bool IsActive
    {
        get => isActive;
        // The early return on an equal value keeps RaisePropertyChanged from firing for repeated
        // assignments.
        private set
        {
            if (isActive == value)
            {
                return;
            }

            isActive = value;
            RaisePropertyChanged();
        }
    }

    public int Count
    {
        get => count;
        private set
        {
            if (count == value)
            {
                return;
            }

            count = value;
            RaisePropertyChanged();
        }
    }

    public bool HasCyclicReferences
    {
        get => hasCyclicReferences;
        private set
        {
            if (hasCyclicReferences == value)
            {
                return;
            }

            hasCyclicReferences = value;
            RaisePropertyChanged();
        }
    }

    public bool AllowDisabledAuras => allowDisabledAuras;

    public bool AllowSelfLink => allowSelfLink;

    public bool? DefaultIsActive
    {
        get => defaultIsActive;
        set
        {
            // Nullable.Equals treats two nulls as equal, so setting null while already null raises
            // no notification.
            if (Nullable.Equals(DefaultIsActive, value))
            {
                return;
            }

            defaultIsActive = value;
            RaisePropertyChanged();
        }
    }

    public AuraEvaluatorOperationMode OperationMode => operationMode;

    public IObservableList<IAuraListEvaluator> ListEvaluators => innerCollection;

    public IObservableList<IAuraEvaluator> Evaluators => innerEvaluators;

    public IObservableCache<IAuraViewModel, string> AurasById { get; }

    public IObservableCache<IAuraFolderModel, string> FoldersById { get; }

    public void Remove(IAuraListEvaluator evaluator)
    {
        innerCollection.Remove(evaluator);
    }

    public void AddAuraById(string auraId)
    {
        // The aura's IsActive takes DefaultIsActive. IsLoaded is left null when disabled auras are
        // allowed and is set to true otherwise.
        var descriptor = new AuraStateDescriptor
        {
            AuraId = auraId, IsActive = DefaultIsActive, IsLoaded = AllowDisabledAuras ? null : true
        };
        ConstructEvaluator(descriptor).AddTo(innerCollection);
    }

    public void AddFolderById(string folderId)
    {
        // DefaultIsActive maps to the folder condition: true gives Any, false gives None, and null
        // leaves the condition unset.
        var descriptor = new AuraStateDescriptor
        {
            FolderId = folderId,
            Condition = DefaultIsActive == null ? null : DefaultIsActive.Value ? AuraEvaluatorConditionType.Any : AuraEvaluatorConditionType.None,
            IsLoaded = AllowDisabledAuras ? null : true,
        };
        ConstructEvaluator(descriptor).AddTo(innerCollection);
    }

    public void Clear()
    {
        innerCollection.Clear();
    }

    protected override void VisitSave(AuraEvaluatorProperties properties)
    {
        // One condition is written per inner evaluator, in list order, so reloading can rebuild
        // the list in the same sequence.
        properties.Conditions = innerCollection.Items.Select(x => x.Properties).ToArray();
        properties.OperationMode = OperationMode;
    }

    private AuraListEvaluatorBase ConstructEvaluator(AuraStateDescriptor descriptor)
    {
        Log.Info($"Constructing aura evaluator - {descriptor}");
        AuraListEvaluatorBase result;
        // The folder id is tested first, so a descriptor carrying both ids produces a folder
        // evaluator.
        if (!string.IsNullOrEmpty(descriptor.FolderId))
        {
            // If the folder is missing, the id-to-path map is logged and an ArgumentException is
            // thrown, so nothing is added to the list.
            var folder = ((ISharedContext)sharedContext).FoldersById.Lookup(descriptor.FolderId).ValueOrDefault();
            if (folder == null)
            {
                Log.Warn($"Failed to construct folder state evaluator - {descriptor}, context: {Context},\nFilesystem id map:\n{((ISharedContext)sharedContext).FoldersById.Items.Select(x => new {x.Id, x.FullPath}).DumpToTable()}");
                throw new ArgumentException($"Trying to create evaluator for nonexistent folder: {descriptor.FolderId}");
            }
            
            // This step selects existing aura evaluators whose aura path matches the folder's full
            // path under IsDirOrSubDir. Evaluators with no resolved aura are never selected.
            var duplicitFolders = innerCollection
                .Items
                .OfType<DefaultAuraListEvaluator>()
                .Where(x => x.Evaluator.Aura != null && ((ICanSetPath)folder).FullPath.IsDirOrSubDir(x.Evaluator.Aura.Path))
                .ToArray();
            if (duplicitFolders.Any())
            {
                Log.Info($"Folder evaluator {((ICanSetPath)folder).FullPath} contains aura folder(s): {duplicitFolders.Select(x => new {x.Evaluator.AuraId, AuraPath = x.Evaluator.Aura?.FullPath}).DumpToTable()}");
                // The matching aura evaluators are removed before the folder evaluator is returned
                // and appended, so the list does not hold both.
                duplicitFolders.ForEach(Remove);
            }

            result = new AuraFolderEvaluator(sharedContext, descriptor, uiScheduler);
        }
        else if (!string.IsNullOrEmpty(descriptor.AuraId))
        {
            result = new DefaultAuraListEvaluator(sharedContext, descriptor, uiScheduler);
        }
        else
        {
            // A descriptor with neither id set cannot become an evaluator and is rejected.
            throw new ArgumentException($"Failed to construct valid id {descriptor}");
        }
        // The new evaluator inherits this evaluator's context before it is handed back to the
        // caller.
        result.InheritContext(this);
        return result;
    }

    private void LogEvaluatorChange(ItemChange<IAuraEvaluator> changeset)
    {
        Log.Debug($"Aura evaluator changed({changeset.Reason})\n{changeset}");
    }

    private void UpdateHasCyclicChildren(Unit unit)
    {
        // The flag is true if any child reports cyclic references and false for an empty list. The
        // Unit argument carries no data.
        HasCyclicReferences = innerCollection.Items.Any(x => x.HasCyclicReferences);
    }

    private void UpdateListCount(int count)
    {
        Count = count;
    }

    private void HandleCompositeEvaluatorFailure(AuraStateDescriptor descriptor, Exception exception)
    {
        // The failure is only logged here and is not rethrown.
        Log.Warn($"Failed to construct composite aura evaluator with properties {descriptor}", exception);
    }
}
