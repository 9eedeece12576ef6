// Stand-in for UnityEngine.Screen, Resolution, RefreshRate, FullScreenMode, Cursor, CursorLockMode and QualitySettings.
using System;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    [Serializable]
    public struct RefreshRate : IEquatable<RefreshRate>
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0.0 : (double)numerator / denominator;
        public bool Equals(RefreshRate other) => value == other.value;
        public override bool Equals(object obj) => obj is RefreshRate r && Equals(r);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public override string ToString() => string.Format("{0} x {1} @ {2}Hz", width, height, refreshRateRatio);
    }

    /// <summary>The window; the host sets width/height (default 1920x1080, Unity screen space starts bottom-left).</summary>
    public static class Screen
    {
        static readonly RefreshRate s_Hz60 = new RefreshRate { numerator = 60, denominator = 1 };
        static readonly (int w, int h)[] s_Sizes = { (1280, 720), (1366, 768), (1600, 900), (1920, 1080), (2560, 1440) };

        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        /// <summary>
        /// This is a fixed list of sizes, all at 60 Hz; Unity lists the modes the display supports.
        /// </summary>
        public static Resolution[] resolutions
        {
            get
            {
                var list = new Resolution[s_Sizes.Length];
                for (int i = 0; i < list.Length; i++) list[i] = new Resolution { width = s_Sizes[i].w, height = s_Sizes[i].h, refreshRateRatio = s_Hz60 };
                return list;
            }
        }

        /// <summary>
        /// Width, height and mode change at once and the preferred refresh rate is ignored; Unity
        /// applies a resolution switch only when the current frame has finished.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate)
        {
            Screen.width = Math.Max(1, width);
            Screen.height = Math.Max(1, height);
            fullScreenMode = fullscreenMode;
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class QualitySettings
    {
        static int s_Level = 5;
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        /// <summary>
        /// The level is only clamped and stored, and applyExpensiveChanges is ignored.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => s_Level = Mathf.Clamp(index, 0, names.Length - 1);
        public static int vSyncCount { get; set; } = 1;
    }
}
