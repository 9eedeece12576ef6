/*
 * Scans the Saves folder under Application.persistentDataPath for slot files and turns each
 * readable one into a LoadGameSlotInfo for the load screen. ListSlots filters file names with
 * IsMainSaveFile, parses each file with TryReadSlot and sorts the results newest first.
 * HasAnySaves applies only the name filter. TryDelete removes a slot's main file, its .bak and
 * .tmp copies, and its sidecar files by slot id. The two Format methods turn stored play time and
 * save time into display strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Landenia.Saving;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Reads JSON saves from persistentDataPath/Saves for the Load Game screen.
    /// Play-time and the right-hand stat are taken from save content:
    ///   • stat = Employees.Items.Count when > 0, otherwise Economy.PrestigePoints
    ///   • play time = save metadata PlaytimeSeconds
    /// </summary>
    public static class LoadGameSaveBrowser
    {
        private const string SavesFolderName = "Saves";
        private const string SaveExtension = ".json";

        /// <summary>
        /// Computed anew on each access from the persistent data path.
        /// </summary>
        public static string DirectoryPath => Path.Combine(Application.persistentDataPath, SavesFolderName);

        /// <summary>
        /// Only file names are checked, so this can be true while ListSlots returns nothing, for
        /// example when every file fails to parse or has another SaveVersion.
        /// </summary>
        public static bool HasAnySaves()
        {
            var dir = DirectoryPath;
            if (!Directory.Exists(dir))
            {
                return false;
            }

            var files = Directory.GetFiles(dir, "*" + SaveExtension);
            if (files == null)
            {
                return false;
            }

            for (int i = 0; i < files.Length; i++)
            {
                if (IsMainSaveFile(files[i]))
                {
                    return true;
                }
            }

            return false;
        }

        public static List<LoadGameSlotInfo> ListSlots()
        {
            var list = new List<LoadGameSlotInfo>();
            var dir = DirectoryPath;
            if (!Directory.Exists(dir))
            {
                return list;
            }

            var files = Directory.GetFiles(dir, "*" + SaveExtension);
            for (int i = 0; i < files.Length; i++)
            {
                if (!IsMainSaveFile(files[i]))
                {
                    continue;
                }

                // Files that can't be read or don't match are skipped. Read errors are only
                // logged.
                if (TryReadSlot(files[i], out var info))
                {
                    list.Add(info);
                }
            }

            // The comparison is reversed, so the newest save comes first.
            list.Sort((a, b) => b.SavedAtLocal.CompareTo(a.SavedAtLocal));
            return list;
        }

        /// <summary>
        /// Main save slots are single JSON files. Sidecar files are skipped.
        /// </summary>
        private static bool IsMainSaveFile(string path)
        {
            var name = Path.GetFileName(path);
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // Names ending in a sidecar extension are rejected before the final extension check.
            if (name.EndsWith(SaveSlotCamera.Extension, System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (name.EndsWith(SaveSlotCultist.Extension, System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (name.EndsWith(SaveSlotAssistantHint.Extension, System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return name.EndsWith(SaveExtension, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Files that don't exist are not errors. Any exception stops the remaining steps and
        /// returns false with its message, and files removed before it stay removed.
        /// </summary>
        public static bool TryDelete(LoadGameSlotInfo slot, out string error)
        {
            error = null;
            if (slot == null || string.IsNullOrWhiteSpace(slot.FilePath))
            {
                error = "Слот не найден.";
                return false;
            }

            try
            {
                if (File.Exists(slot.FilePath))
                {
                    File.Delete(slot.FilePath);
                }

                var bak = slot.FilePath + ".bak";
                if (File.Exists(bak))
                {
                    File.Delete(bak);
                }

                var tmp = slot.FilePath + ".tmp";
                if (File.Exists(tmp))
                {
                    File.Delete(tmp);
                }

                SaveSlotThumbnail.TryDelete(slot.SlotId);
                SaveSlotCamera.TryDelete(slot.SlotId);
                SaveSlotCultist.TryDelete(slot.SlotId);
                SaveSlotAssistantHint.TryDelete(slot.SlotId);
                SaveSlotThumbnail.Dispose(slot);
                return true;
            }
            catch (Exception ex)
            {
                error = "Не удалось удалить: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Counts whole minutes only and drops seconds and fractions. 3725 s shows as 1 h 2 min,
        /// while 59 s shows as 0 min. Negative, NaN and infinite values also give zero minutes.
        /// </summary>
        public static string FormatPlaytime(double seconds)
        {
            if (seconds < 0d || double.IsNaN(seconds) || double.IsInfinity(seconds))
            {
                return "0м";
            }

            int total = Mathf.Max(0, (int)seconds);
            int h = total / 3600;
            int m = (total % 3600) / 60;
            if (h > 0)
            {
                return string.Format("{0}ч {1}м", h, m);
            }

            return string.Format("{0}м", m);
        }

        public static string FormatSavedAt(DateTime local)
        {
            // Invariant culture keeps English month abbreviations and a 12-hour clock with AM/PM,
            // whatever the system locale is.
            return local.ToString("MMM d, yyyy, h:mm tt", CultureInfo.InvariantCulture);
        }

        private static bool TryReadSlot(string path, out LoadGameSlotInfo info)
        {
            info = null;
            try
            {
                var json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return false;
                }

                var data = JsonUtility.FromJson<SaveGameData>(json);
                // Only files that SaveFileStorage can load are listed: metadata present and the
                // current SaveVersion.
                if (data?.Metadata == null || data.Metadata.SaveVersion != SaveGameData.CurrentVersion)
                {
                    return false;
                }

                // A blank slot id falls back to the file name without its extension. TryDelete and
                // the thumbnail lookup then use that id.
                var slotId = string.IsNullOrWhiteSpace(data.Metadata.SlotId)
                    ? Path.GetFileNameWithoutExtension(path)
                    : data.Metadata.SlotId;

                var saved = ParseUtcOrFileTime(data.Metadata.SavedAtUtc, path);
                // Autosaves are recognised only by a substring in the slot id, ignoring case.
                bool auto = slotId.IndexOf("autosave", StringComparison.OrdinalIgnoreCase) >= 0
                            || slotId.IndexOf("авто", StringComparison.OrdinalIgnoreCase) >= 0;

                // The stat shows the employee count when it is positive, otherwise prestige: 0
                // employees and 250 prestige give 250.
                int stat = data.Employees?.Items != null ? data.Employees.Items.Count : 0;
                int prestige = data.Economy != null ? data.Economy.PrestigePoints : 0;

                // RegionLabel falls back to a fixed label when the scene name is blank, while
                // SceneName becomes empty instead of null.
                info = new LoadGameSlotInfo
                {
                    SlotId = slotId,
                    DisplayName = Path.GetFileName(path),
                    RegionLabel = string.IsNullOrWhiteSpace(data.Metadata.SceneName)
                        ? "EVILAB"
                        : data.Metadata.SceneName,
                    SceneName = data.Metadata.SceneName ?? string.Empty,
                    FilePath = path,
                    SavedAtLocal = saved,
                    PlaytimeSeconds = data.Metadata.PlaytimeSeconds,
                    StatValue = stat > 0 ? stat : prestige,
                    IsAutosave = auto,
                    HasThumbnail = false,
                };

                // The thumbnail fields are filled only when a thumbnail loads for this slot id.
                if (SaveSlotThumbnail.TryLoadSprite(slotId, out var sprite, out var tex))
                {
                    info.Thumbnail = sprite;
                    info.ThumbnailTexture = tex;
                    info.HasThumbnail = true;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any read or parse exception logs the path and skips the file.
                Debug.LogWarning("[LoadGame] Не прочитан файл " + path + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// RoundtripKind keeps a trailing Z or offset, and ToLocalTime converts the result. A
        /// string with no zone is treated as UTC by ToLocalTime. Without a parsable string, the
        /// file's last write time is used, or the current time if even that fails.
        /// </summary>
        private static DateTime ParseUtcOrFileTime(string utc, string path)
        {
            if (!string.IsNullOrWhiteSpace(utc)
                && DateTime.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var u))
            {
                return u.ToLocalTime();
            }

            try
            {
                return File.GetLastWriteTime(path);
            }
            catch
            {
                return DateTime.Now;
            }
        }
    }

    /// <summary>
    /// Display and file data for one save slot. TryReadSlot fills it, the slot cards receive it,
    /// and it is handed back to the panel's load and delete handlers.
    /// </summary>
    public sealed class LoadGameSlotInfo
    {
        public string SlotId;
        public string DisplayName;
        public string RegionLabel;
        public string SceneName;
        public string FilePath;
        public DateTime SavedAtLocal;
        public double PlaytimeSeconds;
        public int StatValue;
        public bool IsAutosave;
        public bool HasThumbnail;
        public Sprite Thumbnail;
        public Texture2D ThumbnailTexture;
    }
}
