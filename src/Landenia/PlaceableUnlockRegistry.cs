using System.Collections.Generic;

namespace Landenia
{
    /// <summary>
    /// Постоянные разблокировки магазина: стартовые предметы и всё, что открылось по ходу игры.
    /// Разблокировку нельзя отменить.
    /// </summary>
    public class PlaceableUnlockRegistry
    {
        private readonly HashSet<PlaceableData> _unlockedItems = new();

        /// <summary>
        /// Starting items are unlocked from the outset; null entries and a null list are skipped.
        /// </summary>
        public PlaceableUnlockRegistry(IEnumerable<PlaceableData> startingItems)
        {
            if (startingItems == null)
                return;

            foreach (PlaceableData item in startingItems)
            {
                if (item != null)
                    _unlockedItems.Add(item);
            }
        }

        public bool IsUnlocked(PlaceableData item)
        {
            return item != null && _unlockedItems.Contains(item);
        }

        /// <summary>
        /// True only when the item was newly unlocked; a null or already unlocked item gives false.
        /// </summary>
        public bool Unlock(PlaceableData item)
        {
            if (item == null)
                return false;

            return _unlockedItems.Add(item);
        }
    }
}
