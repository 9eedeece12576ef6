using RAID.Ralvelia;

namespace Landenia
{
    /// <summary>
    /// Сток из <see cref="LabMonsterWarehouse"/>: по одному монстру за вызов.
    /// </summary>
    public sealed class LabWarehouseFreeMonsterStock : IFreeMonsterStock
    {
        private readonly LabMonsterWarehouse _warehouse;

        public LabWarehouseFreeMonsterStock(LabMonsterWarehouse warehouse)
        {
            _warehouse = warehouse;
        }

        // Unity's == is used, so a destroyed warehouse reads as missing.
        public bool HasSpace => _warehouse != null && _warehouse.HasSpace;

        public int GetFreeCount(MonsterData monster)
        {
            if (_warehouse == null || monster == null)
            {
                return 0;
            }

            return _warehouse.GetFreeStock(monster);
        }

        public bool TryConsume(MonsterData monster)
        {
            return monster != null && _warehouse != null && _warehouse.TryConsume(monster, 1);
        }

        public bool TryAdd(MonsterData monster)
        {
            return monster != null && _warehouse != null && _warehouse.TryAddStock(monster, 1);
        }
    }
}
