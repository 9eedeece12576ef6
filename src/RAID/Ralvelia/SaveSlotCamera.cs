/*
 * Saves and restores the strategy camera's position, yaw, distance and offset direction for a save
 * slot as a JSON file in the saves directory. Capture asks the StrategyCameraController in the
 * scene for its state, and restore hands the loaded snapshot back to it. Unlike the assistant hint
 * and cultist files, a missing camera makes both calls report an error, and capture then writes
 * nothing.
 */
using System;
using System.IO;
using Landenia.Saving;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Снимок позиции/дистанции ground-камеры для сохранения слота.
    /// </summary>
    [Serializable]
    public sealed class CameraSaveSnapshot
    {
        /// <summary>
        /// JsonUtility writes public fields only, so the file holds these plain floats. Position
        /// and OffsetDir just pack and unpack them and add nothing to the JSON.
        /// </summary>
        public float PosX;
        public float PosY;
        public float PosZ;
        public float Yaw;
        public float Distance;
        public float DirX;
        public float DirY;
        public float DirZ;

        public Vector3 Position
        {
            get { return new Vector3(PosX, PosY, PosZ); }
            set { PosX = value.x; PosY = value.y; PosZ = value.z; }
        }

        public Vector3 OffsetDir
        {
            get { return new Vector3(DirX, DirY, DirZ); }
            set { DirX = value.x; DirY = value.y; DirZ = value.z; }
        }
    }

    /// <summary>
    /// Файл *.camera.json рядом с именем слота.
    /// </summary>
    public static class SaveSlotCamera
    {
        public const string Extension = ".camera.json";

        public static string GetPath(string slotId)
        {
            if (string.IsNullOrWhiteSpace(slotId))
                return string.Empty;
            // Saves and their companion files share one directory, with a file name of the slot id
            // normalised as for the main file plus extension, for example "base_1.camera.json".
            return Path.Combine(LoadGameSaveBrowser.DirectoryPath, SaveFileStorage.NormalizeSlotId(slotId) + Extension);
        }

        /// <summary>
        /// Creates the saves directory if needed and overwrites any existing camera file for the
        /// slot. Any exception becomes the error text.
        /// </summary>
        public static bool TrySave(string slotId, CameraSaveSnapshot snapshot, out string error)
        {
            error = null;
            if (snapshot == null)
            {
                error = "Нет данных камеры.";
                return false;
            }

            try
            {
                Directory.CreateDirectory(LoadGameSaveBrowser.DirectoryPath);
                var json = JsonUtility.ToJson(snapshot, true);
                File.WriteAllText(GetPath(slotId), json);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns false with a message when the file is absent, when the JSON parses to null, or
        /// when reading throws.
        /// </summary>
        public static bool TryLoad(string slotId, out CameraSaveSnapshot snapshot, out string error)
        {
            snapshot = null;
            error = null;
            var path = GetPath(slotId);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                error = "Файл камеры не найден.";
                return false;
            }

            try
            {
                var json = File.ReadAllText(path);
                snapshot = JsonUtility.FromJson<CameraSaveSnapshot>(json);
                if (snapshot == null)
                {
                    error = "Пустые данные камеры.";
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
        /// A missing file is ignored, and a failed delete only produces a warning.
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
                Debug.LogWarning($"[LoadGame] Не удалили камеру: {ex.Message}");
            }
        }

        /// <summary>Берёт камеру из сцены.</summary>
        public static bool TryCaptureFromScene(string slotId, out string error)
        {
            error = null;
            var cam = UnityEngine.Object.FindFirstObjectByType<StrategyCameraController>();
            if (cam == null)
            {
                error = "Камера не найдена.";
                return false;
            }

            return TrySave(slotId, cam.CaptureState(), out error);
        }

        /// <summary>Вызывается после загрузки уровня.</summary>
        public static bool TryRestoreToScene(string slotId, out string error)
        {
            // Loading comes first, so a slot with no camera file fails here before the scene is
            // searched. This search uses the default lookup, which skips inactive objects.
            if (!TryLoad(slotId, out var snapshot, out error))
                return false;

            var cam = UnityEngine.Object.FindFirstObjectByType<StrategyCameraController>();
            if (cam == null)
            {
                error = "Камера не найдена.";
                return false;
            }

            cam.RestoreState(snapshot);
            return true;
        }
    }
}
