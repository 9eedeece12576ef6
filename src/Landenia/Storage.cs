/*
 * Tracks how many copies of each MonsterData are held, as a count per entry, against a capacity
 * read on each access from the injected IStorageCapacitySource. Adds and removes move one count at
 * a time and raise Changed only when they succeed. Restore replaces the whole contents at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Landenia
{
    public class Storage
    {
        public event Action Changed;

        public int Capacity => _storageCapacitySource.Capacity;
        /// <summary>
        /// Recomputed on each read by summing every per-entry count.
        /// </summary>
        public int Count => _monsters.Values.Sum();
        /// <summary>
        /// Capacity is read from the source on each call, so a capacity change takes effect at
        /// once.
        /// </summary>
        public bool HasSpace => Count < Capacity;

        public IReadOnlyDictionary<MonsterData, int> Monsters => _monsters;

        /// <summary>
        /// A count that drops to zero has its key removed, so TryAdd and TryRemove leave only
        /// positive counts here.
        /// </summary>
        private readonly Dictionary<MonsterData, int> _monsters = new();

        private IStorageCapacitySource _storageCapacitySource;

        public Storage(IStorageCapacitySource storageCapacitySource)
        {
            _storageCapacitySource = storageCapacitySource;
        }

        public bool TryAdd(MonsterData monster)
        {
            if (monster == null || !HasSpace)
            {
                return false;
            }

            if (!_monsters.ContainsKey(monster))
            {
                _monsters.Add(monster, 1);
            }
            else
            {
                _monsters[monster]++;
            }

            Changed?.Invoke();
            return true;
        }

        public bool TryRemove(MonsterData monster)
        {
            if (monster == null || !_monsters.ContainsKey(monster))
            {
                return false;
            }

            _monsters[monster]--;
            // Removing the key at zero keeps Monsters free of empty entries, which lets Contains
            // rely on the key alone for those two paths.
            if (_monsters[monster] == 0)
            {
                _monsters.Remove(monster);
            }

            Changed?.Invoke();
            return true;
        }

        public bool Contains(MonsterData monster)
        {
            return _monsters.ContainsKey(monster) && _monsters[monster] > 0;
        }

        public void Restore(IReadOnlyDictionary<MonsterData, int> monsters)
        {
            _monsters.Clear();
            if (monsters != null)
            {
                foreach (KeyValuePair<MonsterData, int> storedMonster in monsters)
                {
                    // Null keys and counts of zero or less are dropped. Capacity is not checked
                    // here, so a restored total can exceed Capacity.
                    if (storedMonster.Key != null && storedMonster.Value > 0)
                    {
                        _monsters.Add(storedMonster.Key, storedMonster.Value);
                    }
                }
            }

            Changed?.Invoke();
        }

        /// <summary>
        /// Example: Capacity 10 and Count 7 with amount 4 gives 6 &lt; 7, so false; amount 3 gives
        /// 7, which is not below 7, so true.
        /// </summary>
        public bool CanDecreaseCapacityBy(int amount)
        {
            if (amount < 0)
            {
                return false;
            }

            if (Capacity < amount)
            {
                return false;
            }

            if (Capacity - amount < Count)
            {
                return false;
            }

            return true;
        }
    }
}
