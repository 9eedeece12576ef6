/*
 * Keeps the cultist event state for a save slot in a JSON file in the saves directory: the intro
 * delay, the fired event ids and the unlocked placeable ids. Capture takes the state from the
 * CultistEventService in the scene, or saves an empty snapshot when there is none. Restore applies
 * the loaded state to an active, enabled service, and without one it only replays the placeable
 * unlocks.
 */
using System;
using System.IO;
using Landenia;
using Landenia.Saving;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Состояние CultistEventService для сохранения слота.
    /// </summary>
    [Serializable]
    public sealed class CultistSaveSnapshot
    {
        public bool IntroDelayArmed;
        public float IntroDelayRemaining;
        /// <summary>
        /// Arrays start empty, so a snapshot made without a service never holds null arrays.
        /// </summary>
        public int[] FiredEventIds = Array.Empty<int>();
        public string[] UnlockedPlaceableIds = Array.Empty<string>();
    }

    /// <summary>
    /// Файл *.cultist.json — какие редкие диалоги уже были и какие размещаемые разблокированы.
    /// </summary>
    public static class SaveSlotCultist
    {
        public const string Extension = ".cultist.json";

        public static string GetPath(string slotId)
        {
            if (string.IsNullOrWhiteSpace(slotId))
                return string.Empty;
            return Path.Combine(LoadGameSaveBrowser.DirectoryPath, SaveFileStorage.NormalizeSlotId(slotId) + Extension);
        }

        public static bool TrySave(string slotId, CultistSaveSnapshot snapshot, out string error)
        {
            error = null;
            if (snapshot == null)
            {
                error = "Нет данных культиста.";
                return false;
            }

            try
            {
                Directory.CreateDirectory(LoadGameSaveBrowser.DirectoryPath);
                File.WriteAllText(GetPath(slotId), JsonUtility.ToJson(snapshot, true));
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns false with a message when the file is absent, when the JSON yields null, or when
        /// reading throws.
        /// </summary>
        public static bool TryLoad(string slotId, out CultistSaveSnapshot snapshot, out string error)
        {
            snapshot = null;
            error = null;
            var path = GetPath(slotId);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                error = "Файл культиста не найден.";
                return false;
            }

            try
            {
                snapshot = JsonUtility.FromJson<CultistSaveSnapshot>(File.ReadAllText(path));
                if (snapshot == null)
                {
                    error = "Пустые данные культиста.";
                    return false;
                }

                // Null arrays from the JSON are replaced with empty ones, so code that uses the
                // snapshot can read Length without a null check.
                snapshot.FiredEventIds ??= Array.Empty<int>();
                snapshot.UnlockedPlaceableIds ??= Array.Empty<string>();
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public static void TryDelete(string slotId)
        {
            var path = GetPath(slotId);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return;
            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[LoadGame] Не удалили культиста: {ex.Message}");
            }
        }

        public static bool TryCaptureFromScene(string slotId, out string error)
        {
            error = null;
            var service = UnityEngine.Object.FindFirstObjectByType<CultistEventService>();
            // Having no service still writes a file: an empty snapshot with no fired events and no
            // unlocks.
            if (service == null)
                return TrySave(slotId, new CultistSaveSnapshot(), out error);
            return TrySave(slotId, service.CaptureState(), out error);
        }

        /// <summary>Вызывается после загрузки уровня.</summary>
        public static bool TryRestoreToScene(string slotId, out string error)
        {
            if (!TryLoad(slotId, out var snapshot, out error))
                return false;

            var service = UnityEngine.Object.FindFirstObjectByType<CultistEventService>(
                FindObjectsInactive.Include);
            // Inactive objects are included in the search, but only an active and enabled service
            // receives the full state.
            if (service != null && service.isActiveAndEnabled)
            {
                service.ApplySaveState(snapshot);
                return true;
            }

            // На случай сцены без CultistEventService — всё равно разблокируем размещаемые.
            ApplyPlaceableUnlocksOnly(snapshot);
            return true;
        }

        /// <summary>
        /// Looks up each id in the default SaveAssetCatalog as PlaceableData and passes it to
        /// GameManager.TryUnlockPlaceable, skipping blank ids and ids the catalog lacks. If there
        /// are no ids, no GameManager or no catalog, nothing happens and the caller still reports
        /// success.
        /// </summary>
        private static void ApplyPlaceableUnlocksOnly(CultistSaveSnapshot snapshot)
        {
            if (snapshot?.UnlockedPlaceableIds == null || snapshot.UnlockedPlaceableIds.Length == 0)
                return;

            var gm = UnityEngine.Object.FindFirstObjectByType<GameManager>();
            if (gm == null)
                return;

            var catalog = SaveAssetCatalog.LoadDefault();
            if (catalog == null)
                return;

            for (var i = 0; i < snapshot.UnlockedPlaceableIds.Length; i++)
            {
                var id = snapshot.UnlockedPlaceableIds[i];
                if (string.IsNullOrWhiteSpace(id))
                    continue;
                if (catalog.TryGet<PlaceableData>(id, out var data) && data != null)
                    gm.TryUnlockPlaceable(data);
            }
        }
    }
}
