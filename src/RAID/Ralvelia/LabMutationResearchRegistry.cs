/*
 * Records which base-and-mutagen pairs have been researched. Adding a new pair unlocks the
 * catalog's result monster in the monster unlock registry and raises Researched.
 * HasUnresearchedMutagen compares the catalog's available mutagens for a base against the set.
 * RestoreResearched clears the set and replays each pair through MarkResearched, so unlocks and
 * events fire again for each restored pair. Catalog and registry references are found in the scene
 * when they are unassigned.
 */
using System;
using System.Collections.Generic;
using Landenia;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Изучено: пары Base+Mutagen (навсегда).
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LabMutationResearchRegistry : MonoBehaviour
    {
        [SerializeField]
        private LabMutationCatalog _catalog;

        [SerializeField]
        private LabMutagenUnlockRegistry _mutagenUnlock;

        /// <summary>
        /// Keyed by the MonsterData reference and the mutagen, so one pair is stored once whatever
        /// the order of calls.
        /// </summary>
        private readonly HashSet<(MonsterData Base, MutagenId Mutagen)> _researched = new();
        /// <summary>
        /// Not serialized, so it is always looked up, in Awake or on first unlock.
        /// </summary>
        private LabMonsterUnlockRegistry _monsterUnlock;

        /// <summary>Вызывается, когда запись добавлена в реестр («Изучено»).</summary>
        public event Action<MonsterData, MutagenId> Researched;

        private void Awake()
        {
            if (_catalog == null)
            {
                _catalog = FindFirstObjectByType<LabMutationCatalog>();
            }
            if (_mutagenUnlock == null)
            {
                _mutagenUnlock = FindFirstObjectByType<LabMutagenUnlockRegistry>();
            }
            if (_monsterUnlock == null)
            {
                _monsterUnlock = FindFirstObjectByType<LabMonsterUnlockRegistry>();
            }
        }

        public bool IsResearched(MonsterData baseMonster, MutagenId mutagen)
        {
            return baseMonster != null && _researched.Contains((baseMonster, mutagen));
        }

        /// <summary>Добавляет пару в реестр и разблокирует ResultMonster в производстве.</summary>
        public void MarkResearched(MonsterData baseMonster, MutagenId mutagen)
        {
            if (baseMonster == null)
            {
                return;
            }

            // A pair that is already present causes no unlock and no Researched event.
            if (!_researched.Add((baseMonster, mutagen)))
            {
                return;
            }

            UnlockResult(baseMonster, mutagen);
            Researched?.Invoke(baseMonster, mutagen);
        }

        /// <summary>
        /// Есть ли у вида доступный мутаген, который ещё не в реестре.
        /// </summary>
        public bool HasUnresearchedMutagen(MonsterData baseMonster)
        {
            if (baseMonster == null)
            {
                return false;
            }

            if (_catalog == null)
            {
                _catalog = FindFirstObjectByType<LabMutationCatalog>();
            }
            if (_catalog == null)
            {
                return false;
            }

            // The catalog fills this list. An empty list means the base has nothing to research.
            List<MutagenId> available = new(5);
            _catalog.CollectAvailableMutagens(baseMonster, available);
            if (available.Count == 0)
            {
                return false;
            }

            // Returns on the first available mutagen that has not been researched. For example,
            // with Fire and another mutagen available and only Fire researched, the result is
            // true.
            for (int i = 0; i < available.Count; i++)
            {
                if (!IsResearched(baseMonster, available[i]))
                {
                    return true;
                }
            }

            return false;
        }

        public IEnumerable<(MonsterData Base, MutagenId Mutagen)> GetResearched()
        {
            // Returns the live set rather than a copy.
            return _researched;
        }

        /// <summary>
        /// A null sequence leaves the registry empty. Pairs with a null base are skipped, and
        /// duplicates collapse into one entry.
        /// </summary>
        public void RestoreResearched(IEnumerable<(MonsterData Base, MutagenId Mutagen)> pairs)
        {
            _researched.Clear();
            if (pairs == null)
            {
                return;
            }

            foreach ((MonsterData baseMonster, MutagenId mutagen) in pairs)
            {
                MarkResearched(baseMonster, mutagen);
            }
        }

        /// <summary>Все изученные мутагены для базового вида.</summary>
        public void CollectResearched(MonsterData baseMonster, List<MutagenId> dst)
        {
            // The list is cleared even when the base is null, so callers never keep stale entries.
            dst?.Clear();
            if (baseMonster == null || dst == null)
            {
                return;
            }

            foreach ((MonsterData researchedBase, MutagenId mutagen) in _researched)
            {
                if (researchedBase == baseMonster)
                {
                    dst.Add(mutagen);
                }
            }
        }

        private void UnlockResult(MonsterData baseMonster, MutagenId mutagen)
        {
            if (_catalog == null)
            {
                _catalog = FindFirstObjectByType<LabMutationCatalog>();
            }
            // Pairs without a catalog result are recorded but unlock nothing.
            if (_catalog == null || !_catalog.TryGetResult(baseMonster, mutagen, out MonsterData result))
            {
                return;
            }

            if (_monsterUnlock == null)
            {
                _monsterUnlock = FindFirstObjectByType<LabMonsterUnlockRegistry>();
            }
            _monsterUnlock?.Unlock(result);
        }
    }
}
