/*
 * Runs one mutation batch as a small state machine. TryBeginBatch (or TryRestoreState) fixes the
 * mutant and how many base monsters the batch wants. Each TryAcceptDelivery turns one delivered
 * base monster into a unit with a duration, and Tick advances unit progress only while irradiation
 * is enabled. TryHarvestReady takes out one finished unit at a time. The batch clears itself once
 * every requested monster has been accepted and every unit has been harvested. IsBatchActive,
 * IsIrradiationEnabled, the accepted count and the unit list are the shared state that all of
 * these methods check and update.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Landenia
{
    public sealed class MutationCradle
    {
        public Landenia.MutationCradleData Data { get; }
        public MonsterData SelectedMutant { get; private set; }
        public int RequestedCount { get; private set; }
        /// <summary>
        /// Counts deliveries accepted in the current batch, not units still inside: harvesting
        /// removes a unit but does not lower this count.
        /// </summary>
        public int AcceptedCount => _acceptedCount;
        public bool IsIrradiationEnabled { get; private set; }
        public bool IsBatchActive { get; private set; }
        public IReadOnlyList<MutationUnit> Units => _units;

        private readonly List<MutationUnit> _units = new List<MutationUnit>();
        private int _acceptedCount;

        public int DeliveredCount => _acceptedCount;
        /// <summary>
        /// How many more base monsters the batch can take; for example, requested 5 with 3 accepted
        /// gives 2. It is always 0 when no batch is active, which is what lets callers treat an
        /// inactive cradle as having nothing to deliver.
        /// </summary>
        public int RemainingToDeliver => IsBatchActive ? Math.Max(0, RequestedCount - _acceptedCount) : 0;
        public bool IsIdle => !IsBatchActive;
        /// <summary>
        /// True for a batch that exists but is paused, so TryResume can restart it.
        /// </summary>
        public bool IsStopped => IsBatchActive && !IsIrradiationEnabled;

        public bool HasReadyUnit
        {
            get
            {
                for (int i = 0; i < _units.Count; i++)
                {
                    if (_units[i].IsReady) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Each unit adds its progress divided by its duration, and a unit with zero duration
        /// counts as done (1). For example, durations 10 and 10 with progress 5 and 10 give (0.5 +
        /// 1) / 2 = 0.75. An empty cradle reports 0.
        /// </summary>
        public double AverageProgress01
        {
            get
            {
                if (_units.Count == 0) return 0;
                double sum = 0;
                for (int i = 0; i < _units.Count; i++)
                {
                    MutationUnit unit = _units[i];
                    sum += unit.Duration > 0 ? unit.Progress / unit.Duration : 1;
                }
                return sum / _units.Count;
            }
        }

        public MutationCradle(Landenia.MutationCradleData data) => Data = data;

        /// <summary>
        /// Checks only the cradle's own rules: no batch running, a quantity from 1 to
        /// Data.MaxQuantity, and a valid recipe for the mutant. Unlocks and stock are not looked at
        /// here.
        /// </summary>
        public bool CanBeginBatch(MonsterData mutant, int quantity)
        {
            if (IsBatchActive) return false;
            if (mutant == null || Data == null) return false;
            if (quantity < 1 || quantity > Data.MaxQuantity) return false;
            return Data.TryGetRecipe(mutant, out MutationRecipe recipe) && recipe.IsValid;
        }

        public bool TryBeginBatch(MonsterData mutant, int quantity)
        {
            if (!CanBeginBatch(mutant, quantity)) return false;

            SelectedMutant = mutant;
            RequestedCount = quantity;
            // A new batch starts with zero accepted deliveries and no units, and irradiation on,
            // so deliveries can begin at once.
            _acceptedCount = 0;
            IsIrradiationEnabled = true;
            IsBatchActive = true;
            _units.Clear();
            return true;
        }

        public bool TryResume()
        {
            if (!IsBatchActive || IsIrradiationEnabled) return false;
            IsIrradiationEnabled = true;
            return true;
        }

        /// <summary>
        /// Only the irradiation flag is cleared, so the batch, its units and their progress stay as
        /// they are until TryResume.
        /// </summary>
        public bool TryStop()
        {
            if (!IsIrradiationEnabled) return false;
            IsIrradiationEnabled = false;
            return true;
        }

        public bool TryAcceptDelivery(double duration)
        {
            // Refuses once the requested count has been reached, and refuses NaN, infinite or
            // non-positive durations, so every unit has a finite positive duration.
            if (!IsBatchActive || RemainingToDeliver <= 0) return false;
            if (double.IsNaN(duration) || double.IsInfinity(duration) || duration <= 0) return false;

            _units.Add(new MutationUnit(duration, 0d));
            _acceptedCount++;
            return true;
        }

        public void Tick(double dt)
        {
            // A paused cradle freezes progress; dt of zero or less changes nothing.
            if (!IsIrradiationEnabled || dt <= 0) return;

            for (int i = 0; i < _units.Count; i++)
            {
                MutationUnit unit = _units[i];
                if (!unit.IsReady)
                {
                    // Progress is capped at the unit's duration, so one large dt cannot push a
                    // unit past done.
                    unit.Progress = Math.Min(unit.Progress + dt, unit.Duration);
                }
            }
        }

        /// <summary>
        /// Removes only the first ready unit it finds and reports SelectedMutant as the product. It
        /// then clears the batch if this was the last unit and nothing is left to deliver.
        /// </summary>
        public bool TryHarvestReady(out MonsterData mutant)
        {
            mutant = null;
            if (!IsBatchActive || SelectedMutant == null) return false;

            for (int i = 0; i < _units.Count; i++)
            {
                if (!_units[i].IsReady) continue;

                mutant = SelectedMutant;
                _units.RemoveAt(i);
                CompleteBatchIfFinished();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Ready units go back to stock as the mutant and unfinished units go back as the base
        /// monster. Monsters never delivered stay in stock and need no return. If the recipe cannot
        /// be found, the batch is cleared without returning anything.
        /// </summary>
        public bool TryCancel(IFreeMonsterStock stock)
        {
            if (!IsBatchActive) return false;

            if (Data == null || SelectedMutant == null || !Data.TryGetRecipe(SelectedMutant, out MutationRecipe recipe) || recipe.BaseMonster == null)
            {
                ClearBatch();
                return true;
            }

            int readyCount = 0;
            int remainingCount = 0;
            for (int i = 0; i < _units.Count; i++)
            {
                if (_units[i].IsReady) readyCount++;
                else remainingCount++;
            }

            ReturnOrDestroy(stock, recipe.Mutant, readyCount);
            ReturnOrDestroy(stock, recipe.BaseMonster, remainingCount);
            ClearBatch();
            return true;
        }

        /// <summary>
        /// Rebuilds a batch from saved values. An inactive state must carry no irradiation and no
        /// units. An active state must pass the same recipe and quantity checks as a new batch.
        /// </summary>
        public bool TryRestoreState(
            MonsterData selectedMutant,
            int requestedCount,
            int acceptedCount,
            bool isIrradiationEnabled,
            bool isBatchActive,
            IReadOnlyList<double> unitProgresses)
        {
            if (requestedCount < 0)
            {
                return false;
            }

            if (!isBatchActive)
            {
                if (isIrradiationEnabled || (unitProgresses != null && unitProgresses.Count > 0))
                {
                    return false;
                }

                SelectedMutant = selectedMutant;
                RequestedCount = requestedCount;
                _acceptedCount = 0;
                IsIrradiationEnabled = false;
                IsBatchActive = false;
                _units.Clear();
                return true;
            }

            if (selectedMutant == null || Data == null || !Data.TryGetRecipe(selectedMutant, out MutationRecipe recipe) || !recipe.IsValid)
            {
                return false;
            }

            if (requestedCount < 1 || requestedCount > Data.MaxQuantity)
            {
                return false;
            }

            // Every restored unit gets the recipe's current duration, and each saved progress must
            // lie between 0 and that duration.
            double duration = recipe.GetDuration();
            _units.Clear();

            if (unitProgresses != null)
            {
                if (unitProgresses.Count > requestedCount)
                {
                    return false;
                }

                for (int i = 0; i < unitProgresses.Count; i++)
                {
                    double progress = unitProgresses[i];
                    if (double.IsNaN(progress) || double.IsInfinity(progress) || progress < 0 || progress > duration)
                    {
                        _units.Clear();
                        return false;
                    }

                    _units.Add(new MutationUnit(duration, progress));
                }
            }

            // A saved accepted count of zero or less is replaced by the number of restored units.
            // For example, 0 with two saved progresses becomes 2. The result must be at least the
            // unit count and no more than the requested count.
            int normalizedAcceptedCount = acceptedCount;
            if (normalizedAcceptedCount <= 0)
            {
                normalizedAcceptedCount = _units.Count;
            }

            if (normalizedAcceptedCount < _units.Count || normalizedAcceptedCount > requestedCount)
            {
                _units.Clear();
                return false;
            }

            SelectedMutant = selectedMutant;
            RequestedCount = requestedCount;
            _acceptedCount = normalizedAcceptedCount;
            IsIrradiationEnabled = isIrradiationEnabled;
            IsBatchActive = true;
            // A restored batch that is fully delivered and has no units left is cleared at once
            // instead of staying active and empty.
            CompleteBatchIfFinished();
            return true;
        }

        private static void ReturnOrDestroy(IFreeMonsterStock stock, MonsterData monster, int count)
        {
            // Each add is tried once; whatever the stock refuses is not retried.
            if (stock == null || monster == null || count <= 0) return;
            for (int i = 0; i < count; i++)
            {
                stock.TryAdd(monster);
            }
        }

        /// <summary>
        /// Finishing needs both conditions: nothing left to deliver and no units waiting to be
        /// harvested.
        /// </summary>
        private void CompleteBatchIfFinished()
        {
            if (!IsBatchActive) return;
            if (RemainingToDeliver > 0 || _units.Count > 0) return;
            ClearBatch();
        }

        /// <summary>
        /// SelectedMutant and RequestedCount are left as they were; only the batch flags, the count
        /// and the units are reset.
        /// </summary>
        private void ClearBatch()
        {
            _units.Clear();
            _acceptedCount = 0;
            IsIrradiationEnabled = false;
            IsBatchActive = false;
        }
    }
}
