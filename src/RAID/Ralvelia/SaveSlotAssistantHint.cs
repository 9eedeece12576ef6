/*
 * Stores the assistant hint's state for a save slot as a small pretty-printed JSON file beside the
 * slot's other files, and moves that state between the file and the AssistantDayHintService in the
 * scene. Capture writes a default snapshot when the scene has no service, so a saved slot gets a
 * hint file unless the write fails. Restore reads the file and applies it only to a service that
 * is active and enabled, yet reports success even when no service takes it.
 */
using System;
using System.IO;
using Landenia.Saving;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Состояние подсказки помощника для сохранения слота.
    /// </summary>
    [Serializable]
    public sealed class AssistantDayHintSaveSnapshot
    {
        /// <summary>
        /// The default values (not shown, no delay armed, zero remaining) are what a capture
        /// without a service saves.
        /// </summary>
        public bool Shown;
        public bool DelayArmed;
        public float DelayRemaining;
    }

    /// <summary>
    /// Файл *.assistant-hint.json — не позволяет повторно показать обучающий текст помощника.
    /// </summary>
    public static class SaveSlotAssistantHint
    {
        public const string Extension = ".assistant-hint.json";

        /// <summary>
        /// A blank slot id gives an empty path. TrySave then fails inside its try block and reports
        /// the exception message, while TryLoad and TryDelete check for the empty path first.
        /// </summary>
        public static string GetPath(string slotId)
        {
            if (string.IsNullOrWhiteSpace(slotId))
                return string.Empty;
            return Path.Combine(LoadGameSaveBrowser.DirectoryPath, SaveFileStorage.NormalizeSlotId(slotId) + Extension);
        }

        public static bool TrySave(string slotId, AssistantDayHintSaveSnapshot snapshot, out string error)
        {
            error = null;
            if (snapshot == null)
            {
                error = "Нет данных подсказки помощника.";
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
        /// Any read or JSON parse exception comes back as the error text instead of being thrown.
        /// </summary>
        public static bool TryLoad(string slotId, out AssistantDayHintSaveSnapshot snapshot, out string error)
        {
            snapshot = null;
            error = null;
            var path = GetPath(slotId);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                error = "Файл подсказки помощника не найден.";
                return false;
            }

            try
            {
                snapshot = JsonUtility.FromJson<AssistantDayHintSaveSnapshot>(File.ReadAllText(path));
                if (snapshot == null)
                {
                    error = "Пустые данные подсказки помощника.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A missing file is not an error, and a failed delete is only logged as a warning.
        /// </summary>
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
                Debug.LogWarning($"[LoadGame] Не удалили подсказку помощника: {ex.Message}");
            }
        }

        /// <summary>
        /// Захват состояния подсказки с AssistantDayHintService.
        /// </summary>
        public static bool TryCaptureFromScene(string slotId, out string error)
        {
            error = null;
            var service = UnityEngine.Object.FindFirstObjectByType<AssistantDayHintService>();
            if (service == null)
                return TrySave(slotId, new AssistantDayHintSaveSnapshot(), out error);
            return TrySave(slotId, service.CaptureState(), out error);
        }

        /// <summary>Вызывается после загрузки уровня в AssistantDayHintService.</summary>
        public static bool TryRestoreToScene(string slotId, out string error)
        {
            if (!TryLoad(slotId, out var snapshot, out error))
                return false;

            // Inactive objects are searched too, but the state is applied only when the service
            // found is active and enabled. Otherwise the snapshot is dropped and true is still
            // returned.
            var service = UnityEngine.Object.FindFirstObjectByType<AssistantDayHintService>(
                FindObjectsInactive.Include);
            if (service != null && service.isActiveAndEnabled)
                service.ApplySaveState(snapshot);

            return true;
        }
    }
}
