using System.Collections.Generic;

namespace Landenia
{
    /// <summary>
    /// Сколько раз каждый предмет куплен за прохождение; по этим числам магазин проверяет
    /// PlaceableData.PurchaseLimit. Предметы сравниваются по ссылке на ассет.
    /// </summary>
    public class PlaceablePurchaseRegistry
    {
        private readonly Dictionary<PlaceableData, int> _purchaseCounts = new();

        /// <summary>
        /// Refuses a null item and an item whose limit is already reached, so a count never goes
        /// past the limit. Example: limit 2 and two purchases recorded, a third gives false.
        /// </summary>
        public bool TryRecordPurchase(PlaceableData item)
        {
            if (item == null)
                return false;

            if (HasReachedLimit(item))
                return false;

            _purchaseCounts[item] = GetPurchaseCount(item) + 1;
            return true;
        }

        public int GetPurchaseCount(PlaceableData item)
        {
            if (item == null)
                return 0;

            return _purchaseCounts.TryGetValue(item, out int count) ? count : 0;
        }

        /// <summary>
        /// A limit of zero means unlimited, so such items never reach it.
        /// </summary>
        public bool HasReachedLimit(PlaceableData item)
        {
            if (item == null || item.PurchaseLimit <= 0)
                return false;

            return GetPurchaseCount(item) >= item.PurchaseLimit;
        }

        /// <summary>
        /// Replaces every count with the given ones. Null keys and non-positive counts are skipped,
        /// and a null dictionary clears the registry.
        /// </summary>
        public void Restore(IReadOnlyDictionary<PlaceableData, int> counts)
        {
            _purchaseCounts.Clear();

            if (counts == null)
                return;

            foreach (KeyValuePair<PlaceableData, int> pair in counts)
            {
                if (pair.Key != null && pair.Value > 0)
                    _purchaseCounts[pair.Key] = pair.Value;
            }
        }
    }
}
