/*
 * Keeps, for each monster, three gene names, a donor material cost and a research duration, and
 * resolves monster names that come from CSV rows to catalog monsters. RebuildMap fills the gene
 * map, the entry map and the name index from the serialized entries, then lets a CSV overlay
 * replace gene names. Each public getter rebuilds lazily when its map is empty. The _rebuilding
 * flag blocks reentry, because the overlay resolves names through TryFindMonster, which can itself
 * ask for a rebuild. Name resolution tries an exact normalized key, then substring matching, then
 * the alias groups.
 */
using System;
using System.Collections.Generic;
using Landenia;
using UnityEngine;

namespace RAID.Ralvelia
{
    [DisallowMultipleComponent]
    public sealed class LabMonsterGeneCatalog : MonoBehaviour
    {
        /// <summary>
        /// The CSV overlay needs the name column plus this many gene columns, so rows with fewer
        /// than four columns are skipped.
        /// </summary>
        public const int GeneCount = 3;

        [Serializable]
        public struct Entry
        {
            /// <summary>
            /// Entries with a null Monster are skipped when the maps are built, but GetEntries
            /// still yields them.
            /// </summary>
            public MonsterData Monster;
            /// <summary>
            /// A blank or whitespace gene falls back to a placeholder such as "Ген 1" in the built
            /// map.
            /// </summary>
            public string Gene1;
            public string Gene2;
            public string Gene3;

            /// <summary>
            /// Values of 0 or below fall back to the default in GetDonorMaterialCost.
            /// </summary>
            [Tooltip("Сколько экземпляров этого монстра нужно, если он выбран донором.")]
            [Min(1)]
            public int DonorMaterialCost;

            /// <summary>
            /// Any value of 0.01 or less is treated as unset and replaced by the default.
            /// </summary>
            [Tooltip("Длительность исследования в ИГРОВЫХ секундах, если этот монстр — результат селекции. Игровые сутки = 86400.")]
            [Min(0.1f)]
            public float ResearchDurationSeconds;
        }

        [SerializeField]
        private Entry[] _entries;

        /// <summary>
        /// The default is clamped to at least 1 when returned, so 0 here yields a cost of 1.
        /// </summary>
        [Header("Defaults (если в Entry стоит 0)")]
        [SerializeField]
        private int _defaultDonorMaterialCost = 3;

        /// <summary>
        /// 24 × 3600 = 86400, one game day; it is clamped to at least 0.1 when returned.
        /// </summary>
        [Tooltip("Длительность исследования в ИГРОВЫХ секундах. Игровые сутки = 86400.")]
        [SerializeField]
        private float _defaultResearchDurationSeconds = 24f * 3600f;

        [Header("CSV override")]
        [Tooltip("Если пусто — грузим Resources/selection_monster_genes_config.")]
        [SerializeField]
        private TextAsset _genesCsv;

        /// <summary>
        /// Gene arrays per monster; CSV rows overwrite the arrays built from entries and can also
        /// add monsters that have entries but no genes set.
        /// </summary>
        private readonly Dictionary<MonsterData, string[]> _map = new Dictionary<MonsterData, string[]>();
        /// <summary>
        /// If a monster appears in several entries, the last one wins.
        /// </summary>
        private readonly Dictionary<MonsterData, Entry> _entryByMonster = new Dictionary<MonsterData, Entry>();
        /// <summary>
        /// Normalized name key to monster, compared ordinally; the first monster to claim a key
        /// keeps it, because later Adds skip keys that already exist.
        /// </summary>
        private readonly Dictionary<string, MonsterData> _byName =
            new Dictionary<string, MonsterData>(StringComparer.Ordinal);
        /// <summary>
        /// Set for the duration of RebuildMap so that lazy rebuild checks reached from inside it do
        /// not recurse.
        /// </summary>
        private bool _rebuilding;
        private bool _validateRebuildScheduled;

        // Карта синонимов/родственных имён монстров: в CSV имена бывают другими, чем в каталоге.
        private static readonly string[][] AliasGroups =
        {
            new[] { "zombie", "зомби" },
            new[] { "скелет", "скелетон", "skeleton" },
            new[] { "оборотень", "woolfy" },
            new[] { "тень", "shadow" },
            new[] { "призрак", "привидение", "приведение", "ghost" },
            new[] { "юрэй", "yurei" },
            new[] { "акула-убийца", "killershark" },
            new[] { "крокодил-убийца", "killedcrocodile" },
            new[] { "гигантский краб", "giantcrab" },
            new[] { "гигантский паук", "giantspider" },
            new[] { "гигантская змея", "giantsnake" },
            new[] { "гигантский таракан", "гигантский шипастый таракан", "giantcoakroach" },
            new[] { "гуль", "лизун", "гуль/лизун", "ghoul" },
            new[] { "людокраб", "ludocrab" },
            new[] { "рептилоид", "reptiloid" },
            new[] { "гоблин", "гремлин", "гремлин/гоблин", "goblin" },
            new[] { "демон", "demon" },
            new[] { "суккуб", "succub" }
        };

        private void Awake()
        {
            // Builds the maps before other components query the catalog at runtime.
            RebuildMap();
        }

        private void OnValidate()
        {
            // Rebuilds in the editor whenever inspector values change, so lookups reflect edited
            // entries.
            RebuildMap();
        }

        private void RebuildMap()
        {
            // Returns early on reentry; the flag is reset in finally, which also covers the early
            // return on null entries.
            if (_rebuilding) return;
            _rebuilding = true;
            // All three maps are cleared first, so removed entries do not linger.
            _map.Clear();
            _entryByMonster.Clear();
            _byName.Clear();
            try
            {
                if (_entries == null) return;

                for (int i = 0; i < _entries.Length; i++)
                {
                    Entry entry = _entries[i];
                    if (entry.Monster == null) continue;

                    _map[entry.Monster] = new[]
                    {
                        string.IsNullOrWhiteSpace(entry.Gene1) ? "Ген 1" : entry.Gene1,
                        string.IsNullOrWhiteSpace(entry.Gene2) ? "Ген 2" : entry.Gene2,
                        string.IsNullOrWhiteSpace(entry.Gene3) ? "Ген 3" : entry.Gene3
                    };
                    _entryByMonster[entry.Monster] = entry;
                    // Names are indexed as each entry is read, so the CSV overlay below can
                    // resolve its rows against them.
                    IndexMonsterNames(entry.Monster);
                }

                // Runs after the entries so that CSV gene names take priority over inspector
                // values.
                OverlayGenesFromCsv();
            }
            finally
            {
                _rebuilding = false;
            }
        }

        /// <summary>
        /// Returns true for any non-null monster; monsters the map does not know get placeholder
        /// gene names.
        /// </summary>
        public bool TryGetGenes(MonsterData monster, out string[] genes)
        {
            if (monster == null)
            {
                genes = null;
                return false;
            }

            // If the catalog has no usable entries, the map stays empty and this rebuild runs
            // again on every call.
            if (_map.Count == 0)
                RebuildMap();

            if (_map.TryGetValue(monster, out genes))
                return true;

            genes = new[] { "Ген 1", "Ген 2", "Ген 3" };
            return true;
        }

        public int GetDonorMaterialCost(MonsterData monster)
        {
            if (monster == null) return Mathf.Max(1, _defaultDonorMaterialCost);
            // Lazy rebuild, as in TryGetGenes; a monster with no entry or a cost of 0 gets the
            // clamped default.
            if (_entryByMonster.Count == 0) RebuildMap();
            if (_entryByMonster.TryGetValue(monster, out Entry entry) && entry.DonorMaterialCost > 0)
                return entry.DonorMaterialCost;
            return Mathf.Max(1, _defaultDonorMaterialCost);
        }

        public float GetResearchDurationSeconds(MonsterData resultMonster)
        {
            if (resultMonster == null) return Mathf.Max(0.1f, _defaultResearchDurationSeconds);
            if (_entryByMonster.Count == 0) RebuildMap();
            // Example: an entry value of 0.005 fails the check, so with the default of 86400 the
            // result is 86400.
            if (_entryByMonster.TryGetValue(resultMonster, out Entry entry) &&
                entry.ResearchDurationSeconds > 0.01f)
                return entry.ResearchDurationSeconds;
            return Mathf.Max(0.1f, _defaultResearchDurationSeconds);
        }

        /// <summary>
        /// Yields the raw serialized entries lazily, including null monsters and unset costs or
        /// durations.
        /// </summary>
        public IEnumerable<Entry> GetEntries()
        {
            if (_entries == null) yield break;
            for (int i = 0; i < _entries.Length; i++) yield return _entries[i];
        }

        /// <summary>Найти MonsterData по имени из CSV (учитывает синонимы и частичное совпадение).</summary>
        public bool TryFindMonster(string rawName, out MonsterData monster)
        {
            monster = null;
            // Skipped while rebuilding, since the overlay calls this method while the index is
            // being filled.
            if (_byName.Count == 0 && !_rebuilding) RebuildMap();

            string key = LabSelectionCsv.NormalizeKey(rawName);
            if (string.IsNullOrEmpty(key))
                return false;

            if (_byName.TryGetValue(key, out monster))
                return true;

            // The first loose match in dictionary enumeration order wins, so a short key contained
            // in several names resolves to just one of them.
            foreach (KeyValuePair<string, MonsterData> pair in _byName)
            {
                if (KeysLooselyMatch(key, pair.Key))
                {
                    monster = pair.Value;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True if the name resolves through the index to this same monster, or if it loosely
        /// matches the monster's display or asset name.
        /// </summary>
        public bool MonsterMatchesName(MonsterData monster, string rawName)
        {
            if (monster == null || string.IsNullOrWhiteSpace(rawName))
                return false;
            if (_byName.Count == 0 && !_rebuilding) RebuildMap();

            string key = LabSelectionCsv.NormalizeKey(rawName);
            if (string.IsNullOrEmpty(key))
                return false;

            if (_byName.TryGetValue(key, out MonsterData resolved) && resolved == monster)
                return true;

            string monsterName = LabSelectionCsv.NormalizeKey(monster.DisplayName);
            string assetName = LabSelectionCsv.NormalizeKey(monster.name);
            return KeysLooselyMatch(key, monsterName) || KeysLooselyMatch(key, assetName);
        }

        // =========================================================================================
        // CSV override / map building
        // =========================================================================================

        private void OverlayGenesFromCsv()
        {
            // An asset assigned in the inspector takes precedence over the Resources file.
            TextAsset csv = _genesCsv != null
                ? _genesCsv
                : Resources.Load<TextAsset>("selection_monster_genes_config");
            if (csv == null || string.IsNullOrWhiteSpace(csv.text))
                return;

            string[] lines = LabSelectionCsv.SplitLines(csv.text);
            int overlaid = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (string.IsNullOrWhiteSpace(line)) continue;
                string[] cols = LabSelectionCsv.ParseColumns(line);
                if (cols.Length < GeneCount + 1) continue;
                // Only the first line is checked for the header, by looking in its first column.
                if (i == 0 && LabSelectionCsv.HeaderContains(cols[0], "монстр")) continue;

                string name = LabSelectionCsv.Normalize(cols[0]);
                // Rows whose monster cannot be resolved are logged and skipped; the other rows are
                // still applied.
                if (!TryResolveMonster(name, out MonsterData monster) || monster == null)
                {
                    UnityEngine.Debug.LogWarning(
                        $"[Lab] Ген-CSV: монстр «{name}» не найден в каталоге.",
                        this);
                    continue;
                }

                // Replaces any gene array from the entries; blank columns get the same
                // placeholders as blank entry genes.
                _map[monster] = new[]
                {
                    string.IsNullOrWhiteSpace(cols[1]) ? "Ген 1" : LabSelectionCsv.Normalize(cols[1]),
                    string.IsNullOrWhiteSpace(cols[2]) ? "Ген 2" : LabSelectionCsv.Normalize(cols[2]),
                    string.IsNullOrWhiteSpace(cols[3]) ? "Ген 3" : LabSelectionCsv.Normalize(cols[3])
                };
                overlaid++;
            }

            // A single warning covers a file that was read but matched no catalog monster.
            if (overlaid == 0)
                UnityEngine.Debug.LogWarning(
                    "[Lab] Ген-CSV прочитан, но ни одна строка не наложилась на каталог.",
                    this);
        }

        /// <summary>
        /// Falls back from the index to a full scan of the entries with MonsterNameMatchesKey,
        /// which also checks aliases in both directions.
        /// </summary>
        private bool TryResolveMonster(string rawName, out MonsterData monster)
        {
            if (TryFindMonster(rawName, out monster) && monster != null)
                return true;

            monster = null;
            if (_entries == null)
                return false;

            string key = LabSelectionCsv.NormalizeKey(rawName);
            if (string.IsNullOrEmpty(key))
                return false;

            for (int i = 0; i < _entries.Length; i++)
            {
                MonsterData m = _entries[i].Monster;
                if (m == null) continue;
                if (MonsterNameMatchesKey(m, key))
                {
                    monster = m;
                    // Indexes the found monster's names; keys that are already present are left
                    // unchanged.
                    IndexMonsterNames(m);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches the key against the display name, the asset name and each '/'-separated part of
        /// the display name. Failing that, it tries every alias group that contains the key and
        /// checks whether any alias in that group matches the monster's names.
        /// </summary>
        private static bool MonsterNameMatchesKey(MonsterData monster, string key)
        {
            if (monster == null || string.IsNullOrEmpty(key)) return false;

            string displayKey = LabSelectionCsv.NormalizeKey(monster.DisplayName);
            string assetKey = LabSelectionCsv.NormalizeKey(monster.name);
            if (key == displayKey || key == assetKey || KeysLooselyMatch(key, displayKey) ||
                KeysLooselyMatch(key, assetKey))
                return true;

            if (!string.IsNullOrWhiteSpace(monster.DisplayName))
            {
                // A display name like "гуль/лизун" is also tried part by part, so "гуль" alone can
                // match.
                foreach (string part in monster.DisplayName.Split('/'))
                {
                    string partKey = LabSelectionCsv.NormalizeKey(part);
                    if (key == partKey || KeysLooselyMatch(key, partKey))
                        return true;
                }
            }

            for (int i = 0; i < AliasGroups.Length; i++)
            {
                string[] group = AliasGroups[i];
                bool keyInGroup = false;
                for (int j = 0; j < group.Length; j++)
                {
                    if (key == group[j] || KeysLooselyMatch(key, group[j]))
                    {
                        keyInGroup = true;
                        break;
                    }
                }

                if (!keyInGroup)
                    continue;

                for (int j = 0; j < group.Length; j++)
                {
                    string alias = group[j];
                    if (alias == displayKey || alias == assetKey ||
                        KeysLooselyMatch(alias, displayKey) || KeysLooselyMatch(alias, assetKey))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds the display name, the asset name, each slash-separated part, and every alias of any
        /// group that loosely matches either name. Keys already held by another monster are not
        /// overwritten.
        /// </summary>
        private void IndexMonsterNames(MonsterData monster)
        {
            void Add(string raw)
            {
                string key = LabSelectionCsv.NormalizeKey(raw);
                if (string.IsNullOrEmpty(key) || _byName.ContainsKey(key)) return;
                _byName[key] = monster;
            }

            Add(monster.DisplayName);
            Add(monster.name);

            if (!string.IsNullOrWhiteSpace(monster.DisplayName))
            {
                foreach (string part in monster.DisplayName.Split('/'))
                    Add(part);
            }

            string displayKey = LabSelectionCsv.NormalizeKey(monster.DisplayName);
            string nameKey = LabSelectionCsv.NormalizeKey(monster.name);
            for (int g = 0; g < AliasGroups.Length; g++)
            {
                string[] group = AliasGroups[g];
                bool inGroup = false;
                for (int i = 0; i < group.Length; i++)
                {
                    // One loosely matching member brings the whole group into this monster's
                    // index.
                    if (KeysLooselyMatch(displayKey, group[i]) || KeysLooselyMatch(nameKey, group[i]))
                    {
                        inGroup = true;
                        break;
                    }
                }

                if (!inGroup) continue;
                for (int i = 0; i < group.Length; i++)
                    Add(group[i]);
            }
        }

        /// <summary>
        /// Two keys match if they are equal, or if one contains the other and the contained key has
        /// at least 4 characters. Example: "goblin" matches "goblinking", but "orc" does not match
        /// "orcish" because "orc" has only 3 characters.
        /// </summary>
        private static bool KeysLooselyMatch(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            if (a == b) return true;
            if (a.Length >= 4 && b.IndexOf(a, StringComparison.Ordinal) >= 0) return true;
            if (b.Length >= 4 && a.IndexOf(b, StringComparison.Ordinal) >= 0) return true;
            return false;
        }
    }
}
