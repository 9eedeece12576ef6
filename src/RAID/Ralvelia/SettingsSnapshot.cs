using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Снапшот всех настроек, чтобы можно было откатиться к ним.
    /// </summary>
    public sealed class SettingsSnapshot
    {
        /// <summary>
        /// <c>LockCursorInWindow</c> — геймплейное, остальные — графические и звуковые.
        /// </summary>
        public bool LockCursorInWindow;

        /// <summary>
        /// Режим экрана.
        /// </summary>
        public GraphicsSettings.ScreenModeOption ScreenMode;

        /// <summary>
        /// Индекс разрешения.
        /// </summary>
        public int ResolutionIndex;

        /// <summary>
        /// Вертикальная синхронизация.
        /// </summary>
        public bool VSync;

        /// <summary>
        /// Лимит кадров в секунду.
        /// </summary>
        public int MaxFps;

        /// <summary>
        /// Качество рендеринга.
        /// </summary>
        public int QualityLevel;

        /// <summary>
        /// Общая громкость.
        /// </summary>
        public float MasterVolume;

        /// <summary>
        /// Громкость музыки.
        /// </summary>
        public float MusicVolume;

        /// <summary>
        /// Громкость SFX.
        /// </summary>
        public float SfxVolume;

        /// <summary>
        /// Громкость интерфейса.
        /// </summary>
        public float UiVolume;

        /// <summary>
        /// Громкость голосов.
        /// </summary>
        public float VoiceVolume;

        /// <summary>
        /// Захватывает текущие настройки видео, аудио и геймплея.
        /// </summary>
        public static SettingsSnapshot Capture()
        {
            // Reads the live static settings at call time, so a snapshot reflects whatever was
            // applied before this call.
            return new SettingsSnapshot
            {
                LockCursorInWindow = GameplaySettings.LockCursorInWindow,
                ScreenMode = GraphicsSettings.ScreenMode,
                ResolutionIndex = GraphicsSettings.ResolutionIndex,
                VSync = GraphicsSettings.VSync,
                MaxFps = GraphicsSettings.MaxFps,
                QualityLevel = GraphicsSettings.QualityLevel,
                MasterVolume = AudioVolumeSettings.Master,
                MusicVolume = AudioVolumeSettings.Music,
                SfxVolume = AudioVolumeSettings.Sfx,
                UiVolume = AudioVolumeSettings.Ui,
                VoiceVolume = AudioVolumeSettings.Voice,
            };
        }

        /// <summary>
        /// Восстанавливает сохранённые настройки видео, аудио и геймплея.
        /// </summary>
        public void Restore()
        {
            // Writes each value back through its property, so any side effects of those setters
            // run on restore as well.
            GameplaySettings.LockCursorInWindow = LockCursorInWindow;

            GraphicsSettings.ScreenMode = ScreenMode;
            GraphicsSettings.ResolutionIndex = ResolutionIndex;
            GraphicsSettings.VSync = VSync;
            GraphicsSettings.MaxFps = MaxFps;
            GraphicsSettings.QualityLevel = QualityLevel;

            AudioVolumeSettings.Master = MasterVolume;
            AudioVolumeSettings.Music = MusicVolume;
            AudioVolumeSettings.Sfx = SfxVolume;
            AudioVolumeSettings.Ui = UiVolume;
            AudioVolumeSettings.Voice = VoiceVolume;
        }

        /// <summary>
        /// Проверяет, совпадает ли повторный снимок настроек со снапшотом.
        /// </summary>
        /// <returns>
        /// <c>true</c>, если текущие настройки уже совпадают с сохранёнными.
        /// </returns>
        public bool MatchesCurrent()
        {
            // Compares against a fresh capture instead of caching one, so changes made after this
            // snapshot was taken are seen.
            SettingsSnapshot current = Capture();

            if (LockCursorInWindow != current.LockCursorInWindow)
            {
                return false;
            }

            // Discrete settings are compared exactly; only the float volumes below use a
            // tolerance.
            if (ScreenMode != current.ScreenMode)
            {
                return false;
            }

            if (ResolutionIndex != current.ResolutionIndex)
            {
                return false;
            }

            if (VSync != current.VSync)
            {
                return false;
            }

            if (MaxFps != current.MaxFps)
            {
                return false;
            }

            if (QualityLevel != current.QualityLevel)
            {
                return false;
            }

            // Mathf.Approximately lets a volume that went through float arithmetic still count as
            // unchanged, so tiny rounding noise does not mark settings as modified.
            if (!Mathf.Approximately(MasterVolume, current.MasterVolume))
            {
                return false;
            }

            if (!Mathf.Approximately(MusicVolume, current.MusicVolume))
            {
                return false;
            }

            if (!Mathf.Approximately(SfxVolume, current.SfxVolume))
            {
                return false;
            }

            if (!Mathf.Approximately(UiVolume, current.UiVolume))
            {
                return false;
            }

            if (!Mathf.Approximately(VoiceVolume, current.VoiceVolume))
            {
                return false;
            }

            return true;
        }
    }
}
