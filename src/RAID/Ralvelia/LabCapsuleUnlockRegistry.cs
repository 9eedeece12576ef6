using System.Collections.Generic;
using Landenia;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Капсулы мутаций, открытые исследованием: каждая попадает в магазин через
    /// <see cref="GameManager.TryUnlockPlaceable"/>.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LabCapsuleUnlockRegistry : MonoBehaviour
    {
        [SerializeField] private GameManager _gameManager;

        private readonly HashSet<PlaceableData> _unlocked = new HashSet<PlaceableData>();
        /// <summary>
        /// Capsules unlocked before the shop exists (GameManager.Start has not run yet); they are
        /// pushed to the shop once it is ready.
        /// </summary>
        private readonly List<PlaceableData> _pendingShop = new List<PlaceableData>();

        private void Update()
        {
            if (_pendingShop.Count > 0)
            {
                FlushPendingShop();
            }
        }

        public bool IsUnlocked(PlaceableData capsule)
        {
            return capsule != null && _unlocked.Contains(capsule);
        }

        /// <summary>
        /// Records the capsule and opens it in the shop; null or an already recorded capsule
        /// changes nothing.
        /// </summary>
        public void Unlock(PlaceableData capsule)
        {
            if (capsule == null || !_unlocked.Add(capsule))
            {
                return;
            }

            _pendingShop.Add(capsule);
            FlushPendingShop();
        }

        private void FlushPendingShop()
        {
            if (_gameManager == null)
            {
                _gameManager = FindFirstObjectByType<GameManager>();
            }

            // The purchase registry is built in GameManager.Start just before the unlock registry,
            // so it tells whether the shop is ready; TryUnlockPlaceable's false alone would also
            // mean "already open".
            if (_gameManager == null || _gameManager.PlaceablePurchaseRegistry == null)
            {
                return;
            }

            for (int i = 0; i < _pendingShop.Count; i++)
            {
                _gameManager.TryUnlockPlaceable(_pendingShop[i]);
            }

            _pendingShop.Clear();
        }
    }
}
