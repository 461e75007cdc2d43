/*
 * Serves as the application's shared aura context: it creates auras, follows links between them,
 * and resolves id conflicts on import before auras are added. Conflict handling runs a queue in
 * FilterAurasWithProvider and asks the user through a message box only when no resolution was
 * preset; the first answer then covers the rest of the batch. Link searches read TabListById, so
 * they only see auras already registered there. RequestQuota and Pause return disposables, and
 * disposing them releases the quota or resumes. A nested semaphore whose capacity can change at
 * run time is also defined here.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Kernel;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using log4net;
using Newtonsoft.Json;
using PoeShared.Dialogs.ViewModels;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;

namespace LorraLia.UI.Core.Services
{
    internal sealed partial class AppContext : CloseableReactiveObject, IAppContext, ISharedContext, IPauseController
    {
        private static readonly IFluentLog Log = typeof(AppContext).PrepareLogger();

        public CommandWrapper UndoCloseTabCommand { get; }

        public CommandWrapper CloseTabCommand { get; }

        public CommandWrapper DuplicateTabCommand { get; }
        
        /// <summary>
        /// Blocks the calling thread until the shared semaphore grants a slot. The returned
        /// disposable gives the slot back, so each successful call must be matched by one dispose.
        /// Rx's Disposable.Create runs its action once, so disposing twice still releases only one
        /// slot.
        /// </summary>
        public IDisposable RequestQuota(CancellationToken cancellationToken)
        {
            Log.Debug(() => $"[ResourceQuota] Thread {Thread.CurrentThread.ManagedThreadId} requesting quota...");
            sharedContextResourceSemaphore.Wait(cancellationToken);

            Log.Debug(() => $"[ResourceQuota] Thread {Thread.CurrentThread.ManagedThreadId} got quota, remaining: {sharedContextResourceSemaphore.CurrentCount}/{sharedContextResourceSemaphore.MaximumCount}");

            return Disposable.Create(() =>
            {
                Log.Debug(() => $"[ResourceQuota] Thread {Thread.CurrentThread.ManagedThreadId} disposing quota...");
                sharedContextResourceSemaphore.Release();
            });
        }
        
        /// <summary>
        /// Every Pause call must be paired with disposing its result, because that dispose is the
        /// only place this method resumes the controller.
        /// </summary>
        public IDisposable Pause()
        {
            pauseController.Pause();

            return Disposable.Create(() => pauseController.Resume());
        }

        public IComplexAuraTrigger SystemTrigger { get; }
        
        public IObservableCache<IAuraTabViewModel, string> TabListById { get; }

        public IObservableCache<IAuraModel, string> ModelsById { get; }

        public IObservableCache<IAuraViewModel, string> AurasById { get; }
        
        public ReadOnlyObservableCollection<IAuraViewModel> AuraList { get; }
        
        /// <summary>
        /// Builds one tab per properties entry and files it under the directory named by that
        /// entry's DirectoryPath. The duplicate check uses the incoming id against ModelsById,
        /// before any id rewriting. The Select is lazy and only runs inside ToArray, so a duplicate
        /// in the third entry throws after the first two tabs were already created and added.
        /// </summary>
        public IAuraTabViewModel[] CreateAura(bool fixAuraIds, params OverlayAuraProperties[] properties)
        {
            var logger = Log.WithSuffix(new {properties});
            logger.Debug(() => "Creating auras");

            var result = properties.Select(x =>
            {
                var auraProperties = x;

                if (ModelsById.Lookup(auraProperties.Id).HasValue)
                {
                    throw new ApplicationException($"Aura with Id {auraProperties.Id} already exists, use another ID");
                }

                // With fixAuraIds set, the converter rewrites the id and linked ids. The directory
                // below is still taken from the original entry x, not from the rewritten copy.
                if (fixAuraIds)
                {
                    auraProperties = auraIdConverter.FixLinkedIds(new[] {auraProperties}).First().Value;
                }

                var auraTab = auraFactory.Create(auraProperties);
                logger.Debug(() => $"New Aura created, properties:\n\t{JsonConvert.SerializeObject(auraProperties)}");

                rootDirectoryViewModel.IsExpanded = false;
                var directory = auraFactory.CreateDirectory(x.DirectoryPath);
                directory.Add(auraTab);

                // The directory's change notifications stay suppressed while the drop handler
                // filters the new tab. They are restored when the lambda returns, because the
                // using declaration ends with that scope.
                using var itemsLocked = directory.SuppressChangeNotifications();
                treeDropHandler.ApplyFilter(auraTab);

                return auraTab;
            }).ToArray();
            return result;
        }

        public bool IsPaused { get; private set; }
        
        /// <summary>
        /// Expands a set of auras to everything reachable through the ids returned by
        /// linksExtractor, one frontier at a time. Example: A links B and B links C. Starting from
        /// [A], the first pass adds B, the second adds C, and the third finds nothing new and
        /// returns A, B, C. Ids that do not resolve in TabListById are never added, and input auras
        /// missing from it are dropped from the result.
        /// </summary>
        public IAuraTabViewModel[] FindLinkedAuras(Func<IAuraTabViewModel, IEnumerable<string>> linksExtractor, params IAuraTabViewModel[] auras)
        {
            var logger = Log.WithSuffix(new { auras });
            logger.Debug(() => "Fetching all linked auras...");

            var allAuraIds = auras.Select(x => x.EffectiveId).Distinct().ToArray();

            logger.Debug(() => $"Target aura ids: {allAuraIds.JoinStrings(", ")}");

            // Only ids found in the last pass are expanded. The loop ends because each pass keeps
            // only ids not yet collected, and the set of known tabs is finite.
            var previousAdded = allAuraIds;
            while (true)
            {
                var newAdded = previousAdded
                    .Select(id => TabListById.Lookup(id))
                    .Where(x => x.HasValue)
                    .Select(x => x.Value)
                    .SelectMany(aura => linksExtractor(aura))
                    .Select(id => TabListById.Lookup(id))
                    .Where(x => x.HasValue)
                    .Select(x => x.Value.EffectiveId)
                    .Where(x => !allAuraIds.Contains(x))
                    .Distinct()
                    .OrderBy(x => x)
                    .ToArray();
                // If the first pass finds nothing, the result keeps the input order; once any ids
                // have been added, they are sorted.
                if (!newAdded.Any())
                {
                    logger.Debug(() => $"Found linked aura ids: {allAuraIds.JoinStrings(", ")}");
                    return allAuraIds.Select(x => TabListById.Lookup(x)).Where(x => x.HasValue).Select(x => x.Value).ToArray();    
                }
                allAuraIds = allAuraIds.Concat(newAdded).Distinct().OrderBy(x => x).ToArray();
                previousAdded = newAdded;

                logger.Debug(() => $"Current aura ids: {allAuraIds.JoinStrings(", ")}");
            }
        }

        /// <summary>
        /// Links are taken both from exported effects that carry linked aura ids and from the
        /// aura's own LinkedAuraIds.
        /// </summary>
        public IAuraTabViewModel[] FindAllLinkedAuras(params IAuraTabViewModel[] auras)
        {
            return FindLinkedAuras(x => x.EditedProperties.ExportedEffects.Select(m => m.Value).OfType<IHasLinkedAuraIds>().SelectMany(m => m.LinkedAuraIds).Concat(x.EditedProperties.LinkedAuraIds), auras);
        }

        /// <summary>
        /// Walks breadth-first over properties objects rather than tabs. Linked ids resolve to the
        /// edited properties of registered tabs, and those not of type T are skipped. Each Id is
        /// kept once, in the order first reached. Null items and items without LinkedAuraIds end
        /// their branch.
        /// </summary>
        public T[] FindAllLinkedAuras<T>(IEnumerable<T> properties) where T: AuraModelProperties
        {
            var itemsToProcess = new Queue<T>(properties);
            var processedIds = new HashSet<string>();
            var aurasFound = new List<T>();
            while (itemsToProcess.Count > 0)
            {
                var item = itemsToProcess.Dequeue();
                // processedIds.Add returns false for an id already seen. This also drops
                // duplicates that were queued before their first copy was processed.
                if (item == null || !processedIds.Add(item.Id))
                {
                    continue;
                }

                aurasFound.Add(item);
                if (item.LinkedAuraIds == null)
                {
                    continue;
                }

                var linkedAuras = item.LinkedAuraIds
                    .Where(x => !processedIds.Contains(x))
                    .Select(x => TabListById.Lookup(x))
                    .Where(x => x.HasValue)
                    .Select(x => x.Value.EditedProperties)
                    .OfType<T>()
                    .ToArray();
                foreach (var linkedAura in linkedAuras)
                {
                    itemsToProcess.Enqueue(linkedAura);
                }
            }
            return aurasFound.ToArray();
        }

        /// <summary>
        /// With defaultResolution set to anything other than Unknown, that choice applies to every
        /// conflict. Otherwise the user is asked on the first conflict.
        /// </summary>
        public async Task<OverlayAuraProperties[]> PrepareAuras(IEnumerable<OverlayAuraProperties> properties, ConflictResolution defaultResolution)
        {
            async Task<ConflictResolution> DefaultSolutionProvider(OverlayAuraProperties auraProperties, IAuraTabViewModel existingAura)
            {
                if (defaultResolution != ConflictResolution.Unknown)
                {
                    return defaultResolution;
                }
                
                // Effect ids of both auras appear in the dialog text sorted and space-separated.
                var existingEffectsIds = existingAura.EditedProperties.ExportedEffects.Select(x => x.Value.Id).OrderBy(x => x).JoinStrings(" ");
                var newEffectsIds = auraProperties.ExportedEffects.Select(x => x.Value.Id).OrderBy(x => x).JoinStrings(" ");
                var message = $"You are about to import Aura that contains information, that already exists in your LorraLia:\n\nOld aura ID {existingAura.EffectiveId}, Name {existingAura.LastCommit.Name}\nNew aura ID {auraProperties.Id}, Name {auraProperties.Name}\n\nExisting effects: [{existingEffectsIds}]\nNew effects: [{newEffectsIds}]\n\nChoose the way to fix this: ";
                var (_, choiceValue) = await uiObjectProvider.OpenMessageBox(
                    "Aura Conflict",
                    message,
                    new MessageBoxElement { Caption = "Use new ID", Value = nameof(ConflictResolution.UseNewId) },
                    new MessageBoxElement { Caption = "Replace", Value = nameof(ConflictResolution.Replace) },
                    new MessageBoxElement { Caption = "Skip", Value = nameof(ConflictResolution.Skip) });
                // TryParse with ignoreCase maps the chosen button value back to the enum. If
                // parsing fails, answer holds the enum's zero value.
                Enum.TryParse<ConflictResolution>(choiceValue, true, out var answer);
                
                return answer;
            }

            var auras = new List<OverlayAuraProperties>(properties);
            var result = await FilterAurasWithProvider(auras, defaultResolution, DefaultSolutionProvider);
            return result.Where(x => x != null).ToArray();
        }
        
        /// <summary>
        /// Uses a queue rather than a single pass so a resolved item can be examined again: Replace
        /// and UseNewId put the aura back, and it is looked up again on a later turn. An item
        /// reaches result only once no tab with its id exists.
        /// </summary>
        private async Task<List<OverlayAuraProperties>> FilterAurasWithProvider(List<OverlayAuraProperties> properties, ConflictResolution defaultSolution, Func<OverlayAuraProperties, IAuraTabViewModel, Task<ConflictResolution>> solutionProvider)
        {
            if (solutionProvider == null)
            {
                throw new ArgumentNullException(nameof(solutionProvider));
            }

            var itemsToProcess = new Queue<OverlayAuraProperties>(properties);
            var result = new List<OverlayAuraProperties>();
            while (itemsToProcess.Count > 0)
            {
                var auraProperties = itemsToProcess.Dequeue();
                var auraViewModel = TabListById.Lookup(auraProperties.Id).ValueOr(() => null);
                if (auraViewModel == null)
                {
                    Log.Debug("No conflicts found, proceeding with properties");

                    result.Add(auraProperties);
                    continue;
                }
                Log.Debug(() => $"Aura {auraProperties.Id} already exists, checking conflict resolution");
                if (defaultSolution == ConflictResolution.Unknown)
                {
                    var solution = await solutionProvider(auraProperties, auraViewModel);
                    
                    Log.Debug(() => $"User has picked solution {solution}");

                    // The first answer overwrites defaultSolution, so every later conflict in the
                    // same batch gets the same resolution without asking again.
                    defaultSolution = solution;
                }

                switch (defaultSolution)
                {
                    case ConflictResolution.Skip:
                        Log.Debug(() => "Skipping new AuraModel");
                        continue;
                    // The aura is queued again before the existing tab's delete command runs. On
                    // its next turn it is added only if the lookup no longer finds that id.
                    case ConflictResolution.Replace:
                        Log.Debug(() => $"Deleting existing aura {auraViewModel.EffectiveId}");
                        itemsToProcess.Enqueue(auraProperties);
                        auraViewModel.DeleteCommand.Execute(null);
                        continue;
                    case ConflictResolution.UseNewId:
                        // Despite its name, newId holds the rewritten properties. They are queued
                        // so the new id is checked for conflicts too.
                        var newId = auraIdConverter.FixLinkedIds(new[] { auraProperties }).First().Value;
                        
                        Log.Debug(() => $"Assigned new Aura id:\n\t{JsonConvert.SerializeObject(newId)}");
                        
                        itemsToProcess.Enqueue(newId);
                        continue;
                    // Any value other than the three handled ones throws here, including Unknown
                    // when the provider returns it.
                    default:
                        throw new ArgumentOutOfRangeException(defaultSolution.ToString());
                }
            }
            return result;
        }

        /// <summary>
        /// Counting semaphore built on Monitor whose capacity can change while slots are taken.
        /// currentCount is the number of free slots and can go negative after the capacity shrinks.
        /// </summary>
        private sealed class ResizableSemaphoreSlim : DisposableReactiveObject
        {
            private readonly object gate = new object();
            private int currentCount;
            private int maximumCount;

            public int CurrentCount
            {
                get
                {
                    lock (gate)
                    {
                        return currentCount;
                    }
                }
            }

            public int MaximumCount
            {
                get
                {
                    lock (gate)
                    {
                        return maximumCount;
                    }
                }
                set
                {
                    lock (gate)
                    {
                        // Shifts the free slots by the change in capacity. Example: maximum 4 with
                        // 3 slots taken leaves currentCount at 1. Setting maximum to 2 gives 1 +
                        // (2 - 4) = -1, so two releases are needed before a wait can succeed.
                        // PulseAll wakes waiters in case capacity grew.
                        currentCount += value - maximumCount;
                        maximumCount = value;
                        Monitor.PulseAll(gate);
                    }
                }
            }

            public int Release()
            {
                return Release(1);
            }

            public int Release(int count)
            {
                lock (gate)
                {
                    // Negative counts are treated as zero and the result is capped at
                    // maximumCount, so extra releases cannot create slots. The new free count is
                    // returned.
                    currentCount = Math.Min(currentCount + Math.Max(count, 0), maximumCount);
                    Monitor.PulseAll(gate);
                    return currentCount;
                }
            }

            public void Wait()
            {
                Wait(CancellationToken.None);
            }

            /// <summary>
            /// Waits under the gate lock until a slot is free, then takes it. The registration
            /// pulses the gate on cancellation so a sleeping waiter wakes and sees the token, and
            /// it is disposed when the method returns.
            /// </summary>
            public void Wait(CancellationToken cancellationToken)
            {
                using var registration = cancellationToken.Register(() =>
                {
                    lock (gate)
                    {
                        Monitor.PulseAll(gate);
                    }
                });

                lock (gate)
                {
                    // The loop re-checks after every wake-up because PulseAll wakes all waiters
                    // and only some may find a slot. With both counts at their initial zero, only
                    // raising MaximumCount lets a wait finish.
                    while (currentCount <= 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        Monitor.Wait(gate);
                    }

                    // The token is checked again after the loop, so a cancelled token throws even
                    // when a slot is free, and the slot is not taken.
                    cancellationToken.ThrowIfCancellationRequested();
                    currentCount--;
                }
            }
        }
    }
}
