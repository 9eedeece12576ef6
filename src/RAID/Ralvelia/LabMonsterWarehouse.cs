using System;
using System.Collections.Generic;
using Landenia;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Склад монстров лаборатории: сцена-обёртка над <see cref="Storage"/> из GameManager, так что
    /// выращенные в колбах монстры, заказы, селекция и мутации работают с одним запасом. Число
    /// мест — вместимость Storage.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LabMonsterWarehouse : MonoBehaviour
    {
        [SerializeField] private GameManager _gameManager;

        /// <summary>
        /// The storage is created in GameManager.Start, which may run after this object wakes, so
        /// it is resolved lazily and the subscription follows it.
        /// </summary>
        private Storage _storage;

        /// <summary>Вызывается при любом изменении запаса.</summary>
        public event Action StockChanged;

        public int FreeSlots
        {
            get
            {
                Storage storage = ResolveStorage();
                return storage != null ? Mathf.Max(0, storage.Capacity - storage.Count) : 0;
            }
        }

        public bool HasSpace
        {
            get
            {
                Storage storage = ResolveStorage();
                return storage != null && storage.HasSpace;
            }
        }

        private void Update()
        {
            ResolveStorage();
        }

        private void OnDestroy()
        {
            if (_storage != null)
            {
                _storage.Changed -= OnStorageChanged;
                _storage = null;
            }
        }

        public int GetFreeStock(MonsterData monster)
        {
            Storage storage = ResolveStorage();
            if (storage == null || monster == null)
            {
                return 0;
            }

            storage.Monsters.TryGetValue(monster, out int count);
            return count;
        }

        /// <summary>
        /// All or nothing: with 2 in stock, a request for 3 takes none.
        /// </summary>
        public bool TryConsume(MonsterData monster, int count)
        {
            Storage storage = ResolveStorage();
            if (storage == null || monster == null || count <= 0 || GetFreeStock(monster) < count)
            {
                return false;
            }

            for (int i = 0; i < count; i++)
            {
                storage.TryRemove(monster);
            }

            return true;
        }

        /// <summary>
        /// All or nothing: the whole count must fit in the free slots.
        /// </summary>
        public bool TryAddStock(MonsterData monster, int count)
        {
            Storage storage = ResolveStorage();
            if (storage == null || monster == null || count <= 0 || FreeSlots < count)
            {
                return false;
            }

            for (int i = 0; i < count; i++)
            {
                storage.TryAdd(monster);
            }

            return true;
        }

        /// <summary>
        /// Adds as many as fit; callers check FreeSlots first, and anything over capacity is
        /// dropped.
        /// </summary>
        public void AddStock(MonsterData monster, int count)
        {
            Storage storage = ResolveStorage();
            if (storage == null || monster == null)
            {
                return;
            }

            for (int i = 0; i < count; i++)
            {
                if (!storage.TryAdd(monster))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Monsters with a positive count, in storage order.
        /// </summary>
        public List<MonsterData> GetMonstersWithStock()
        {
            List<MonsterData> monsters = new List<MonsterData>();
            Storage storage = ResolveStorage();
            if (storage == null)
            {
                return monsters;
            }

            foreach (KeyValuePair<MonsterData, int> stack in storage.Monsters)
            {
                if (stack.Key != null && stack.Value > 0)
                {
                    monsters.Add(stack.Key);
                }
            }

            return monsters;
        }

        private Storage ResolveStorage()
        {
            if (_gameManager == null)
            {
                _gameManager = FindFirstObjectByType<GameManager>();
            }

            Storage storage = _gameManager != null ? _gameManager.Storage : null;
            if (storage == _storage)
            {
                return _storage;
            }

            // The subscription moves with the storage, so a rebuilt storage still reports changes.
            if (_storage != null)
            {
                _storage.Changed -= OnStorageChanged;
            }

            _storage = storage;
            if (_storage != null)
            {
                _storage.Changed += OnStorageChanged;
                StockChanged?.Invoke();
            }

            return _storage;
        }

        private void OnStorageChanged()
        {
            StockChanged?.Invoke();
        }
    }
}
