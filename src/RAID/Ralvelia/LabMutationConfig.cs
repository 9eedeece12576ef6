/*
 * Asset holding the mutagen definitions, UI sprites, the duplicate-result prestige reward, the
 * default research duration and slot-reel timing. Every numeric getter clamps to the same floor as
 * its Min attribute, so a serialized value below the floor reads as the floor: a reel spin
 * duration of 0.02 reads as 0.05. Mutagen lookups scan the array linearly by Id.
 */
using System;
using UnityEngine;

namespace RAID.Ralvelia
{
    [CreateAssetMenu(fileName = "LabMutationConfig", menuName = "RAID/Ralvelia/Lab Mutation Config")]
    public sealed class LabMutationConfig : ScriptableObject
    {
        /// <summary>
        /// Per-mutagen definition. Id is the key that TryGetMutagen and GetDisplayName match on.
        /// </summary>
        [Serializable]
        public struct MutagenDef
        {
            public MutagenId Id;
            public string DisplayName;
            public Sprite Icon;
            public Sprite FrameIcon;

            [Tooltip("Открыт с начала игры.")]
            public bool UnlockedAtStart;

            [Tooltip("Цена ОП для покупки (0 = нельзя купить / уже стартовый).")]
            [Min(0)]
            public int UnlockPrestigeCost;
        }

        /// <summary>
        /// Defaults for new assets: three mutagens unlocked from the start and two with prestige
        /// prices.
        /// </summary>
        [SerializeField] private MutagenDef[] _mutagens = new[]
        {
            new MutagenDef { Id = MutagenId.Fire, DisplayName = "Огонь", UnlockedAtStart = true },
            new MutagenDef { Id = MutagenId.Electric, DisplayName = "Электричество", UnlockedAtStart = true },
            new MutagenDef { Id = MutagenId.Poison, DisplayName = "Яд", UnlockedAtStart = true },
            new MutagenDef { Id = MutagenId.Radiation, DisplayName = "Радиация", UnlockedAtStart = false, UnlockPrestigeCost = 500 },
            new MutagenDef { Id = MutagenId.Frost, DisplayName = "Мороз", UnlockedAtStart = false, UnlockPrestigeCost = 1500 }
        };

        [Header("UI")]
        [SerializeField] private Sprite _reelEmptyFrame;
        [SerializeField] private Sprite _panelFrame;
        [SerializeField] private Sprite _panelBackground;
        [SerializeField] private Sprite _lockedChipBackground;


        [Header("Duplicate result")]
        [Tooltip("ОП за повтор уже изученного мутагена у вида.")]
        [SerializeField, Min(0)] private int _duplicateResultPrestigeReward = 25;

        [Header("Research")]
        [Tooltip("Длительность мутации в ИГРОВЫХ секундах. Игровые сутки = 86400.")]
        [SerializeField, Min(0.1f)] private float _defaultResearchDurationSeconds = 86400f;

        [Header("Slots")]
        [SerializeField, Min(0.05f)] private float _reelSpinDurationSeconds = 0.55f;
        [SerializeField, Min(0f)] private float _reelStaggerSeconds = 0.18f;
        [SerializeField, Min(1)] private int _reelSpinCycles = 8;
        public MutagenDef[] Mutagens => _mutagens;
        public Sprite ReelEmptyFrame => _reelEmptyFrame;
        public Sprite PanelFrame => _panelFrame;
        public Sprite PanelBackground => _panelBackground;
        public Sprite LockedChipBackground => _lockedChipBackground;
        public int DuplicateResultPrestigeReward => Mathf.Max(0, _duplicateResultPrestigeReward);
        /// <summary>
        /// The catalog falls back to this when an entry's own duration is at or below 0.01.
        /// </summary>
        public float DefaultResearchDurationSeconds => Mathf.Max(0.1f, _defaultResearchDurationSeconds);
        public float ReelSpinDurationSeconds => Mathf.Max(0.05f, _reelSpinDurationSeconds);
        public float ReelStaggerSeconds => Mathf.Max(0f, _reelStaggerSeconds);
        public int ReelSpinCycles => Mathf.Max(1, _reelSpinCycles);

        /// <summary>
        /// Returns the first definition with a matching Id, so later duplicates are never reached.
        /// def is default on false, including when the array is null.
        /// </summary>
        public bool TryGetMutagen(MutagenId id, out MutagenDef def)
        {
            def = default;
            if (_mutagens == null)
            {
                return false;
            }

            for (int i = 0; i < _mutagens.Length; i++)
            {
                if (_mutagens[i].Id != id)
                {
                    continue;
                }

                def = _mutagens[i];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Falls back to the enum name when the Id is not defined or its display name is null,
        /// empty or whitespace.
        /// </summary>
        public string GetDisplayName(MutagenId id)
        {
            if (TryGetMutagen(id, out MutagenDef d) && !string.IsNullOrWhiteSpace(d.DisplayName))
            {
                return d.DisplayName;
            }

            return id.ToString();
        }
    }
}
