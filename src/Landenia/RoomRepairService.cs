/*
 * Prices and performs room repairs. The price grows geometrically with the number of rooms of the
 * same type that are already open, counted through the room-supplier delegate on each call.
 * TryRepair rechecks CanRepair, opens the room, then charges money, grants prestige and raises
 * Repaired.
 */
using System;
using System.Collections.Generic;

namespace Landenia
{
    public class RoomRepairService
    {
        private readonly Economy _economy;
        private readonly Prestige _prestige;
        /// <summary>
        /// The delegate is enumerated on every price request. If it is null, the count is 0.
        /// </summary>
        private readonly Func<IEnumerable<Room>> _rooms;

        public event Action<Room> Repaired;

        public RoomRepairService(Economy economy, Prestige prestige, Func<IEnumerable<Room>> rooms)
        {
            _economy = economy;
            _prestige = prestige;
            _rooms = rooms;
        }

        /// <summary>
        /// Example: a base price of 100, a multiplier of 1.5 and two open rooms of the type give
        /// 100 * 1.5^2 = 225. A multiplier of 1 or less always returns the base price, and missing
        /// room data returns 0.
        /// </summary>
        public double GetRepairPrice(Room room)
        {
            if (room?.RoomData == null)
                return 0d;

            double basePrice = room.RoomData.RepairPrice;
            RoomTypeData roomType = room.RoomData.RoomType;
            if (roomType == null)
                return basePrice;

            float multiplier = roomType.RepeatRepairPriceMultiplier;
            if (multiplier <= 1f)
                return basePrice;

            int openCount = CountOpenRoomsOfType(roomType);
            return basePrice * Math.Pow(multiplier, openCount);
        }

        public bool CanRepair(Room room)
        {
            if (room == null)
                return false;

            // Only rooms in the AvailableForRepair state can be repaired.
            if (room.AccessState != RoomAccessState.AvailableForRepair)
                return false;

            if (room.RoomData == null)
                return false;

            if (_economy.Money < GetRepairPrice(room))
                return false;

            return true;
        }

        public bool TryRepair(Room room)
        {
            if (!CanRepair(room))
                return false;

            // The price is computed before TryOpen changes the room's state, so the charge matches
            // the amount CanRepair checked.
            double repairPrice = GetRepairPrice(room);
            if (!room.TryOpen())
                return false;

            // Money is taken only after the room opens, so a failed open costs nothing.
            _economy.Pay(repairPrice);

            int prestigeReward = room.RoomData.PrestigeOnOpen;
            // Prestige may be null, in which case the reward is skipped.
            if (prestigeReward > 0)
                _prestige?.Gain(prestigeReward);

            Repaired?.Invoke(room);
            return true;
        }

        private int CountOpenRoomsOfType(RoomTypeData roomType)
        {
            if (_rooms == null || roomType == null)
                return 0;

            int count = 0;
            foreach (Room room in _rooms())
            {
                if (room == null || !room.IsOpen || room.RoomData == null)
                    continue;

                // Room types match by reference to the same RoomTypeData instance.
                if (room.RoomData.RoomType == roomType)
                    count++;
            }

            return count;
        }
    }
}
