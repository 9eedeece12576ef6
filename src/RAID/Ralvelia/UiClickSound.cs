/*
 * Adds one shared click handler to each active Button in loaded scenes by rescanning every quarter
 * second of unscaled time, so scanning continues while timeScale is zero. A click only sets a
 * static flag; LateUpdate consumes it and plays the UI click sound once per frame unless a
 * placement succeeded that frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(100)]
    public sealed class UiClickSound : MonoBehaviour
    {
        [SerializeField] private float _rescanIntervalSeconds = 0.25f;

        private float _rescanTimer;
        /// <summary>
        /// Tracks buttons that already carry the listener so rescans never add it twice. Destroyed
        /// buttons are pruned at the start of each scan.
        /// </summary>
        private readonly HashSet<Button> _wiredButtons = new HashSet<Button>();
        private static bool _pendingClick;

        /// <summary>
        /// Called from the scene bootstrap; it returns the existing object instead of adding a
        /// second one.
        /// </summary>
        public static UiClickSound EnsureExists()
        {
            var existing = FindFirstObjectByType<UiClickSound>();
            if (existing != null)
                return existing;
            var go = new GameObject("UiClickSound");
            return go.AddComponent<UiClickSound>();
        }

        private void Update()
        {
            _rescanTimer += Time.unscaledDeltaTime;
            if (_rescanTimer < _rescanIntervalSeconds)
                return;
            _rescanTimer = 0f;
            WireNewButtons();
        }

        private void LateUpdate()
        {
            // Several clicks in one frame collapse into a single sound because the flag is cleared
            // here.
            if (!_pendingClick)
                return;
            _pendingClick = false;
            if (PlacementAudioContext.WasSuccessfulPlacementThisFrame)
                return;
            FmodAudioService.Resolve()?.PlayUiClick();
        }

        private void WireNewButtons()
        {
            _wiredButtons.RemoveWhere(button => button == null);
            // FindObjectsByType skips inactive objects by default, so a button that becomes active
            // later is wired on the next scan.
            foreach (var button in FindObjectsByType<Button>(FindObjectsSortMode.None))
            {
                if (button == null || _wiredButtons.Contains(button))
                    continue;
                _wiredButtons.Add(button);
                button.onClick.AddListener(OnUiClicked);
            }
        }

        private static void OnUiClicked()
        {
            _pendingClick = true;
        }
    }
}
