// Stand-in for UnityEngine.Light, LightType, RenderSettings, FogMode and DynamicGI (plain holders; nothing renders).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
    }

    public static class DynamicGI
    {
        /// <summary>
        /// The body is empty here, so nothing is recomputed; in Unity this call updates the
        /// environment lighting after changes to the skybox or ambient settings.
        /// </summary>
        public static void UpdateEnvironment() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
}
