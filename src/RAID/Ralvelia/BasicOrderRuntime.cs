/*
 * Tracks one basic sales order and lets the warehouse fill it one monster at a time. The order
 * holds a monster type, a required count, a reserved count, a reward and accumulated waiting time.
 * BasicOrderWarehouseProcess consumes one monster from LabMonsterWarehouse and adds it to the
 * order's Reserved count, until Reserved reaches Required. Callbacks passed in by the owner decide
 * whether the process can be assigned and whether its priority is OldBasicOrder or BasicOrder.
 * BasicOrderPhaseRange is a serializable min/max amount pair that always reads as at least 1, with
 * the maximum never below the minimum.
 */
using System;
using Landenia;
using UnityEngine;

namespace RAID.Ralvelia
{
    public sealed class BasicOrderRuntime
    {
        public string Id { get; }
        public string ClientLabel { get; }
        public MonsterData Monster { get; }
        public string MonsterLabel { get; }
        public int Required { get; }
        public int Reserved { get; private set; }
        public double RewardMoney { get; }
        public int QueueIndex { get; }
        public double WaitingGameSeconds { get; private set; }
        /// <summary>
        /// An order whose Monster is null never counts as complete, whatever its counts.
        /// </summary>
        public bool IsComplete => Monster != null && Reserved >= Required;
        public string ProgressText => $"{Reserved} / {Required}";
        /// <summary>
        /// Picks the shipped text once complete, the in-progress text once at least one monster is
        /// reserved, and otherwise the waiting-for-stock text.
        /// </summary>
        public string StatusText => IsComplete ? "ОТГРУЖЕН" : Reserved > 0 ? "В РАБОТЕ" : "ЖДЁТ СКЛАД";
        public string RequirementsHeader => $"ТРЕБУЕТСЯ: {Required} × {MonsterLabel}";

        public BasicOrderRuntime(
            string id,
            string clientLabel,
            MonsterData monster,
            string monsterLabel,
            int required,
            int reserved,
            double rewardMoney,
            int queueIndex)
        {
            Id = id;
            ClientLabel = string.IsNullOrWhiteSpace(clientLabel) ? "Клиент отдела продаж" : clientLabel;
            Monster = monster;
            // The label falls back first to the monster's DisplayName and then to a generic word
            // when there is no monster either.
            MonsterLabel = string.IsNullOrWhiteSpace(monsterLabel) ? monster != null ? monster.DisplayName : "Монстр" : monsterLabel;
            // Required is at least 1 and Reserved is clamped into 0..Required; for example
            // required 0 with reserved 5 becomes Required 1, Reserved 1.
            Required = Math.Max(1, required);
            Reserved = Math.Clamp(reserved, 0, Required);
            RewardMoney = rewardMoney;
            QueueIndex = Math.Max(0, queueIndex);
        }

        public void AddReserved(int delta)
        {
            // Reserved can only grow through this method, and it stops at Required: with Reserved
            // 8, Required 10 and delta 5, the result is 10.
            if (delta <= 0)
                return;

            Reserved = Math.Clamp(Reserved + delta, 0, Required);
        }

        public void AdvanceWaitingTime(double gameSeconds)
        {
            // Time stops accumulating once the order completes, so the value freezes at the moment
            // it was filled.
            if (gameSeconds <= 0d || IsComplete)
                return;

            WaitingGameSeconds += gameSeconds;
        }

        /// <summary>
        /// Overwrites rather than adds, and also applies to complete orders. NaN, infinite or
        /// negative input is rejected with false and leaves the current value untouched.
        /// </summary>
        public bool TryRestoreWaitingTime(double gameSeconds)
        {
            if (double.IsNaN(gameSeconds) || double.IsInfinity(gameSeconds) || gameSeconds < 0d)
                return false;

            WaitingGameSeconds = gameSeconds;
            return true;
        }
    }

    [Serializable]
    public sealed class BasicOrderPhaseRange
    {
        [SerializeField, Min(1)] private int _minimumAmount = 1;
        [SerializeField, Min(1)] private int _maximumAmount = 10;

        public int MinimumAmount => Mathf.Max(1, _minimumAmount);
        /// <summary>
        /// A misordered pair collapses: minimum 5 with maximum 3 reads as 5..5.
        /// </summary>
        public int MaximumAmount => Mathf.Max(MinimumAmount, _maximumAmount);
    }

    public sealed class BasicOrderWarehouseProcess : IWarehouseProcess
    {
        private readonly LabMonsterWarehouse _warehouse;
        private readonly Func<MonsterData, bool> _canProduceMonster;
        private readonly Func<bool> _isOld;

        public BasicOrderRuntime Order { get; }
        public string Id => "basic:" + Order.Id;
        public string DisplayName => Order.Monster != null
            ? $"{Order.ClientLabel}: {Order.MonsterLabel} ({Order.ProgressText})"
            : Order.ClientLabel;
        /// <summary>
        /// The callback is called on every read, so the priority can change while the process sits
        /// in the queue.
        /// </summary>
        public WarehouseProcessPriority Priority => _isOld()
            ? WarehouseProcessPriority.OldBasicOrder
            : WarehouseProcessPriority.BasicOrder;
        public long QueueIndex => Order.QueueIndex;
        /// <summary>
        /// Assignable only while incomplete, with a monster set, and when the supplied callback
        /// says that monster can be produced.
        /// </summary>
        public bool CanBeAssigned => !IsComplete && Order.Monster != null && _canProduceMonster(Order.Monster);
        public bool IsComplete => Order.IsComplete;
        /// <summary>
        /// Compares free stock with what is still missing: Required 10 and Reserved 4 needs at
        /// least 6 free.
        /// </summary>
        public bool HasFullRemainingStock => Order.Monster != null
            && _warehouse.GetFreeStock(Order.Monster) >= Order.Required - Order.Reserved;

        public BasicOrderWarehouseProcess(
            BasicOrderRuntime order,
            LabMonsterWarehouse warehouse,
            Func<MonsterData, bool> canProduceMonster,
            Func<bool> isOld)
        {
            Order = order ?? throw new ArgumentNullException(nameof(order));
            _warehouse = warehouse ?? throw new ArgumentNullException(nameof(warehouse));
            _canProduceMonster = canProduceMonster ?? throw new ArgumentNullException(nameof(canProduceMonster));
            _isOld = isOld ?? throw new ArgumentNullException(nameof(isOld));
        }

        /// <summary>
        /// Reserves only after TryConsume succeeds, so a failed consume leaves both the warehouse
        /// and the order unchanged.
        /// </summary>
        public bool TryTransferOneMonster()
        {
            if (!CanBeAssigned || IsComplete)
                return false;

            if (!_warehouse.TryConsume(Order.Monster, 1))
                return false;

            Order.AddReserved(1);
            return true;
        }
    }
}
