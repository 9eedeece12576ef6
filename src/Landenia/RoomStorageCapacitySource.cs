namespace Landenia
{
    /// <summary>
    /// Вместимость склада: базовое значение плюс StorageCapacityEffectData всех объектов,
    /// стоящих в открытых комнатах. Считается заново при каждом чтении, поэтому покупка, продажа,
    /// перенос и открытие комнаты сразу меняют вместимость.
    /// </summary>
    public class RoomStorageCapacitySource : IStorageCapacitySource
    {
        private readonly int _baseCapacity;
        private readonly RoomGrid[] _roomGrids;

        public RoomStorageCapacitySource(int baseCapacity, RoomGrid[] roomGrids)
        {
            _baseCapacity = System.Math.Max(baseCapacity, 0);
            _roomGrids = roomGrids;
        }

        /// <summary>
        /// Example: base 10 and two tanks of 5 in open rooms give 20; a tank in a closed room adds
        /// nothing.
        /// </summary>
        public int Capacity
        {
            get
            {
                int capacity = _baseCapacity;
                if (_roomGrids == null)
                    return capacity;

                foreach (RoomGrid roomGrid in _roomGrids)
                {
                    if (roomGrid.Room == null || !roomGrid.Room.IsOpen)
                        continue;

                    foreach (PlacedItem placedItem in roomGrid.PlacedItems)
                    {
                        if (placedItem.Data.TryGetEffect(out StorageCapacityEffectData storageEffect))
                            capacity += storageEffect.Capacity;
                    }
                }

                return capacity;
            }
        }
    }
}
