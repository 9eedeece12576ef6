/*
 * Decides whether a placeable can be bought in the shop. Buying needs three things: the item is
 * unlocked by progression, there is enough money, and the purchase limit is not reached. The
 * progression unlock needs an open room of the required type and enough prestige points. Once both
 * are met, the item is written into the unlock registry and stays unlocked even if the room closes
 * or prestige drops. IsProgressionUnlocked and RefreshUnlocks therefore change the registry as
 * they check.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Landenia
{
    public sealed class PlaceableShopAccess
    {
        private readonly PlaceableUnlockRegistry _registry;
        private readonly Prestige _prestige;
        private readonly Economy _economy;
        private readonly Func<IEnumerable<Room>> _rooms;
        private readonly PlaceablePurchaseRegistry _purchaseRegistry;

        public PlaceableShopAccess(
            PlaceableUnlockRegistry registry,
            Prestige prestige,
            Economy economy,
            Func<IEnumerable<Room>> rooms,
            PlaceablePurchaseRegistry purchaseRegistry)
        {
            _registry = registry;
            _prestige = prestige;
            _economy = economy;
            _rooms = rooms;
            _purchaseRegistry = purchaseRegistry;
        }

        public bool CanBuy(PlaceableData item)
        {
            return IsProgressionUnlocked(item) && HasMoney(item) && !HasReachedPurchaseLimit(item);
        }

        /// <summary>
        /// An already registered item passes at once. Otherwise, meeting both requirements
        /// registers it before returning true.
        /// </summary>
        public bool IsProgressionUnlocked(PlaceableData item)
        {
            if (item == null) return false;
            if (_registry.IsUnlocked(item)) return true;
            if (!IsRoomSatisfied(item) || !IsPrestigeSatisfied(item)) return false;

            _registry.Unlock(item);
            return true;
        }

        /// <summary>
        /// Builds one line per unmet condition, joined by newlines, or an empty string when nothing
        /// blocks the item. The room line uses the current rooms only. The prestige line is skipped
        /// once the item is registered as unlocked.
        /// </summary>
        public string GetLockTooltip(PlaceableData item)
        {
            if (item == null) return string.Empty;

            var text = new StringBuilder();

            if (!IsRoomSatisfied(item))
            {
                string roomName = item.RequiredRoomType != null
                    ? item.RequiredRoomType.DisplayName
                    : "комната";
                AppendLine(text, $"Не открыта комната: {roomName}");
            }

            if (!IsPrestigeSatisfied(item)
                && item.PrestigeUnlockPoints > 0)
            {
                AppendLine(text, $"Не хватает ОП (нужно {item.PrestigeUnlockPoints})");
            }

            if (!HasMoney(item))
            {
                AppendLine(text, "Не хватает денег");
            }

            if (HasReachedPurchaseLimit(item))
            {
                int purchased = _purchaseRegistry.GetPurchaseCount(item);
                AppendLine(text, $"Лимит покупок исчерпан ({purchased}/{item.PurchaseLimit})");
            }

            return text.ToString();
        }

        /// <summary>
        /// Calling this over the whole catalog registers every item whose room and prestige
        /// requirements are met right now.
        /// </summary>
        public void RefreshUnlocks(IEnumerable<PlaceableData> catalog)
        {
            if (catalog == null) return;

            foreach (PlaceableData item in catalog)
            {
                IsProgressionUnlocked(item);
            }
        }

        private bool HasMoney(PlaceableData item)
        {
            return item != null
                && _economy != null
                && _economy.Money >= item.Price;
        }

        private bool HasReachedPurchaseLimit(PlaceableData item)
        {
            return _purchaseRegistry != null && _purchaseRegistry.HasReachedLimit(item);
        }

        /// <summary>
        /// Items that need no prestige, or that are already registered, pass without comparing
        /// points.
        /// </summary>
        private bool IsPrestigeSatisfied(PlaceableData item)
        {
            if (item == null || item.PrestigeUnlockPoints <= 0)
            {
                return true;
            }

            if (_registry.IsUnlocked(item))
            {
                return true;
            }

            return _prestige != null
                && _prestige.Points >= item.PrestigeUnlockPoints;
        }

        private bool IsRoomSatisfied(PlaceableData item)
        {
            if (item == null || item.RequiredRoomType == null) return true;

            // With no room source, or one that returns null, a room requirement is never met.
            IEnumerable<Room> rooms = _rooms?.Invoke();
            if (rooms == null) return false;

            foreach (Room room in rooms)
            {
                // Only open rooms with room data can satisfy the requirement.
                if (room == null || !room.IsOpen || room.RoomData == null) continue;
                if (room.RoomData.RoomType == item.RequiredRoomType) return true;
            }

            return false;
        }

        private static void AppendLine(StringBuilder text, string line)
        {
            if (text.Length > 0) text.Append('\n');
            text.Append(line);
        }
    }
}
