using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Загрузка сохранения выполняется после смены сцены (контроллеры ещё не созданы).
    /// </summary>
    public static class PendingSaveLoad
    {
        /// <summary>
        /// Stored in PlayerPrefs so the request outlives the scene change.
        /// </summary>
        private const string SlotKey = "RAID.Ralvelia.PendingSaveSlot";
        private const string SceneKey = "RAID.Ralvelia.PendingSaveScene";

        public static void Request(string slotId, string sceneName)
        {
            // Blank ids are ignored and leave any earlier request in place.
            if (string.IsNullOrWhiteSpace(slotId))
            {
                return;
            }

            PlayerPrefs.SetString(SlotKey, slotId.Trim());
            PlayerPrefs.SetString(SceneKey, sceneName ?? string.Empty);
            PlayerPrefs.Save();
            // The applier must exist before the scene switch to receive sceneLoaded.
            PendingSaveLoadApplier.EnsureExists();
        }

        /// <summary>
        /// Reads without removing, so the request stays until it is actually applied.
        /// </summary>
        public static bool TryPeek(out string slotId, out string sceneName)
        {
            slotId = PlayerPrefs.GetString(SlotKey, string.Empty);
            sceneName = PlayerPrefs.GetString(SceneKey, string.Empty);
            return !string.IsNullOrWhiteSpace(slotId);
        }

        /// <summary>
        /// Removes both keys only when a slot is present; the applier checks the scene key through
        /// TryPeek before consuming.
        /// </summary>
        public static bool TryConsume(out string slotId)
        {
            slotId = PlayerPrefs.GetString(SlotKey, string.Empty);
            if (string.IsNullOrWhiteSpace(slotId))
            {
                return false;
            }

            PlayerPrefs.DeleteKey(SlotKey);
            PlayerPrefs.DeleteKey(SceneKey);
            PlayerPrefs.Save();
            return true;
        }

        public static void Clear()
        {
            PlayerPrefs.DeleteKey(SlotKey);
            PlayerPrefs.DeleteKey(SceneKey);
            PlayerPrefs.Save();
        }
    }
}
