/*
 * Holds the settings for a day-night cycle: how long each of the four phases lasts, switches for
 * fog, skybox, volume post-processing and artificial lights, the four atmosphere presets, and an
 * emission colour. GetDuration and GetPreset map a DayPhase to its length and its preset, and
 * Validate clamps the stored values in place. AtmospherePresets supplies built-in values for each
 * phase, and its Lerp blends two presets field by field so a caller can move smoothly from one
 * phase's look to the next.
 */
using System;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Конфиг дня и ночи. По умолчанию все значения взяты из готовых пресетов
    /// (AtmospherePresets), чтобы можно было сразу заходить в Play и наблюдать цикл.
    /// </summary>
    [Serializable]
    public class DayNightConfig
    {
        [Header("Timing")]
        public bool autoAdvance = true;
        /// <summary>
        /// Phase lengths are read through GetDuration, which never returns less than 0.1, so a zero
        /// or negative value typed in the Inspector cannot give a phase of zero length. Validate
        /// writes that same floor back into these fields.
        /// </summary>
        public float morningDuration = 25f;
        public float dayDuration     = 50f;
        public float eveningDuration = 25f;
        public float nightDuration   = 40f;
        /// <summary>
        /// Left unset, this takes the enum's default value.
        /// </summary>
        public DayPhase startPhase;
        public bool showPhaseDebug;

        [Header("Environment")]
        public bool driveFog        = true;
        public bool driveSkybox     = true;
        public bool driveVolumePost = true;

        [Header("Atmosphere Presets")]
        public AtmospherePreset morning = AtmospherePresets.Morning;
        public AtmospherePreset day     = AtmospherePresets.Day;
        public AtmospherePreset evening = AtmospherePresets.Evening;
        public AtmospherePreset night   = AtmospherePresets.Night;

        [Header("Artificial Lights / Emission")]
        [Tooltip("Утро: выключить лампы и emission. Вечер: включить.")]
        public bool controlLightsAndEmission = true;
        /// <summary>
        /// Components above 1 are allowed by Color, so this colour is brighter than full white in
        /// its red and green channels.
        /// </summary>
        public Color emissionColor = new Color(2f, 1.4f, 0.4f, 1f);
        public bool useMaterialEmissionColor = true;

        /// <summary>
        /// Clamps on read and does not modify the stored field, so it stays correct even if
        /// Validate was never called.
        /// </summary>
        public float GetDuration(DayPhase phase)
        {
            switch (phase)
            {
                // Example: morningDuration = 0 gives Max(0.1, 0) = 0.1, and morningDuration = 25
                // is returned unchanged.
                case DayPhase.Morning: return Mathf.Max(0.1f, morningDuration);
                case DayPhase.Day:     return Mathf.Max(0.1f, dayDuration);
                case DayPhase.Evening: return Mathf.Max(0.1f, eveningDuration);
                case DayPhase.Night:   return Mathf.Max(0.1f, nightDuration);
                // Any value outside the four named phases, such as a cast integer, falls back to a
                // one-second length instead of throwing.
                default:               return 1f;
            }
        }

        /// <summary>
        /// Returns the stored preset field itself, not a blend, so callers that want a transition
        /// must pass two results to AtmospherePresets.Lerp.
        /// </summary>
        public AtmospherePreset GetPreset(DayPhase phase)
        {
            switch (phase)
            {
                case DayPhase.Morning: return morning;
                case DayPhase.Day:     return day;
                case DayPhase.Evening: return evening;
                case DayPhase.Night:   return night;
                // An unknown phase falls back to the day preset, so a caller always gets a preset
                // back.
                default:               return day;
            }
        }

        /// <summary>
        /// Unlike GetDuration, this rewrites the serialized fields, so the values stored in the
        /// asset change after it runs.
        /// </summary>
        public void Validate()
        {
            morningDuration = Mathf.Max(0.1f, morningDuration);
            dayDuration     = Mathf.Max(0.1f, dayDuration);
            eveningDuration = Mathf.Max(0.1f, eveningDuration);
            nightDuration   = Mathf.Max(0.1f, nightDuration);

            // A fully transparent emission colour is reset to alpha 1 while its RGB is kept, for
            // example (2, 1.4, 0.4, 0) becomes (2, 1.4, 0.4, 1).
            if (emissionColor.a <= 0f)
                emissionColor.a = 1f;
        }
    }

    /// <summary>
    /// Готовые пресеты атмосферы.
    /// </summary>
    public static class AtmospherePresets
    {
        /// <summary>
        /// Every access constructs a new preset, so changing the returned value does not affect
        /// later reads of Morning.
        /// </summary>
        public static AtmospherePreset Morning => new AtmospherePreset
        {
            sunColor   = new Color(0.92f, 0.82f, 0.68f),
            sunIntensity = 0.95f,
            sunEulerAngles = new Vector3(8f, -35f, 0f),
            ambientColor = new Color(0.48f, 0.46f, 0.42f),
            fogColor = new Color(0.55f, 0.52f, 0.46f),
            fogDensity = 0.0075f,
            skyTint = new Color(0.42f, 0.46f, 0.52f),
            horizonColor = new Color(0.72f, 0.62f, 0.5f),
            groundColor = new Color(0.28f, 0.26f, 0.24f),
            skyExposure = 0.88f,
            skyHaze = 1.15f,
            cloudColor = new Color(0.78f, 0.76f, 0.72f),
            cloudShadowColor = new Color(0.45f, 0.44f, 0.46f),
            cloudCoverage = 0.58f,
            cloudOpacity = 0.72f,
            postExposure = -0.04f,
            contrast = 8f,
            saturation = -10f,
            colorFilter = new Color(0.94f, 0.93f, 0.88f),
            whiteBalanceTemperature = 4f,
            whiteBalanceTint = 3f,
            bloomIntensity = 0.28f,
            bloomThreshold = 0.8f,
            vignetteIntensity = 0.28f
        };

        public static AtmospherePreset Day => new AtmospherePreset
        {
            sunColor = new Color(0.95f, 0.92f, 0.84f),
            sunIntensity = 1.15f,
            sunEulerAngles = new Vector3(52f, -35f, 0f),
            ambientColor = new Color(0.52f, 0.54f, 0.52f),
            fogColor = new Color(0.5f, 0.54f, 0.56f),
            fogDensity = 0.0045f,
            skyTint = new Color(0.4f, 0.5f, 0.58f),
            horizonColor = new Color(0.68f, 0.7f, 0.66f),
            groundColor = new Color(0.3f, 0.29f, 0.27f),
            skyExposure = 0.95f,
            skyHaze = 0.9f,
            cloudColor = new Color(0.82f, 0.84f, 0.86f),
            cloudShadowColor = new Color(0.48f, 0.5f, 0.54f),
            cloudCoverage = 0.5f,
            cloudOpacity = 0.68f,
            postExposure = 0f,
            contrast = 10f,
            saturation = -12f,
            colorFilter = new Color(0.9f, 0.92f, 0.9f),
            whiteBalanceTemperature = -4f,
            whiteBalanceTint = 4f,
            bloomIntensity = 0.22f,
            bloomThreshold = 0.86f,
            vignetteIntensity = 0.24f
        };

        public static AtmospherePreset Evening => new AtmospherePreset
        {
            sunColor = new Color(0.9f, 0.5f, 0.34f),
            sunIntensity = 0.7f,
            sunEulerAngles = new Vector3(6f, -35f, 0f),
            ambientColor = new Color(0.4f, 0.28f, 0.26f),
            fogColor = new Color(0.48f, 0.3f, 0.26f),
            fogDensity = 0.01f,
            skyTint = new Color(0.32f, 0.26f, 0.4f),
            horizonColor = new Color(0.72f, 0.4f, 0.3f),
            groundColor = new Color(0.2f, 0.14f, 0.12f),
            skyExposure = 0.7f,
            skyHaze = 1.3f,
            cloudColor = new Color(0.7f, 0.52f, 0.46f),
            cloudShadowColor = new Color(0.36f, 0.24f, 0.26f),
            cloudCoverage = 0.62f,
            cloudOpacity = 0.75f,
            postExposure = -0.12f,
            contrast = 12f,
            saturation = -6f,
            colorFilter = new Color(0.96f, 0.88f, 0.82f),
            whiteBalanceTemperature = 16f,
            whiteBalanceTint = 4f,
            bloomIntensity = 0.36f,
            bloomThreshold = 0.7f,
            vignetteIntensity = 0.34f
        };

        /// <summary>
        /// Night is the only built-in preset with a negative first Euler angle and the only one
        /// with a positive postExposure.
        /// </summary>
        public static AtmospherePreset Night => new AtmospherePreset
        {
            sunColor = new Color(0.55f, 0.62f, 0.82f),
            sunIntensity = 0.14f,
            sunEulerAngles = new Vector3(-50f, -35f, 0f),
            ambientColor = new Color(0.14f, 0.16f, 0.24f),
            fogColor = new Color(0.1f, 0.12f, 0.18f),
            fogDensity = 0.01f,
            skyTint = new Color(0.08f, 0.1f, 0.18f),
            horizonColor = new Color(0.16f, 0.16f, 0.26f),
            groundColor = new Color(0.05f, 0.06f, 0.09f),
            skyExposure = 0.45f,
            skyHaze = 0.7f,
            cloudColor = new Color(0.35f, 0.38f, 0.48f),
            cloudShadowColor = new Color(0.14f, 0.15f, 0.22f),
            cloudCoverage = 0.4f,
            cloudOpacity = 0.6f,
            postExposure = 0.12f,
            contrast = 14f,
            saturation = -16f,
            colorFilter = new Color(0.82f, 0.86f, 0.94f),
            whiteBalanceTemperature = -12f,
            whiteBalanceTint = 6f,
            bloomIntensity = 0.4f,
            bloomThreshold = 0.58f,
            vignetteIntensity = 0.4f
        };

        /// <summary>
        /// Interpolates every field linearly with the same t, so colours, intensities and angles
        /// all move together. Example: Morning to Day at t = 0.5 gives sunIntensity (0.95 + 1.15) /
        /// 2 = 1.05 and fogDensity (0.0075 + 0.0045) / 2 = 0.006.
        /// </summary>
        public static AtmospherePreset Lerp(AtmospherePreset a, AtmospherePreset b, float t)
        {
            // t is clamped first, so values outside 0..1 cannot extrapolate past either preset.
            // For example, t = 1.3 returns b's values and t = -0.2 returns a's.
            t = Mathf.Clamp01(t);
            // Sun angles blend per component with Vector3.Lerp, not as a rotation. Night to
            // Morning at t = 0.5 gives an x angle of (-50 + 8) / 2 = -21.
            return new AtmospherePreset
            {
                sunColor = Color.Lerp(a.sunColor, b.sunColor, t),
                sunIntensity = Mathf.Lerp(a.sunIntensity, b.sunIntensity, t),
                sunEulerAngles = Vector3.Lerp(a.sunEulerAngles, b.sunEulerAngles, t),
                ambientColor = Color.Lerp(a.ambientColor, b.ambientColor, t),
                fogColor = Color.Lerp(a.fogColor, b.fogColor, t),
                fogDensity = Mathf.Lerp(a.fogDensity, b.fogDensity, t),
                skyTint = Color.Lerp(a.skyTint, b.skyTint, t),
                horizonColor = Color.Lerp(a.horizonColor, b.horizonColor, t),
                groundColor = Color.Lerp(a.groundColor, b.groundColor, t),
                skyExposure = Mathf.Lerp(a.skyExposure, b.skyExposure, t),
                skyHaze = Mathf.Lerp(a.skyHaze, b.skyHaze, t),
                cloudColor = Color.Lerp(a.cloudColor, b.cloudColor, t),
                cloudShadowColor = Color.Lerp(a.cloudShadowColor, b.cloudShadowColor, t),
                cloudCoverage = Mathf.Lerp(a.cloudCoverage, b.cloudCoverage, t),
                cloudOpacity = Mathf.Lerp(a.cloudOpacity, b.cloudOpacity, t),
                postExposure = Mathf.Lerp(a.postExposure, b.postExposure, t),
                contrast = Mathf.Lerp(a.contrast, b.contrast, t),
                saturation = Mathf.Lerp(a.saturation, b.saturation, t),
                colorFilter = Color.Lerp(a.colorFilter, b.colorFilter, t),
                whiteBalanceTemperature = Mathf.Lerp(a.whiteBalanceTemperature, b.whiteBalanceTemperature, t),
                whiteBalanceTint = Mathf.Lerp(a.whiteBalanceTint, b.whiteBalanceTint, t),
                bloomIntensity = Mathf.Lerp(a.bloomIntensity, b.bloomIntensity, t),
                bloomThreshold = Mathf.Lerp(a.bloomThreshold, b.bloomThreshold, t),
                vignetteIntensity = Mathf.Lerp(a.vignetteIntensity, b.vignetteIntensity, t)
            };
        }
    }
}
