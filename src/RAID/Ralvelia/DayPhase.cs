/*
 * Declares four day phases valued zero to three and AtmospherePreset, a serializable bundle of
 * lighting, fog, sky, cloud and post-processing settings. Its Header attributes only group fields
 * in the Unity inspector.
 */
using UnityEngine;
using RAID.Ralvelia.Tweening;

namespace RAID.Ralvelia
{
    public enum DayPhase
    {
        Morning  = 0,
        Day      = 1,
        Evening  = 2,
        Night    = 3
    }

    [System.Serializable]
    public struct AtmospherePreset
    {
        [Header("Lighting")]
        public Color   sunColor;
        public float   sunIntensity;
        public Vector3 sunEulerAngles;
        public Color   ambientColor;

        [Header("Fog / Sky")]
        public Color fogColor;
        public float fogDensity;
        public Color skyTint;
        public Color horizonColor;
        public Color groundColor;
        public float skyExposure;
        /// <summary>
        /// Range only turns the field into an inspector slider; values assigned from code are not
        /// clamped to it.
        /// </summary>
        [Range(0f, 2f)] public float skyHaze;

        [Header("Clouds (FairySkybox)")]
        public Color cloudColor;
        public Color cloudShadowColor;
        [Range(0f, 1f)] public float cloudCoverage;
        [Range(0f, 1f)] public float cloudOpacity;

        [Header("Volume Post")]
        public float postExposure;
        public float contrast;
        public float saturation;
        public Color colorFilter;
        public float whiteBalanceTemperature;
        public float whiteBalanceTint;
        public float bloomIntensity;
        public float bloomThreshold;
        public float vignetteIntensity;
    }
}
