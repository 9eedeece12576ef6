/*
 * Represents one logistics task that moves base monsters from the free stock into one mutation
 * cradle, one monster per TryTransferOneMonster call. It can be assigned only while the cradle's
 * batch is active and irradiating. It counts as complete once it is cancelled or the cradle has
 * nothing left to deliver. The delivery duration for each unit is fixed when the process is built.
 */
using System;

namespace Landenia
{
    public sealed class MutationWarehouseProcess : IWarehouseProcess
    {
        private readonly IFreeMonsterStock _stock;
        private readonly MutationCradle _cradle;
        private readonly MonsterData _baseMonster;
        private readonly double _unitDuration;
        private bool _cancelled;

        public string Id { get; }
        public string DisplayName =>
            _baseMonster != null
                ? (_cradle != null
                    ? $"Мутация: {_baseMonster.DisplayName} (ещё {_cradle.RemainingToDeliver})"
                    : "Мутация: " + _baseMonster.DisplayName)
                : "Мутация";
        public WarehouseProcessPriority Priority => WarehouseProcessPriority.MutationCradle;
        public long QueueIndex { get; }
        public MutationCradle Cradle => _cradle;
        public MonsterData BaseMonster => _baseMonster;
        public bool CanBeAssigned => !_cancelled && !IsComplete && _cradle != null && _cradle.IsBatchActive && _cradle.IsIrradiationEnabled;
        public bool IsComplete => _cancelled || _cradle == null || !_cradle.IsBatchActive || _cradle.RemainingToDeliver <= 0;
        /// <summary>
        /// True when the stock alone could cover the rest of the batch; for example, 3 free base
        /// monsters against 5 remaining gives false.
        /// </summary>
        public bool HasFullRemainingStock => _stock != null && _baseMonster != null && _cradle != null && _stock.GetFreeCount(_baseMonster) >= _cradle.RemainingToDeliver;

        public MutationWarehouseProcess(string id, long queueIndex, IFreeMonsterStock stock, MutationCradle cradle, MonsterData baseMonster, double unitDuration)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Process id is required.", nameof(id));
            Id = id;
            QueueIndex = queueIndex;
            _stock = stock ?? throw new ArgumentNullException(nameof(stock));
            _cradle = cradle ?? throw new ArgumentNullException(nameof(cradle));
            _baseMonster = baseMonster ?? throw new ArgumentNullException(nameof(baseMonster));
            _unitDuration = unitDuration;
        }

        /// <summary>
        /// The base monster is taken from stock before the cradle accepts it. If the cradle
        /// refuses, the monster is added back, so a failed transfer leaves the stock as it was.
        /// </summary>
        public bool TryTransferOneMonster()
        {
            if (!CanBeAssigned) return false;
            if (!_stock.TryConsume(_baseMonster)) return false;

            if (_cradle.TryAcceptDelivery(_unitDuration)) return true;

            // Колба не приняла монстра — возвращаем его на склад.
            _stock.TryAdd(_baseMonster);
            return false;
        }

        public void Cancel() => _cancelled = true;
    }
}
