/*
 * Stores each save slot as a JSON file in one directory, next to a .bak backup and a .tmp side
 * file built from the same slot path. TrySave stamps the metadata and writes the JSON to the
 * temporary file. It then either replaces the main file, keeping the old one as backup, or moves
 * the temporary file into place. TryLoad reads the main file first and falls back to the backup.
 * Every public call sends the slot ID through NormalizeSlotId before building paths, so the same
 * slot always resolves to the same three files. Failures come back as a false result with an error
 * string.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Landenia.Saving
{
    /// <summary>
    /// Безопасное локальное хранилище JSON-сохранений.
    /// Основной файл не перезаписывается напрямую, чтобы сбой записи не
    /// разрушил единственное сохранение игрока.
    /// </summary>
    public sealed class SaveFileStorage
    {
        private const string SavesFolderName = "Saves";
        private const string SaveExtension = ".json";
        private const string BackupExtension = ".bak";
        private const string TemporaryExtension = ".tmp";
        private static readonly UTF8Encoding Utf8WithoutBom = new(false);

        public string DirectoryPath { get; }

        public SaveFileStorage(string directoryPath = null)
        {
            // A null or whitespace argument selects a "Saves" folder under
            // Application.persistentDataPath; any other string is used as given.
            DirectoryPath = string.IsNullOrWhiteSpace(directoryPath)
                ? Path.Combine(Application.persistentDataPath, SavesFolderName)
                : directoryPath;
        }

        public bool HasSave(string slotId)
        {
            // An unusable slot ID returns false without touching the disk.
            return TryGetPaths(slotId, out string mainPath,
                out string _, out string _) &&
                   File.Exists(mainPath);
        }

        public bool TrySave(string slotId, SaveGameData data, out string error)
        {
            error = string.Empty;

            if (data == null)
            {
                error = "Нет данных для сохранения.";
                return false;
            }

            if (!TryGetPaths(slotId, out string mainPath,
                    out string backupPath, out string temporaryPath))
            {
                error = "Некорректный ID слота сохранения.";
                return false;
            }

            // The metadata below is written into the caller's object before any file I/O, so these
            // changes remain even if the write later fails.
            data.NormalizeAfterLoad();

            // The "O" round-trip format gives ISO 8601 text. CreatedAtUtc is filled only when
            // empty, so the first save sets both stamps to the same value and later saves keep the
            // creation time.
            string savedAtUtc = DateTime.UtcNow.ToString("O");
            // TryLoadFromPath and the load list accept only this version.
            data.Metadata.SaveVersion = SaveGameData.CurrentVersion;
            data.Metadata.SlotId = NormalizeSlotId(slotId);
            data.Metadata.SavedAtUtc = savedAtUtc;
            if (string.IsNullOrWhiteSpace(data.Metadata.CreatedAtUtc))
                data.Metadata.CreatedAtUtc = savedAtUtc;

            try
            {
                Directory.CreateDirectory(DirectoryPath);
                string json = JsonUtility.ToJson(data, true);
                // Only the temporary file is written here, so an interrupted write leaves the
                // existing main file as it was.
                File.WriteAllText(temporaryPath, json, Utf8WithoutBom);

                // A slot's first save is a plain move, so no .bak file exists until the slot is
                // saved a second time.
                if (File.Exists(mainPath))
                {
                    ReplaceExistingFile(temporaryPath, mainPath, backupPath);
                }
                else
                {
                    File.Move(temporaryPath, mainPath);
                }

                return true;
            }
            catch (Exception ex)
            {
                error = "Не удалось записать сохранение: " + ex.Message;
                // Cleanup is best-effort and cannot overwrite the error message set just above.
                TryDeleteTemporaryFile(temporaryPath);
                return false;
            }
        }

        public bool TryLoad(string slotId, out SaveGameData data,
            out bool loadedFromBackup, out string error)
        {
            data = null;
            loadedFromBackup = false;
            error = string.Empty;

            if (!TryGetPaths(slotId, out string mainPath,
                    out string backupPath, out _))
            {
                error = "Некорректный ID слота сохранения.";
                return false;
            }

            // mainError is only reported if the backup also fails.
            if (TryLoadFromPath(mainPath, out data, out string mainError))
                return true;

            // The backup holds the file that the latest save replaced, so a successful fallback
            // returns data from one save earlier.
            if (TryLoadFromPath(backupPath, out data, out string backupError))
            {
                loadedFromBackup = true;
                return true;
            }

            // When neither file exists the caller gets a single "not found" message; otherwise the
            // reasons from both files are combined.
            error = File.Exists(mainPath) || File.Exists(backupPath)
                ? $"Основной файл: {mainError} Резервная копия: {backupError}"
                : "Сохранение не найдено.";
            return false;
        }

        /// <summary>
        /// Returns an empty string, never null, for a slot ID that normalizes to nothing.
        /// </summary>
        public string GetSavePath(string slotId)
        {
            return TryGetPaths(slotId, out string mainPath,
                out _, out _)
                ? mainPath
                : string.Empty;
        }

        private static bool TryLoadFromPath(string path,
            out SaveGameData data, out string error)
        {
            data = null;
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                error = "Файл не найден.";
                return false;
            }

            try
            {
                string json = File.ReadAllText(path, Utf8WithoutBom);
                if (string.IsNullOrWhiteSpace(json))
                {
                    error = "Файл пуст.";
                    return false;
                }

                data = JsonUtility.FromJson<SaveGameData>(json);
                // This one check covers both a null result from FromJson and a file that parsed
                // but has no metadata.
                if (data?.Metadata == null)
                {
                    data = null;
                    error = "В файле отсутствуют метаданные.";
                    return false;
                }

                // The version must match exactly, so older and newer files are both rejected. data
                // is cleared so the caller never receives a rejected object.
                if (data.Metadata.SaveVersion != SaveGameData.CurrentVersion)
                {
                    int version = data.Metadata.SaveVersion;
                    data = null;
                    error = $"Версия сохранения {version} не поддерживается. " +
                            $"Текущая версия: {SaveGameData.CurrentVersion}.";
                    return false;
                }

                // Normalization runs only on data that passed the version check.
                data.NormalizeAfterLoad();
                return true;
            }
            catch (Exception ex)
            {
                data = null;
                error = "Не удалось прочитать файл: " + ex.Message;
                return false;
            }
        }

        private static void ReplaceExistingFile(string temporaryPath,
            string mainPath, string backupPath)
        {
            try
            {
                // File.Replace атомарно меняет файлы и оставляет предыдущую
                // версию в backup-файле. На платформах без этой поддержки
                // используем копирование со старым резервом.
                File.Replace(temporaryPath, mainPath, backupPath);
            }
            catch (PlatformNotSupportedException)
            {
                // The fallback first copies the old main file to the backup and only then
                // overwrites the main file. If the process stops between these separate steps, the
                // previous save is still in the backup.
                File.Copy(mainPath, backupPath, true);
                File.Copy(temporaryPath, mainPath, true);
                File.Delete(temporaryPath);
            }
        }

        /// <summary>
        /// Example: slot "Slot 1" normalizes to "Slot_1" and gives DirectoryPath/Slot_1.json,
        /// Slot_1.json.bak and Slot_1.json.tmp.
        /// </summary>
        private bool TryGetPaths(string slotId,
            out string mainPath,
            out string backupPath,
            out string temporaryPath)
        {
            string normalizedSlotId = NormalizeSlotId(slotId);
            // Only a null, empty or whitespace-only slot ID normalizes to an empty string; any
            // other input keeps at least one character.
            if (string.IsNullOrWhiteSpace(normalizedSlotId))
            {
                mainPath = string.Empty;
                backupPath = string.Empty;
                temporaryPath = string.Empty;
                return false;
            }

            mainPath = Path.Combine(DirectoryPath,
                normalizedSlotId + SaveExtension);
            backupPath = mainPath + BackupExtension;
            temporaryPath = mainPath + TemporaryExtension;
            return true;
        }

        /// <summary>
        /// The file-name form of a slot id; the side files of a slot use it as well.
        /// </summary>
        public static string NormalizeSlotId(string slotId)
        {
            // Trims the ID, keeps letters (Unicode letters too), digits, '-' and '_', and turns
            // every other character into '_'. Example: " my save! " becomes "my_save_". Different
            // IDs can share a file: "a b" and "a.b" both become "a_b".
            if (string.IsNullOrWhiteSpace(slotId))
                return string.Empty;

            StringBuilder safeId = new();
            string trimmed = slotId.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                    safeId.Append(c);
                else
                    safeId.Append('_');
            }

            return safeId.ToString();
        }

        private static void TryDeleteTemporaryFile(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // Временный файл будет перезаписан или удалён при следующей
                // попытке сохранения. Не гасим исходную ошибку записи.
            }
        }
    }
}
