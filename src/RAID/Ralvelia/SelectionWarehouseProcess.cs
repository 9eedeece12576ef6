/*
 * Tracks one selection job that draws monsters of a source kind and an antipode kind out of a
 * LabMonsterWarehouse, at most one per TryTransferOneMonster call, until both required counts are
 * delivered. Each delivery, and each restore through TryRestoreDelivered, reports the new pair of
 * counts through the optional progress callback. Cancel only stops further transfers; delivered
 * counts are kept.
 */
using System;
using Landenia;
using UnityEngine;

namespace RAID.Ralvelia
{
    public sealed class SelectionWarehouseProcess : IWarehouseProcess
    {
        private readonly LabMonsterWarehouse _warehouse;
        private readonly Action<int, int> _progressChanged;
        private bool _cancelled;

        public string Id { get; }
        public string DisplayName
        {
            get
            {
                string sourceName = Source != null ? Source.DisplayName : "донор";
                string antipodeName = Antipode != null ? Antipode.DisplayName : "антипод";
                // Shows the combined progress: 2 of 3 source and 1 of 2 antipode read as (3/5).
                return $"Селекция: {sourceName} + {antipodeName} ({DeliveredSource + DeliveredAntipode}/{RequiredSource + RequiredAntipode})";
            }
        }
        public WarehouseProcessPriority Priority => WarehouseProcessPriority.Selection;
        public long QueueIndex { get; }
        /// <summary>
        /// Cancelled or completed processes refuse further transfers.
        /// </summary>
        public bool CanBeAssigned => !_cancelled && !IsComplete;
        public bool IsComplete => DeliveredSource >= RequiredSource && DeliveredAntipode >= RequiredAntipode;

        public MonsterData Source { get; }
        public MonsterData Antipode { get; }
        public int RequiredSource { get; }
        public int RequiredAntipode { get; }
        public int DeliveredSource { get; private set; }
        public int DeliveredAntipode { get; private set; }

        /// <summary>True, если свободного запаса на складе хватает на весь остаток.</summary>
        public bool HasFullRemainingStock
        {
            get
            {
                int needSource = RequiredSource - DeliveredSource;
                int needAntipode = RequiredAntipode - DeliveredAntipode;
                // When source and antipode are the same MonsterData they draw on one stock, so the
                // combined need is checked: needing 2 + 2 against 3 free gives false even though
                // each need alone fits.
                if (Source == Antipode)
                {
                    int total = needSource + needAntipode;
                    return _warehouse.GetFreeStock(Source) >= total;
                }

                return _warehouse.GetFreeStock(Source) >= needSource
                    && _warehouse.GetFreeStock(Antipode) >= needAntipode;
            }
        }

        public SelectionWarehouseProcess(
            string id,
            long queueIndex,
            LabMonsterWarehouse warehouse,
            MonsterData source,
            int requiredSource,
            MonsterData antipode,
            int requiredAntipode,
            Action<int, int> progressChanged)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("Process id is required.", nameof(id));

            Id = id;
            QueueIndex = queueIndex;
            _warehouse = warehouse ?? throw new ArgumentNullException(nameof(warehouse));
            Source = source ?? throw new ArgumentNullException(nameof(source));
            Antipode = antipode ?? throw new ArgumentNullException(nameof(antipode));
            // Counts below 1 are raised to 1, so a process always needs at least one of each kind.
            RequiredSource = Math.Max(1, requiredSource);
            RequiredAntipode = Math.Max(1, requiredAntipode);
            _progressChanged = progressChanged;
        }

        public bool TryTransferOneMonster()
        {
            if (!CanBeAssigned)
                return false;

            // The source is filled first; the antipode is tried only once the source is complete
            // or the warehouse could not supply a source monster.
            if (DeliveredSource < RequiredSource && _warehouse.TryConsume(Source, 1))
            {
                DeliveredSource++;
                _progressChanged?.Invoke(DeliveredSource, DeliveredAntipode);
                return true;
            }

            if (DeliveredAntipode < RequiredAntipode && _warehouse.TryConsume(Antipode, 1))
            {
                DeliveredAntipode++;
                _progressChanged?.Invoke(DeliveredSource, DeliveredAntipode);
                return true;
            }

            // Nothing could be consumed, so the counts stay unchanged.
            return false;
        }

        /// <summary>
        /// Accepts counts from 0 up to each requirement and applies both, or rejects the pair
        /// without any change; the cancel flag is not checked here.
        /// </summary>
        public bool TryRestoreDelivered(int sourceDelivered, int antipodeDelivered)
        {
            if (sourceDelivered < 0 || sourceDelivered > RequiredSource
                || antipodeDelivered < 0 || antipodeDelivered > RequiredAntipode)
            {
                return false;
            }

            DeliveredSource = sourceDelivered;
            DeliveredAntipode = antipodeDelivered;
            _progressChanged?.Invoke(DeliveredSource, DeliveredAntipode);
            return true;
        }

        /// <summary>
        /// Only sets the flag; from then on CanBeAssigned is false and TryTransferOneMonster
        /// returns false.
        /// </summary>
        public void Cancel()
        {
            _cancelled = true;
        }
    }
}
