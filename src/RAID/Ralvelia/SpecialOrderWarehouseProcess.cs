/*
 * Adapts a special order to the warehouse-process interface, with finished monsters drawn from the
 * lab warehouse. CanBeAssigned decides whether the order may take work at all: it must not be
 * expired, complete or awaiting a monster pick, and every open position needs a resolved monster
 * that can be produced. HasFullRemainingStock adds up the outstanding quantity per monster and
 * checks it against free stock. TryTransferOneMonster moves one unit from the warehouse into the
 * first open position that stock can serve and counts it as reserved.
 */
using System;
using System.Collections.Generic;
using Landenia;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Мост между склада лаборатории и унифицированного распределителя особых заказов.
    /// Склад остаётся источником готовых монстров.
    /// </summary>
    public sealed class SpecialOrderWarehouseProcess : IWarehouseProcess
    {
        private readonly LabMonsterWarehouse _warehouse;
        private readonly Func<MonsterData, bool> _canProduceMonster;
        /// <summary>
        /// Scratch map reused by HasFullRemainingStock, which clears it at the start of every read.
        /// </summary>
        private readonly Dictionary<MonsterData, int> _remainingByMonster = new Dictionary<MonsterData, int>();

        public SpecialOrderRuntime Order { get; }
        public string Id => "special:" + Order.Id;
        public string DisplayName => Order.Customer != null ? "Особый заказ: " + Order.Customer.DisplayName : "Особый заказ";
        public WarehouseProcessPriority Priority => WarehouseProcessPriority.SpecialOrder;
        public long QueueIndex => Order.QueueIndex;

        public bool IsComplete => Order.IsFullyComplete;
        public bool CanBeAssigned
        {
            get
            {
                if (Order.IsExpired || Order.NeedsMonsterPick || IsComplete) return false;

                bool any = false;
                for (int i = 0; i < Order.Positions.Count; i++)
                {
                    SpecialOrderPosition position = Order.Positions[i];
                    if (position == null || position.IsComplete) continue;
                    // One blocked open position makes the whole order unassignable, not just that
                    // position.
                    if (position.IsUnresolved || position.Monster == null || !_canProduceMonster(position.Monster)) return false;
                    any = true;
                }

                // False when every position is null or complete.
                return any;
            }
        }

        /// <summary>
        /// Полное заполнение оставшейся части заказа доступно только если всего нужного монстра хватает
        /// на свободном складе.
        /// </summary>
        public bool HasFullRemainingStock
        {
            get
            {
                _remainingByMonster.Clear();
                for (int i = 0; i < Order.Positions.Count; i++)
                {
                    SpecialOrderPosition position = Order.Positions[i];
                    if (position == null || position.IsUnresolved || position.Monster == null) continue;
                    // Counts what is still unreserved; for example, Required 5 and Reserved 3
                    // leave 2.
                    int remaining = position.Required - position.Reserved;
                    if (remaining <= 0) continue;

                    _remainingByMonster.TryGetValue(position.Monster, out int current);
                    // Positions sharing a monster are summed: needs of 2 and 3 become 5, so a free
                    // stock of 4 fails even though each need alone would fit.
                    _remainingByMonster[position.Monster] = current + remaining;
                }

                // With nothing outstanding there is no full stock to report.
                if (_remainingByMonster.Count == 0) return false;
                foreach (KeyValuePair<MonsterData, int> needed in _remainingByMonster)
                {
                    if (_warehouse.GetFreeStock(needed.Key) < needed.Value) return false;
                }

                return true;
            }
        }

        public SpecialOrderWarehouseProcess(SpecialOrderRuntime order, LabMonsterWarehouse warehouse, Func<MonsterData, bool> canProduceMonster)
        {
            Order = order ?? throw new ArgumentNullException(nameof(order));
            _warehouse = warehouse ?? throw new ArgumentNullException(nameof(warehouse));
            _canProduceMonster = canProduceMonster ?? throw new ArgumentNullException(nameof(canProduceMonster));
        }

        /// <summary>
        /// Переносит один нужный монстр со склада в заказ.
        /// </summary>
        public bool TryTransferOneMonster()
        {
            // Uses the same gate as assignment, so nothing is consumed for an expired or blocked
            // order.
            if (!CanBeAssigned) return false;

            for (int i = 0; i < Order.Positions.Count; i++)
            {
                SpecialOrderPosition position = Order.Positions[i];
                if (position == null || position.IsUnresolved || position.IsComplete || position.Monster == null) continue;
                // A monster with no free stock is skipped, and the next position is tried.
                if (!_warehouse.TryConsume(position.Monster, 1)) continue;

                position.AddReserved(1);
                // Moves at most one unit per call, so callers repeat it to fill an order.
                return true;
            }

            return false;
        }
    }
}
