using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Одноразовое обучение стола лаборатории. Сохраняет факт прохождения;
    /// пропуск тоже считается пройденным.
    /// </summary>
    public static class LabTutorialProgress
    {
        /// <summary>
        /// The value 1 means finished or skipped; a missing key reads as 0, so the tutorial shows
        /// again.
        /// </summary>
        private const string KeyCompleted = "ralvelia_lab_tutorial_completed";

        public static bool IsCompleted => PlayerPrefs.GetInt(KeyCompleted, 0) == 1;

        public static bool SuppressUpkeep { get; set; }

        public static void MarkCompleted()
        {
            // Returning early when the key is already set avoids a redundant disk write through
            // Save.
            if (PlayerPrefs.GetInt(KeyCompleted, 0) == 1) return;
            PlayerPrefs.SetInt(KeyCompleted, 1);
            PlayerPrefs.Save();
        }

        /// <summary>Пропуск тоже считается пройденным — не показываем повторно.</summary>
        public static void MarkSkipped() => MarkCompleted();

        /// <summary>Новая игра / сброс прогресса — показать обучение снова.</summary>
        public static void ResetForNewGame()
        {
            // Returns early when nothing is stored, so a new game with no progress does not write
            // prefs.
            if (PlayerPrefs.GetInt(KeyCompleted, 0) == 0) return;
            PlayerPrefs.DeleteKey(KeyCompleted);
            PlayerPrefs.Save();
        }
    }
}
