/*
 * Holds one process-wide build restriction for a tutorial and decides, for each placeable item,
 * whether it may be built. Callers switch modes with the setters; they overwrite the whole state
 * and raise Changed (Clear only when something is set, AllowPrestigeItems only when not already in
 * prestige mode), so listeners can refresh. IsAllowed and LockReason read the current state. In
 * allow-list mode an item passes by prestige effect, by exact reference, by a case-insensitive
 * name substring, or by lab components in its prefab.
 */
using System;
using Landenia;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Глобальный предохранитель строительства для обучения.
    /// </summary>
    public static class TutorialBuildGate
    {
        public enum Mode
        {
            Unrestricted,
            BlockAll,
            AllowList
        }

        private static Mode _mode = Mode.Unrestricted;
        private static PlaceableData[] _allowed;
        private static string[] _allowedNameTokens;
        private static bool _allowPrestigeItems;

        public static event Action Changed;

        public static Mode CurrentMode  => _mode;
        public static bool IsRestricting => _mode != Mode.Unrestricted;
        public static bool AllowsPrestigeItems => _allowPrestigeItems;

        public static void Clear()
        {
            // Skips resetting and raising Changed when the state is already the default, so
            // repeated calls do not notify listeners.
            if (_mode == Mode.Unrestricted && !_allowPrestigeItems &&
                (_allowed == null || _allowed.Length == 0))
                return;
            _mode            = Mode.Unrestricted;
            _allowed         = null;
            _allowedNameTokens = null;
            _allowPrestigeItems = false;
            Changed?.Invoke();
        }

        public static void BlockAll()
        {
            // Unlike Clear, this raises Changed even when already blocked.
            _mode     = Mode.BlockAll;
            _allowed  = null;
            _allowedNameTokens  = null;
            _allowPrestigeItems = false;
            Changed?.Invoke();
        }

        public static void AllowOnly(PlaceableData item, params string[] nameTokens)
        {
            // A null item becomes a null array, which the other overload turns into an empty one,
            // so only name tokens can then match.
            AllowOnly(item != null ? new[] { item } : null, nameTokens);
        }

        public static void AllowOnly(PlaceableData[] items, string[] nameTokens)
        {
            _mode = Mode.AllowList;
            _allowed         = items ?? Array.Empty<PlaceableData>();
            // A null or empty token array disables name matching and the lab-prefab check.
            _allowedNameTokens = nameTokens;
            _allowPrestigeItems = false;
            Changed?.Invoke();
        }

        public static void AllowByName(params string[] nameTokens)
        {
            AllowOnly((PlaceableData[])null, nameTokens);
        }

        public static void AllowPrestigeItems()
        {
            // Only a repeat call is skipped; otherwise the item list and tokens are dropped, so
            // prestige mode replaces any earlier allow list.
            if (_mode == Mode.AllowList && _allowPrestigeItems) return;
            _mode = Mode.AllowList;
            _allowed = Array.Empty<PlaceableData>();
            _allowedNameTokens  = null;
            _allowPrestigeItems = true;
            Changed?.Invoke();
        }

        public static bool IsAllowed(PlaceableData data)
        {
            if (_mode == Mode.Unrestricted) return true;
            if (_mode == Mode.BlockAll || data == null) return false;
            if (_allowPrestigeItems && data.TryGetEffect(out PrestigeEffectData _))
                return true;
            if (_allowed != null)
            {
                for (int i = 0; i < _allowed.Length; i++)
                    if (_allowed[i] != null && ReferenceEquals(_allowed[i], data)) return true;
            }
            // Falls back to the asset name when there is no display name; for example, display
            // "Large Terminal" with token "terminal" matches at index 6.
            string display = data.DisplayName;
            if (string.IsNullOrEmpty(display)) display = data.name;
            if (_allowedNameTokens == null || _allowedNameTokens.Length == 0) return false;
            for (int i = 0; i < _allowedNameTokens.Length; i++)
            {
                string token = _allowedNameTokens[i];
                if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(display)) continue;
                if (display.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            // Reached only when tokens exist but none matched as a substring.
            return PrefabMatchesLabSetup(data);
        }

        public static string LockReason
        {
            get
            {
                if (_mode == Mode.BlockAll) return "Сначала восстановите комнату";
                // Also returned in Unrestricted mode, since only the prestige flag is checked
                // here.
                if (!_allowPrestigeItems) return "Сейчас можно строить только предмет из задания";
                return "Сейчас нужны предметы на Очки Понтов";
            }
        }

        private static bool PrefabMatchesLabSetup(PlaceableData data)
        {
            if (_allowedNameTokens == null) return false;
            bool labRole = false;
            for (int i = 0; i < _allowedNameTokens.Length; i++)
            {
                string token = _allowedNameTokens[i];
                // Needs exact, case-insensitive equality, not a substring, so a longer token does
                // not enable the prefab check.
                if (string.Equals(token, "колб", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(token, "терминал", StringComparison.OrdinalIgnoreCase))
                {
                    labRole = true;
                    break;
                }
            }
            if (!labRole || data.PlaceablePrefab == null) return false;
            // Passing true also searches inactive children of the prefab.
            return data.PlaceablePrefab.GetComponentInChildren<CradleView>(true) != null ||
                   data.PlaceablePrefab.GetComponentInChildren<MutationCradleView>(true) != null ||
                   data.PlaceablePrefab.GetComponentInChildren<TerminalView>(true) != null;
        }
    }
}
