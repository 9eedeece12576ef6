/*
 * Drives mutation production across many cradles. Each registered cradle has a run gate, and Tick
 * irradiates and unloads only the cradles whose gate is open, moving finished mutants into the
 * shared free-monster stock. Starting a batch also registers a MutationWarehouseProcess with the
 * logistics service, and that process feeds base monsters from the stock into the cradle. A cradle
 * keeps its process until it has nothing left to deliver, the batch is cancelled, or logistics
 * reports the process complete. _nextQueueIndex is a rising counter shared by new and restored
 * processes, so queue order survives a save and load.
 */
using System;
using System.Collections.Generic;

namespace Landenia
{
    /// <summary>
    /// Сервис тикает колбы, выгружает готовых мутантов на склад и создаёт задачи логистики.
    /// </summary>
    public sealed class MutationProductionSystem
    {
        private readonly IFreeMonsterStock _stock;
        private readonly WarehouseLogisticsService _logistics;
        private readonly ShipmentRateService _shipment;
        private readonly IMonsterUnlockSource _unlockSource;
        /// <summary>
        /// Next queue index to hand out; restoring a process with a higher index moves it forward.
        /// </summary>
        private long _nextQueueIndex;
        public long NextQueueIndex => _nextQueueIndex;
        /// <summary>
        /// Each registered cradle maps to its run gate; a cradle whose gate returns false is
        /// neither irradiated nor unloaded, but stays registered.
        /// </summary>
        private readonly Dictionary<MutationCradle, Func<bool>> _workStateSources =
            new Dictionary<MutationCradle, Func<bool>>();
        /// <summary>
        /// At most one live logistics process per cradle; entries are removed through
        /// UnregisterProcess or when logistics reports completion.
        /// </summary>
        private readonly Dictionary<MutationCradle, MutationWarehouseProcess> _processes =
            new Dictionary<MutationCradle, MutationWarehouseProcess>();

        public event Action MonsterUnloaded;

        public MutationProductionSystem(
            IFreeMonsterStock stock,
            WarehouseLogisticsService logistics,
            ShipmentRateService shipment,
            IMonsterUnlockSource unlockSource = null)
        {
            _stock = stock;
            _logistics = logistics;
            _shipment = shipment;
            _unlockSource = unlockSource;

            if (_logistics != null)
            {
                // Completion events from logistics remove the matching cradle's entry, so a
                // finished process is not reused by EnsureProcess.
                _logistics.ProcessCompleted += OnProcessCompleted;
            }
        }

        public void Tick(double dt)
        {
            if (dt < 0) return;

            // The loop works on a copy because gates, cradle calls or MonsterUnloaded handlers may
            // add or remove cradles while it runs.
            var cradleSnapshot =
                new List<KeyValuePair<MutationCradle, Func<bool>>>(_workStateSources);

            for (int snapshotIndex = 0;
                 snapshotIndex < cradleSnapshot.Count;
                 snapshotIndex++)
            {
                KeyValuePair<MutationCradle, Func<bool>> entry =
                    cradleSnapshot[snapshotIndex];

                MutationCradle cradle = entry.Key;
                if (!entry.Value()) continue;

                // With dt of zero the cradle is not advanced, but ready units are still unloaded
                // below.
                if (cradle.IsIrradiationEnabled && dt > 0)
                {
                    cradle.Tick(dt);
                }

                // Limits unloading to 64 mutants per cradle per tick; the loop also stops early
                // when the stock is full or nothing is ready.
                const int maximumUnloadsPerTick = 64;
                for (int unusedIndex = 0;
                     unusedIndex < maximumUnloadsPerTick;
                     unusedIndex++)
                {
                    if (!TryUnloadReady(cradle)) break;
                }

                // A process is no longer needed once the cradle cannot take more deliveries, even
                // if units are still maturing inside.
                if (!cradle.IsBatchActive || cradle.RemainingToDeliver <= 0)
                {
                    UnregisterProcess(cradle);
                }
            }
        }

        public bool TryAddCradle(MutationCradle cradle, Func<bool> canRunProduction)
        {
            if (cradle == null || canRunProduction == null) return false;
            if (_workStateSources.ContainsKey(cradle)) return false;
            _workStateSources.Add(cradle, canRunProduction);
            return true;
        }

        public bool CanRemoveCradle(MutationCradle cradle)
        {
            return cradle != null && _workStateSources.ContainsKey(cradle);
        }

        public bool TryRemoveCradle(MutationCradle cradle)
        {
            if (!CanRemoveCradle(cradle)) return false;
            // The batch is cancelled first so its monsters go back to stock before the cradle is
            // forgotten.
            TryCancel(cradle);
            _workStateSources.Remove(cradle);
            return true;
        }

        public bool CanStart(MutationCradle cradle, MonsterData mutant, int quantity)
        {
            return string.IsNullOrEmpty(GetStartBlockReason(cradle, mutant, quantity));
        }

        /// <summary>
        /// Returns null when starting is allowed. The checks run in order, and the first failure
        /// gives the message. A batch that exists but is paused passes before the mutant and
        /// quantity are checked, so TryStart then only resumes it.
        /// </summary>
        public string GetStartBlockReason(MutationCradle cradle, MonsterData mutant, int quantity)
        {
            if (cradle == null || !_workStateSources.ContainsKey(cradle)) return "Колба не подключена";
            if (cradle.IsIrradiationEnabled) return "Уже облучает";
            if (cradle.IsBatchActive) return null;
            if (mutant == null) return "Сначала изучи вид в лаборатории";
            if (cradle.Data == null || !cradle.Data.TryGetRecipe(mutant, out MutationRecipe recipe) || !recipe.IsValid)
                return "Нет рецепта";
            if (_unlockSource != null && !_unlockSource.IsUnlocked(mutant))
                return "Вид не изучен";
            if (!cradle.CanBeginBatch(mutant, quantity)) return "Неверное количество";
            return null;
        }

        public bool TryStart(MutationCradle cradle, MonsterData mutant, int quantity)
        {
            if (!CanStart(cradle, mutant, quantity)) return false;

            // Resuming keeps the existing batch; the mutant and quantity passed in are ignored.
            if (cradle.IsBatchActive)
            {
                return EnsureProcess(cradle) && cradle.TryResume();
            }

            if (!cradle.TryBeginBatch(mutant, quantity)) return false;
            if (EnsureProcess(cradle)) return true;

            // Сервис не смог создать процесс — откатываем, чтобы не было зомби-состояния.
            cradle.TryCancel(_stock);
            return false;
        }

        public bool CanStop(MutationCradle cradle)
        {
            return cradle != null && _workStateSources.ContainsKey(cradle) && cradle.IsIrradiationEnabled;
        }

        public bool TryStop(MutationCradle cradle)
        {
            if (!CanStop(cradle)) return false;
            return cradle.TryStop();
        }

        public bool CanCancel(MutationCradle cradle)
        {
            return cradle != null
                && _workStateSources.ContainsKey(cradle)
                && cradle.IsBatchActive;
        }

        public bool TryCancel(MutationCradle cradle)
        {
            if (cradle == null
                || !_workStateSources.ContainsKey(cradle)
                || !cradle.IsBatchActive)
            {
                return false;
            }

            // The process is removed before cancelling, so logistics stops moving monsters into a
            // cradle that is being emptied.
            UnregisterProcess(cradle);
            return cradle.TryCancel(_stock);
        }

        public bool TryGetProcess(
            MutationCradle cradle,
            out MutationWarehouseProcess process)
        {
            process = null;
            if (cradle == null) return false;
            return _processes.TryGetValue(cradle, out process) && process != null;
        }

        /// <summary>
        /// Negative saved values are clamped to 0.
        /// </summary>
        public void RestoreNextQueueIndex(long nextQueueIndex)
        {
            _nextQueueIndex = Math.Max(0L, nextQueueIndex);
        }

        public void ClearAllProcesses()
        {
            List<MutationCradle> cradles =
                new List<MutationCradle>(_processes.Keys);

            for (int index = 0; index < cradles.Count; index++)
            {
                UnregisterProcess(cradles[index]);
            }
        }

        /// <summary>
        /// Replaces any existing process for the cradle with one rebuilt from saved data. A cradle
        /// with nothing left to deliver counts as restored with no process. Failure to register or
        /// restore the logistics state leaves the cradle with no process.
        /// </summary>
        public bool TryRestoreProcess(
            MutationCradle cradle,
            string processId,
            long queueIndex,
            double transferProgress,
            int assignedStockmanCount = 0,
            bool autoAssignmentSuppressed = false)
        {
            if (cradle == null || !_workStateSources.ContainsKey(cradle))
            {
                return false;
            }

            UnregisterProcess(cradle);

            if (!cradle.IsBatchActive || cradle.RemainingToDeliver <= 0)
            {
                return true;
            }

            if (cradle.Data == null
                || cradle.SelectedMutant == null
                || !cradle.Data.TryGetRecipe(cradle.SelectedMutant, out MutationRecipe recipe))
            {
                return false;
            }

            // Keeps the counter above every restored index; for example, restoring index 7 while
            // the counter is 3 moves it to 8.
            if (queueIndex >= _nextQueueIndex)
            {
                _nextQueueIndex = queueIndex + 1L;
            }

            var process = new MutationWarehouseProcess(
                string.IsNullOrWhiteSpace(processId)
                    ? CreateProcessId()
                    : processId,
                Math.Max(0L, queueIndex),
                _stock,
                cradle,
                recipe.BaseMonster,
                recipe.GetDuration());

            if (_logistics == null || !_logistics.TryRegisterProcess(process))
            {
                return false;
            }

            // The mapping is stored before restoring the logistics state and removed again if that
            // restore fails.
            _processes[cradle] = process;
            if (!_logistics.TryRestoreProcessState(
                process,
                transferProgress,
                assignedStockmanCount,
                autoAssignmentSuppressed))
            {
                _logistics.TryUnregisterProcess(process);
                _processes.Remove(cradle);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lists each recipe's mutant once, in recipe order, skipping null entries and mutants not
        /// yet unlocked.
        /// </summary>
        public List<MonsterData> GetMutants(MutationCradle cradle)
        {
            var result = new List<MonsterData>();
            if (cradle?.Data?.Recipes == null) return result;

            IReadOnlyList<MutationRecipe> recipes = cradle.Data.Recipes;
            for (int i = 0; i < recipes.Count; i++)
            {
                MutationRecipe recipe = recipes[i];
                if (recipe == null || recipe.Mutant == null || result.Contains(recipe.Mutant)) continue;
                if (IsMutantUnlocked(recipe.Mutant))
                    result.Add(recipe.Mutant);
            }
            return result;
        }

        public bool IsMutantUnlocked(MonsterData mutant)
        {
            if (mutant == null) return false;
            // With no unlock source every mutant counts as unlocked.
            if (_unlockSource == null) return true;
            return _unlockSource.IsUnlocked(mutant);
        }
        private bool TryUnloadReady(MutationCradle cradle)
        {
            if (cradle == null || _stock == null || !_stock.HasSpace) return false;
            if (!_workStateSources.ContainsKey(cradle)) return false;
            if (!cradle.HasReadyUnit || cradle.SelectedMutant == null) return false;

            // The mutant goes into stock before its unit leaves the cradle, so a refused add keeps
            // it in the cradle for a later try.
            MonsterData mutant = cradle.SelectedMutant;
            // If the harvest fails after the add, the mutant is taken back out of stock so it is
            // not counted twice.
            if (!_stock.TryAdd(mutant)) return false;
            if (!cradle.TryHarvestReady(out _))
            {
                _stock.TryConsume(mutant);
                return false;
            }

            MonsterUnloaded?.Invoke();
            return true;
        }

        /// <summary>
        /// Returns true when no process is needed or a live one already exists. Otherwise it
        /// creates and registers a new process with the next queue index. It returns false only
        /// when the recipe or the logistics registration fails.
        /// </summary>
        private bool EnsureProcess(MutationCradle cradle)
        {
            if (cradle == null) return false;
            if (!cradle.IsBatchActive || cradle.RemainingToDeliver <= 0)
            {
                UnregisterProcess(cradle);
                return true;
            }

            if (_processes.TryGetValue(cradle, out MutationWarehouseProcess existing)
                && existing != null
                && !existing.IsComplete)
            {
                return true;
            }

            UnregisterProcess(cradle);
            if (cradle.Data == null
                || cradle.SelectedMutant == null
                || !cradle.Data.TryGetRecipe(cradle.SelectedMutant, out MutationRecipe recipe))
            {
                return false;
            }

            string id = CreateProcessId();
            var process = new MutationWarehouseProcess(id, _nextQueueIndex++, _stock, cradle, recipe.BaseMonster, recipe.GetDuration());
            if (_logistics == null || !_logistics.TryRegisterProcess(process)) return false;
            _processes[cradle] = process;
            return true;
        }

        private void UnregisterProcess(MutationCradle cradle)
        {
            if (cradle == null || !_processes.TryGetValue(cradle, out MutationWarehouseProcess process)) return;
            _processes.Remove(cradle);
            // The process is marked cancelled as well as unregistered, so anything still holding
            // it sees it as complete.
            process.Cancel();
            _logistics?.TryUnregisterProcess(process);
        }

        /// <summary>
        /// Finds the cradle by reference and drops only the mapping; logistics has already finished
        /// the process.
        /// </summary>
        private void OnProcessCompleted(IWarehouseProcess process)
        {
            if (!(process is MutationWarehouseProcess mutationProcess)) return;
            MutationCradle cradle = null;
            foreach (var entry in _processes)
            {
                if (ReferenceEquals(entry.Value, mutationProcess))
                {
                    cradle = entry.Key;
                    break;
                }
            }
            if (cradle != null) _processes.Remove(cradle);
        }

        private static string CreateProcessId()
        {
            // Ids are "mutation:" followed by a GUID as 32 hex digits with no hyphens.
            return "mutation:" + Guid.NewGuid().ToString("N");
        }
    }
}
