using System.Collections.Generic;
using Landenia;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Какие виды монстров изучены и доступны для производства. Стартовые виды открыты всегда;
    /// остальные открываются селекцией и мутациями. GameManager находит реестр в сцене как
    /// <see cref="IMonsterUnlockSource"/>.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LabMonsterUnlockRegistry : MonoBehaviour, IMonsterUnlockRegistry
    {
        [SerializeField, Tooltip("Виды, открытые с начала игры.")]
        private MonsterData[] _initiallyUnlocked;

        /// <summary>
        /// The list keeps unlock order for GetUnlocked; the set answers IsUnlocked. Both are keyed
        /// by asset reference.
        /// </summary>
        private readonly List<MonsterData> _unlockedOrder = new List<MonsterData>();
        private readonly HashSet<MonsterData> _unlocked = new HashSet<MonsterData>();
        private bool _seeded;

        private void Awake()
        {
            EnsureSeeded();
        }

        public bool IsUnlocked(MonsterData monster)
        {
            EnsureSeeded();
            return monster != null && _unlocked.Contains(monster);
        }

        public IEnumerable<MonsterData> GetUnlocked()
        {
            EnsureSeeded();
            // A copy, so callers may unlock while enumerating.
            return _unlockedOrder.ToArray();
        }

        /// <summary>
        /// Unlocking an already open kind changes nothing.
        /// </summary>
        public void Unlock(MonsterData monster)
        {
            EnsureSeeded();
            Add(monster);
        }

        /// <summary>
        /// Replaces the set with the saved kinds; the initial kinds stay open as in a new game.
        /// </summary>
        public void RestoreUnlocked(IEnumerable<MonsterData> monsters)
        {
            _unlockedOrder.Clear();
            _unlocked.Clear();
            _seeded = false;
            EnsureSeeded();

            if (monsters == null)
            {
                return;
            }

            foreach (MonsterData monster in monsters)
            {
                Add(monster);
            }
        }

        /// <summary>
        /// Runs on first use as well as in Awake, since other objects may ask before this one wakes.
        /// </summary>
        private void EnsureSeeded()
        {
            if (_seeded)
            {
                return;
            }

            _seeded = true;
            if (_initiallyUnlocked == null)
            {
                return;
            }

            for (int i = 0; i < _initiallyUnlocked.Length; i++)
            {
                Add(_initiallyUnlocked[i]);
            }
        }

        private void Add(MonsterData monster)
        {
            if (monster != null && _unlocked.Add(monster))
            {
                _unlockedOrder.Add(monster);
            }
        }
    }
}
