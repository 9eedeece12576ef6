/*
 * Persists a cursor-confinement preference in PlayerPrefs and maps it onto Unity's cursor lock
 * state; setting it saves at once and raises Changed, but only Apply touches the cursor.
 */
using UnityEngine;

namespace RAID.Ralvelia
{
    public static class GameplaySettings
    {
        private const string KeyLockCursor = "ralvelia.gameplay.lockCursor";

        public static event System.Action Changed;

        public static bool LockCursorInWindow
        {
            get { return PlayerPrefs.GetInt(KeyLockCursor, 0) == 1; }
            set { SetBool(KeyLockCursor, value); }
        }

        public static void Apply()
        {
            Cursor.lockState = LockCursorInWindow ? CursorLockMode.Confined : CursorLockMode.None;
        }

        private static void SetBool(string key, bool value)
        {
            int encoded = value ? 1 : 0;
            // Using int.MinValue as the fallback means a missing key never equals 0 or 1, so the
            // first assignment is always written, even when it matches the getter's default.
            if (PlayerPrefs.GetInt(key, int.MinValue) == encoded)
                return;

            PlayerPrefs.SetInt(key, encoded);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }
    }
}
