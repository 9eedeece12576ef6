using System;
using System.Collections.Generic;
using Landenia;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Открытые мутагены: стартовые из <see cref="LabMutationConfig"/> и купленные за ОП.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LabMutagenUnlockRegistry : MonoBehaviour
    {
        [SerializeField] private LabMutationConfig _config;
        [SerializeField] private GameManager _gameManager;

        private readonly HashSet<MutagenId> _unlocked = new HashSet<MutagenId>();
        private bool _seeded;

        public LabMutationConfig Config => _config;

        /// <summary>Вызывается, когда мутаген открыт покупкой или из кода.</summary>
        public event Action<MutagenId> Unlocked;

        public int UnlockedCount
        {
            get
            {
                EnsureSeeded();
                return _unlocked.Count;
            }
        }

        private void Awake()
        {
            if (_gameManager == null)
            {
                _gameManager = FindFirstObjectByType<GameManager>();
            }

            EnsureSeeded();
        }

        public bool IsUnlocked(MutagenId mutagen)
        {
            EnsureSeeded();
            return _unlocked.Contains(mutagen);
        }

        /// <summary>
        /// Fills the list in config order, so reels and chips always list mutagens the same way.
        /// </summary>
        public void CollectUnlocked(List<MutagenId> dst)
        {
            dst.Clear();
            EnsureSeeded();
            if (_config?.Mutagens != null)
            {
                for (int i = 0; i < _config.Mutagens.Length; i++)
                {
                    MutagenId id = _config.Mutagens[i].Id;
                    if (_unlocked.Contains(id) && !dst.Contains(id))
                    {
                        dst.Add(id);
                    }
                }
            }

            // Mutagens opened from code but missing from the config still count.
            foreach (MutagenId id in _unlocked)
            {
                if (!dst.Contains(id))
                {
                    dst.Add(id);
                }
            }
        }

        /// <summary>0 — купить нельзя (нет в конфиге или цена не задана).</summary>
        public int GetUnlockCost(MutagenId mutagen)
        {
            return _config != null && _config.TryGetMutagen(mutagen, out LabMutationConfig.MutagenDef def)
                ? Mathf.Max(0, def.UnlockPrestigeCost)
                : 0;
        }

        private bool CanPurchase(MutagenId mutagen)
        {
            if (IsUnlocked(mutagen))
            {
                return false;
            }

            int cost = GetUnlockCost(mutagen);
            Prestige prestige = ResolvePrestige();
            return cost > 0 && prestige != null && prestige.Points >= cost;
        }

        /// <summary>
        /// Spends the prestige price and opens the mutagen; nothing is spent when the purchase is
        /// refused.
        /// </summary>
        public bool TryPurchase(MutagenId mutagen)
        {
            if (!CanPurchase(mutagen))
            {
                return false;
            }

            ResolvePrestige().Lose(GetUnlockCost(mutagen));
            return Unlock(mutagen);
        }

        /// <summary>Returns false when the mutagen was already open.</summary>
        public bool Unlock(MutagenId mutagen)
        {
            EnsureSeeded();
            if (!_unlocked.Add(mutagen))
            {
                return false;
            }

            Unlocked?.Invoke(mutagen);
            return true;
        }

        private void EnsureSeeded()
        {
            // Seeded once, lazily, so lookups made before Awake already see the starting set.
            if (_seeded)
            {
                return;
            }

            _seeded = true;
            if (_config?.Mutagens == null)
            {
                return;
            }

            for (int i = 0; i < _config.Mutagens.Length; i++)
            {
                if (_config.Mutagens[i].UnlockedAtStart)
                {
                    _unlocked.Add(_config.Mutagens[i].Id);
                }
            }
        }

        private Prestige ResolvePrestige()
        {
            if (_gameManager == null)
            {
                _gameManager = FindFirstObjectByType<GameManager>();
            }

            return _gameManager != null ? _gameManager.Prestige : null;
        }
    }
}
