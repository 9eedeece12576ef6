using UnityEngine;
using UnityEngine.SceneManagement;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Применяет сохранённые настройки до загрузки первой сцены.
    /// </summary>
    public static class SettingsSceneBootstrap
    {
        /// <summary>
        /// Применяет геймплейные настройки в любом варианте, и графику —
        /// только если сейчас не MainMenu.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Bootstrap()
        {
            // Gameplay settings are applied on every start; graphics are skipped while the active
            // scene is the one named "MainMenu".
            GameplaySettings.Apply();

            if (SceneManager.GetActiveScene().name != "MainMenu")
            {
                GraphicsSettings.Apply();
            }
        }
    }
}
