/*
 * Keeps display preferences (screen mode, resolution index, vsync, frame cap, quality level) in
 * PlayerPrefs and pushes them to the engine. Each property setter clamps or snaps its value, then
 * goes through SetInt, which writes and saves only on a real change and raises Changed. Nothing
 * reaches the screen or QualitySettings until Apply runs, so callers set values first and then
 * call Apply. The label helpers turn stored values into display text for a settings UI.
 */
using System;
using UnityEngine;

namespace RAID.Ralvelia
{
    public static class GraphicsSettings
    {
        public enum ScreenModeOption
        {
            Windowed,
            Fullscreen,
            Borderless
        }

        /// <summary>
        /// A 0 entry means no frame cap; Apply turns it into a targetFrameRate of -1.
        /// </summary>
        public static readonly int[] MaxFpsOptions = { 30, 60, 120, 0 };

        private const string KeyScreenMode = "ralvelia.graphics.screenMode";
        private const string KeyResolution = "ralvelia.graphics.resolution";
        private const string KeyVSync = "ralvelia.graphics.vsync";
        private const string KeyMaxFps = "ralvelia.graphics.maxFps";
        private const string KeyQuality = "ralvelia.graphics.quality";

        public static event Action Changed;

        public static ScreenModeOption ScreenMode
        {
            get { return (ScreenModeOption)PlayerPrefs.GetInt(KeyScreenMode, (int)ScreenModeOption.Windowed); }
            set { SetInt(KeyScreenMode, (int)value); }
        }

        public static int ResolutionIndex
        {
            get
            {
                // A stored index is used only while it still fits the current resolution list;
                // otherwise the current screen size is looked up.
                int stored = PlayerPrefs.GetInt(KeyResolution, -1);
                if (stored >= 0 && stored < Screen.resolutions.Length)
                    return stored;

                return FindCurrentResolutionIndex();
            }
            // Math.Max keeps the upper bound at 0 when the list is empty, so Clamp never gets max
            // below min.
            set { SetInt(KeyResolution, Mathf.Clamp(value, 0, Math.Max(0, Screen.resolutions.Length - 1))); }
        }

        public static bool VSync
        {
            get { return PlayerPrefs.GetInt(KeyVSync, 1) == 1; }
            set { SetBool(KeyVSync, value); }
        }

        public static int MaxFps
        {
            get { return PlayerPrefs.GetInt(KeyMaxFps, 60); }
            // Values not in MaxFpsOptions are not rounded to the nearest option: 45 becomes 30,
            // the first entry.
            set { SetInt(KeyMaxFps, SnapToOption(value, MaxFpsOptions)); }
        }

        public static int QualityLevel
        {
            get { return PlayerPrefs.GetInt(KeyQuality, QualitySettings.names.Length - 1); }
            set { SetInt(KeyQuality, Mathf.Clamp(value, 0, Math.Max(0, QualitySettings.names.Length - 1))); }
        }

        public static void ResetToDefaults()
        {
            ScreenMode = ScreenModeOption.Windowed;
            // Each assignment may raise Changed on its own before the explicit Invoke below.
            ResolutionIndex = FindCurrentResolutionIndex();
            VSync = true;
            MaxFps = 60;
            QualityLevel = Mathf.Max(0, QualitySettings.names.Length - 1);
            Changed?.Invoke();
            Apply();
        }

        public static void Apply()
        {
            var resolutions = Screen.resolutions;
            var mode = ScreenMode == ScreenModeOption.Fullscreen
                ? FullScreenMode.ExclusiveFullScreen
                : ScreenMode == ScreenModeOption.Borderless
                    ? FullScreenMode.FullScreenWindow
                    : FullScreenMode.Windowed;

            // With at least one resolution, the ResolutionIndex getter only returns a valid index
            // (a stored in-range value, a match, or the last entry), so the lookup cannot go out
            // of range.
            if (resolutions.Length > 0)
            {
                var resolution = resolutions[ResolutionIndex];
                Screen.SetResolution(resolution.width, resolution.height, mode, resolution.refreshRateRatio);
            }
            QualitySettings.SetQualityLevel(QualityLevel, true);
            QualitySettings.vSyncCount = VSync ? 1 : 0;
            // Example: MaxFps 120 gives targetFrameRate 120; MaxFps 0 gives -1.
            Application.targetFrameRate = MaxFps <= 0 ? -1 : MaxFps;
        }

        public static string ScreenModeLabel(ScreenModeOption mode)
        {
            switch (mode)
            {
                case ScreenModeOption.Fullscreen:
                    return "Полный экран";
                case ScreenModeOption.Borderless:
                    return "Без рамки";
                default:
                    return "В окне";
            }
        }

        public static string ResolutionLabel(int index)
        {
            var resolutions = Screen.resolutions;
            if (index < 0 || index >= resolutions.Length)
                return "—";

            var resolution = resolutions[index];
            return $"{resolution.width}×{resolution.height}";
        }

        public static string MaxFpsLabel(int fps)
        {
            return fps > 0 ? fps.ToString() : "Без ограничения";
        }

        public static string QualityLabel(int index)
        {
            var names = QualitySettings.names;
            if (names.Length == 0)
                return "—";

            // Out-of-range indexes are clamped to the first or last quality name instead of
            // failing.
            return names[Mathf.Clamp(index, 0, names.Length - 1)];
        }

        public static string EnabledLabel(bool on)
        {
            return on ? "Включено" : "Отключено";
        }

        private static int FindCurrentResolutionIndex()
        {
            var resolutions = Screen.resolutions;
            if (resolutions.Length == 0)
                return 0;

            // Scanning backwards returns the last entry whose width and height match the screen;
            // with no match, the last entry is used.
            for (int i = resolutions.Length - 1; i >= 0; i--)
            {
                if (resolutions[i].width == Screen.width && resolutions[i].height == Screen.height)
                    return i;
            }

            return resolutions.Length - 1;
        }

        private static int SnapToOption(int value, int[] options)
        {
            for (int i = 0; i < options.Length; i++)
            {
                if (options[i] == value)
                    return value;
            }

            return options[0];
        }

        private static void SetInt(string key, int value)
        {
            // The int.MinValue fallback makes a missing key differ from any stored value here, so
            // first writes always go through.
            if (PlayerPrefs.GetInt(key, int.MinValue) == value)
                return;

            PlayerPrefs.SetInt(key, value);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        private static void SetBool(string key, bool value)
        {
            SetInt(key, value ? 1 : 0);
        }
    }
}
