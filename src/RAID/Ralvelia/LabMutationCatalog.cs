/*
 * Maps a base monster plus a mutagen to the monster it mutates into, as set up in the inspector's
 * entry array. Rebuild turns that array into a pair-keyed dictionary and two sets (bases and
 * results) on Awake and on every inspector edit, and each lookup rebuilds first if the dictionary
 * is still empty. Queries answer whether a monster may be mutated, what a pair yields, how long
 * its research lasts, which mutagens to offer and which capsule a mutagen unlocks. The mutagen
 * listing and the capsule lookup read the raw array instead of the dictionary.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RAID.Ralvelia
{
    [DisallowMultipleComponent]
    public sealed class LabMutationCatalog : MonoBehaviour
    {
        /// <summary>
        /// One mutation recipe. Rebuild and the array-based mutagen listing skip any entry whose
        /// BaseMonster or ResultMonster is null.
        /// </summary>
        [Serializable]
        public struct Entry
        {
            public Landenia.MonsterData BaseMonster;
            public MutagenId Mutagen;
            public Landenia.MonsterData ResultMonster;

            [Tooltip("Капсула, открываемая при первом исследовании этого мутагена (любой вид).")]
            public Landenia.PlaceableData CapsulePlaceable;

            [Tooltip("Длительность мутации в ИГРОВЫХ секундах. 0 = взять из LabMutationConfig.DefaultResearchDurationSeconds.")]
            [Min(0f)] public float ResearchDurationSeconds;

            [Tooltip("Ключ VFX / тега для будущей визуализации.")]
            public string VfxKey;
        }

        /// <summary>
        /// The dictionary and sets below are built from this array and are refreshed only by
        /// Rebuild.
        /// </summary>
        [SerializeField] private Entry[] _entries;
        [SerializeField] private LabMutationConfig _config;

        /// <summary>
        /// Keyed by (base, mutagen). When two entries share a pair, the later array entry
        /// overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<(Landenia.MonsterData, MutagenId), Entry> _byPair = new Dictionary<(Landenia.MonsterData, MutagenId), Entry>();
        private readonly HashSet<Landenia.MonsterData> _resultMonsters = new HashSet<Landenia.MonsterData>();

        private readonly HashSet<Landenia.MonsterData> _baseMonsters = new HashSet<Landenia.MonsterData>();

        private void Awake()
        {
            Rebuild();
        }

        private void OnValidate()
        {
            Rebuild();
        }

        /// <summary>
        /// Clears all three derived collections first, so removed or edited entries leave nothing
        /// stale, then refills them from the valid entries.
        /// </summary>
        private void Rebuild()
        {
            _byPair.Clear();
            _resultMonsters.Clear();
            _baseMonsters.Clear();
            if (_entries == null)
            {
                return;
            }

            for (int i = 0; i < _entries.Length; i++)
            {
                Entry e = _entries[i];
                if (e.BaseMonster == null || e.ResultMonster == null)
                {
                    continue;
                }

                _byPair[(e.BaseMonster, e.Mutagen)] = e;
                _resultMonsters.Add(e.ResultMonster);
                _baseMonsters.Add(e.BaseMonster);
            }
        }

        /// <summary>
        /// Yields the raw array entries in order, including the ones Rebuild skipped for null
        /// monsters.
        /// </summary>
        public IEnumerable<Entry> GetEntries()
        {
            if (_entries == null)
            {
                yield break;
            }

            for (int i = 0; i < _entries.Length; i++)
            {
                yield return _entries[i];
            }
        }

        public bool IsBaseMonster(Landenia.MonsterData monster)
        {
            if (monster == null)
            {
                return false;
            }

            // An empty dictionary means Rebuild has not run or found no valid entries. In the
            // second case every query rebuilds again.
            if (_byPair.Count == 0)
            {
                Rebuild();
            }

            // A monster that is the result of any entry is never a base, even if it has recipes of
            // its own. With A+Fire->B and B+Fire->C, A qualifies and B does not.
            return _baseMonsters.Contains(monster) && !_resultMonsters.Contains(monster);
        }

        public bool CanSelectAsMutationSubject(Landenia.MonsterData monster)
        {
            return IsBaseMonster(monster);
        }

        /// <summary>
        /// Fills dst with the same monsters IsBaseMonster accepts. The order follows HashSet
        /// enumeration, which is not guaranteed. A null dst does nothing.
        /// </summary>
        public void CollectBaseMonsters(List<Landenia.MonsterData> dst)
        {
            dst?.Clear();
            if (dst == null)
            {
                return;
            }

            if (_byPair.Count == 0)
            {
                Rebuild();
            }

            foreach (Landenia.MonsterData b in _baseMonsters)
            {
                if (b == null || _resultMonsters.Contains(b) || dst.Contains(b))
                {
                    continue;
                }

                dst.Add(b);
            }
        }

        public bool IsResultMonster(Landenia.MonsterData monster)
        {
            if (monster == null)
            {
                return false;
            }

            if (_byPair.Count == 0)
            {
                Rebuild();
            }

            return _resultMonsters.Contains(monster);
        }

        /// <summary>
        /// entry is default whenever this returns false, including for a null base monster.
        /// </summary>
        public bool TryGetEntry(Landenia.MonsterData baseMonster, MutagenId mutagen, out Entry entry)
        {
            entry = default;
            if (baseMonster == null)
            {
                return false;
            }

            if (_byPair.Count == 0)
            {
                Rebuild();
            }

            return _byPair.TryGetValue((baseMonster, mutagen), out entry);
        }

        public bool TryGetResult(Landenia.MonsterData baseMonster, MutagenId mutagen, out Landenia.MonsterData result)
        {
            result = null;
            if (!TryGetEntry(baseMonster, mutagen, out Entry e))
            {
                return false;
            }

            result = e.ResultMonster;
            return result != null;
        }

        /// <summary>
        /// An entry duration above 0.01 wins. Otherwise the config default is used, which the
        /// config clamps to at least 0.1, and without a config the result is 10 seconds. An entry
        /// set to 0 with a config default of 86400 returns 86400.
        /// </summary>
        public float GetResearchDurationSeconds(Landenia.MonsterData baseMonster, MutagenId mutagen)
        {
            if (TryGetEntry(baseMonster, mutagen, out Entry e) && e.ResearchDurationSeconds > 0.01f)
            {
                return e.ResearchDurationSeconds;
            }

            if (_config != null)
            {
                return _config.DefaultResearchDurationSeconds;
            }

            return 10f;
        }

        public void CollectAvailableMutagens(Landenia.MonsterData baseMonster, List<MutagenId> dst)
        {
            dst?.Clear();
            if (baseMonster == null || dst == null)
            {
                return;
            }

            // When the config has a mutagen list, every configured mutagen is offered for any base
            // monster and the catalog entries are not consulted. Repeated Ids are dropped and
            // config order is kept.
            if (_config?.Mutagens != null)
            {
                for (int i = 0; i < _config.Mutagens.Length; i++)
                {
                    MutagenId id = _config.Mutagens[i].Id;
                    if (!dst.Contains(id))
                    {
                        dst.Add(id);
                    }
                }

                return;
            }

            if (_entries == null)
            {
                return;
            }

            // Without a config list, offers each distinct mutagen that has a recipe with a result
            // for this exact base monster, in array order.
            for (int i = 0; i < _entries.Length; i++)
            {
                Entry e = _entries[i];
                if (e.BaseMonster != baseMonster || e.ResultMonster == null)
                {
                    continue;
                }

                if (!dst.Contains(e.Mutagen))
                {
                    dst.Add(e.Mutagen);
                }
            }
        }

        /// <summary>
        /// Scans the raw array and returns the capsule of the first entry with this mutagen that
        /// has one, whatever its base monster.
        /// </summary>
        public Landenia.PlaceableData GetCapsuleForMutagen(MutagenId mutagen)
        {
            if (_entries == null)
            {
                return null;
            }

            for (int i = 0; i < _entries.Length; i++)
            {
                Entry e = _entries[i];
                if (e.Mutagen != mutagen || e.CapsulePlaceable == null)
                {
                    continue;
                }

                return e.CapsulePlaceable;
            }

            return null;
        }
    }
}
