/*
 * Drives the scene's lighting through a four-phase day cycle: Morning, Day, Evening and Night. The
 * phase either follows a WorldClock, through its hint event plus a per-frame resync, or advances
 * on a local timer using per-phase durations. Those durations come from the active config, which
 * is the shared settings asset when one is assigned and the local config otherwise. Each frame
 * UpdateAtmosphere builds an AtmospherePreset, sampled from the clock's time of day or lerped
 * between the current and next phase presets, and ApplyAtmosphere pushes it to the directional
 * light, ambient, fog, a copied skybox material and Volume overrides. Phase changes go through
 * SetPhase, which resets elapsed time, toggles artificial lights and emissive materials, and
 * raises the per-phase UnityEvents and PhaseChanged. Awake builds every cache before Start applies
 * the first phase.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace RAID.Ralvelia
{
    [DisallowMultipleComponent]
    public sealed class DayNightModule : MonoBehaviour
    {
        /// <summary>
        /// Shader looked up by name in PrepareSkybox when neither a serialized template nor a
        /// Resources material named FairySkybox is found.
        /// </summary>
        private const string FairySkyboxShaderName = "RAID/Ralvelia/FairySkybox";
        /// <summary>
        /// Property IDs are hashed once so the per-frame SetColor and SetFloat calls avoid string
        /// lookups; each skybox ID is written only when the current material has it, so a shader
        /// lacking some of them still works.
        /// </summary>
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private static readonly int SkyTintId = Shader.PropertyToID("_SkyTint");
        private static readonly int HorizonColorId = Shader.PropertyToID("_HorizonColor");
        private static readonly int GroundColorId = Shader.PropertyToID("_GroundColor");
        private static readonly int ExposureId = Shader.PropertyToID("_Exposure");
        private static readonly int HazeStrengthId = Shader.PropertyToID("_HazeStrength");
        private static readonly int SunColorId = Shader.PropertyToID("_SunColor");
        private static readonly int SunDirectionId = Shader.PropertyToID("_SunDirection");
        private static readonly int SunSizeId = Shader.PropertyToID("_SunSize");
        private static readonly int SunHaloId = Shader.PropertyToID("_SunHalo");
        private static readonly int CloudColorId = Shader.PropertyToID("_CloudColor");
        private static readonly int CloudShadowColorId = Shader.PropertyToID("_CloudShadowColor");
        private static readonly int CloudCoverageId = Shader.PropertyToID("_CloudCoverage");
        private static readonly int CloudOpacityId = Shader.PropertyToID("_CloudOpacity");

        [Header("Config")]
        [Tooltip("Если задан — берём настройки из ассета. Иначе — Local Config.")]
        [SerializeField] private DayNightSettings _sharedSettings;
        /// <summary>
        /// Used only while _sharedSettings is null; OnValidate runs its Validate in the editor.
        /// </summary>
        [SerializeField] private DayNightConfig _localConfig = new();

        [Header("Scene References")]
        [SerializeField] private Light _directionalLight;
        [Tooltip("Global Volume со своим Profile (например CozyDiorama). Драйвится по фазам.")]
        [SerializeField] private Volume _volume;
        /// <summary>
        /// Switched on for Evening and Night and off for Morning and Day when the config enables
        /// controlLightsAndEmission; null entries are skipped.
        /// </summary>
        [SerializeField] private Light[] _artificialLights;
        /// <summary>
        /// Each renderer's materials are instanced in Awake, and index r here matches index r in
        /// _cachedEmissionColors and _materialInstances.
        /// </summary>
        [SerializeField] private Renderer[] _emissiveRenderers;
        [Tooltip("Шаблон скайбокса. Если пусто — берётся RAID/Ralvelia/FairySkybox.")]
        [SerializeField] private Material _skyboxTemplate;
        [Header("Night Stars")]
        [SerializeField] private bool _enableNightStars = true;
        /// <summary>
        /// If left empty while stars are enabled, the first NightStarfield in the scene is found
        /// and bound to this module in Awake.
        /// </summary>
        [SerializeField] private NightStarfield _nightStarfield;

        [Header("World Clock Sync")]
        [Tooltip("Если задан WorldClock — фазы суток берутся из игровых часов, а не из локальных таймеров.")]
        [SerializeField] private bool _syncPhaseFromWorldClock = true;
        [SerializeField] private WorldClock _worldClock;

        [Header("Phase Events")]
        [SerializeField] private UnityEvent _onMorning;
        [SerializeField] private UnityEvent _onDay;
        [SerializeField] private UnityEvent _onEvening;
        [SerializeField] private UnityEvent _onNight;

        /// <summary>
        /// Seconds spent in the current phase by the local timer; reset to zero on every applied
        /// SetPhase and never advanced in clock mode.
        /// </summary>
        private float _phaseElapsed;
        /// <summary>
        /// False until Start applies the first phase; Update does nothing before then, and SetPhase
        /// skips its same-phase check until it is set.
        /// </summary>
        private bool _initialized;
        private Material _skyboxInstance;
        /// <summary>
        /// Unscaled time after which DynamicGI.UpdateEnvironment may run again, which limits
        /// environment GI refreshes to at most four a second.
        /// </summary>
        private float _nextGiUpdateTime;
        /// <summary>
        /// Per-renderer emission colour captured from the shared material in Awake, or
        /// config.emissionColor when that colour is black or the renderer is missing.
        /// </summary>
        private Color[] _cachedEmissionColors;
        /// <summary>
        /// Material instances from renderer.materials, one array per entry of _emissiveRenderers; a
        /// null array marks a missing renderer.
        /// </summary>
        private Material[][] _materialInstances;
        private ColorAdjustments _colorAdjustments;
        private WhiteBalance _whiteBalance;
        private Bloom _bloom;
        private Vignette _vignette;
        /// <summary>
        /// True when the profile held at least one of the four components; ApplyVolumePost returns
        /// early otherwise.
        /// </summary>
        private bool _volumeReady;

        /// <summary>
        /// Raised after the matching UnityEvent on every applied phase change, including the forced
        /// one in Start.
        /// </summary>
        public event Action<DayPhase> PhaseChanged;

        public DayPhase CurrentPhase { get; private set; }
        public float PhaseElapsed => _phaseElapsed;
        /// <summary>
        /// Length of the current phase on the local timer; in clock mode it is still shown by the
        /// debug label but does not drive changes.
        /// </summary>
        public float PhaseDuration => ActiveConfig.GetDuration(CurrentPhase);

        /// <summary>
        /// Progress through the current phase, in 0..1. When synced it comes from the clock;
        /// otherwise it is elapsed over duration, so 30 s into a 120 s phase gives 0.25. A zero or
        /// negative duration counts as finished and returns 1.
        /// </summary>
        public float PhaseNormalized
        {
            get
            {
                if (_syncPhaseFromWorldClock && _worldClock != null)
                {
                    return _worldClock.PhaseNormalized;
                }

                return PhaseDuration > 0f ? Mathf.Clamp01(_phaseElapsed / PhaseDuration) : 1f;
            }
        }

        /// <summary>
        /// Resolved on every access, so assigning or clearing the settings asset at runtime takes
        /// effect on the next read.
        /// </summary>
        public DayNightConfig ActiveConfig => _sharedSettings != null ? _sharedSettings.Config : _localConfig;

        /// <summary>
        /// The caches built here are read by the first SetPhase and UpdateAtmosphere in Start; the
        /// directional light is searched for only when none is assigned.
        /// </summary>
        private void Awake()
        {
            if (_directionalLight == null)
            {
                _directionalLight = FindDirectionalLight();
            }

            PrepareVolume();
            PrepareEmissionMaterials();
            PrepareSkybox();
            PrepareNightStars();
        }

        /// <summary>
        /// When stars are disabled the starfield is never looked up or bound.
        /// </summary>
        private void PrepareNightStars()
        {
            if (!_enableNightStars)
            {
                return;
            }

            if (_nightStarfield == null)
            {
                _nightStarfield = FindFirstObjectByType<NightStarfield>();
            }

            if (_nightStarfield != null)
            {
                _nightStarfield.Bind(this);
            }
        }

        /// <summary>
        /// With sync on and a clock found, the first phase comes from the clock and later ones
        /// arrive through PhaseHintChanged; otherwise the config's startPhase is used. Both paths
        /// force the phase so triggers and events fire even if it equals the default CurrentPhase,
        /// then apply the atmosphere once so the first frame is already lit.
        /// </summary>
        private void Start()
        {
            if (_syncPhaseFromWorldClock)
            {
                if (_worldClock == null) _worldClock = WorldClock.Resolve();
                if (_worldClock != null)
                {
                    SetPhase(_worldClock.PhaseFromClock, force: true);
                    _worldClock.PhaseHintChanged += OnWorldPhaseHint;
                    _initialized = true;
                    UpdateAtmosphere(ActiveConfig);
                    return;
                }
            }

            SetPhase(ActiveConfig.startPhase, force: true);
            _initialized = true;
            UpdateAtmosphere(ActiveConfig);
        }

        /// <summary>
        /// Unsubscribes from the clock so it no longer calls into a destroyed module, and destroys
        /// the skybox copy made in PrepareSkybox.
        /// </summary>
        private void OnDestroy()
        {
            if (_worldClock != null)
            {
                _worldClock.PhaseHintChanged -= OnWorldPhaseHint;
            }

            if (_skyboxInstance != null)
            {
                Destroy(_skyboxInstance);
            }
        }

        /// <summary>
        /// Uses the non-forced SetPhase, so a repeated hint for the current phase does nothing.
        /// </summary>
        private void OnWorldPhaseHint(DayPhase phase)
        {
            SetPhase(phase);
        }

        private void Update()
        {
            DayNightConfig config = ActiveConfig;
            if (!_initialized)
            {
                return;
            }

            UpdateAtmosphere(config);

            // In clock mode, phase changes come from the clock, never from _phaseElapsed. A loaded
            // save moves the clock without PhaseHintChanged, so the phase is also resynced here.
            if (_syncPhaseFromWorldClock && _worldClock != null)
            {
                SetPhase(_worldClock.PhaseFromClock);
                return;
            }

            // With autoAdvance off, the phase changes only through SetPhase or SkipToNextPhase,
            // and _phaseElapsed stays where it is, so the blend holds still.
            if (!config.autoAdvance)
            {
                return;
            }

            _phaseElapsed += Time.deltaTime;
            // Once elapsed time reaches the duration, the phase advances one step. SetPhase resets
            // elapsed time to zero, so any overshoot is dropped: 120.03 s into a 120 s phase
            // starts the next phase at 0.
            if (_phaseElapsed < config.GetDuration(CurrentPhase))
            {
                return;
            }

            DayPhase? nextPhase = GetNextPhase(CurrentPhase);
            SetPhase(nextPhase.Value);
        }

        /// <summary>
        /// Skips all work when the phase is unchanged. In clock mode the next Update resyncs to the
        /// clock's phase, so a manual change there lasts one frame.
        /// </summary>
        public void SetPhase(DayPhase phase)
        {
            SetPhase(phase, force: false);
        }

        /// <summary>
        /// Steps Morning to Day to Evening to Night and back to Morning; in clock mode the next
        /// Update resyncs just as after SetPhase.
        /// </summary>
        public void SkipToNextPhase()
        {
            DayPhase? nextPhase = GetNextPhase(CurrentPhase);
            SetPhase(nextPhase.Value);
        }

        /// <summary>
        /// CurrentPhase and elapsed time are updated before any callback, so listeners reading
        /// CurrentPhase or PhaseNormalized see the new phase at zero timer progress.
        /// </summary>
        private void SetPhase(DayPhase phase, bool force)
        {
            if (!force && _initialized && phase == CurrentPhase)
            {
                return;
            }

            CurrentPhase = phase;
            _phaseElapsed = 0f;
            ApplyPhaseTriggers(phase);
            InvokePhaseEvents(phase);
            PhaseChanged?.Invoke(phase);
        }

        /// <summary>
        /// When the config disables control, lights and materials stay as they are; for emissive
        /// materials that means the black emission set in Awake.
        /// </summary>
        private void ApplyPhaseTriggers(DayPhase phase)
        {
            if (!ActiveConfig.controlLightsAndEmission)
            {
                return;
            }

            // Morning and Day switch lights and emission off, Evening and Night on, so starting or
            // loading in any phase matches it.
            bool lit = phase == DayPhase.Evening || phase == DayPhase.Night;
            SetArtificialLightsEnabled(enabled: lit);
            SetEmissionEnabled(enabled: lit);
        }

        /// <summary>
        /// A value outside the four named phases invokes no event.
        /// </summary>
        private void InvokePhaseEvents(DayPhase phase)
        {
            switch (phase)
            {
                case DayPhase.Morning:
                    _onMorning?.Invoke();
                    break;
                case DayPhase.Day:
                    _onDay?.Invoke();
                    break;
                case DayPhase.Evening:
                    _onEvening?.Invoke();
                    break;
                case DayPhase.Night:
                    _onNight?.Invoke();
                    break;
            }
        }

        /// <summary>
        /// In clock mode the preset is evaluated from the time of day; then the sun's pitch and
        /// intensity are replaced from the clock's elevation curve while the preset's yaw and roll
        /// are kept. In timer mode the current phase preset is lerped toward the next phase's
        /// preset by the shaped blend.
        /// </summary>
        private void UpdateAtmosphere(DayNightConfig config)
        {
            AtmospherePreset preset;

            if (_syncPhaseFromWorldClock && _worldClock != null)
            {
                preset = WorldClock.EvaluateAtmosphere(config, _worldClock.TimeOfDaySeconds);
                float clockSunElevation = WorldClock.EvaluateSunElevationDegrees(_worldClock.TimeOfDaySeconds);
                float clockSunHorizontalAngle = preset.sunEulerAngles.y;
                preset.sunEulerAngles = new Vector3(clockSunElevation, clockSunHorizontalAngle, preset.sunEulerAngles.z);
                preset.sunIntensity = WorldClock.EvaluateSunIntensity(clockSunElevation);
            }
            else
            {
                float blend = GetAtmosphereBlend(PhaseNormalized, CurrentPhase);
                AtmospherePreset currentPreset = config.GetPreset(CurrentPhase);
                AtmospherePreset nextPreset = config.GetPreset(GetNextPhase(CurrentPhase));
                preset = AtmospherePresets.Lerp(currentPreset, nextPreset, blend);
            }

            ApplyAtmosphere(preset, config);
        }

        /// <summary>
        /// Shapes the lerp toward the next preset. Night holds its own preset for the first 80% and
        /// eases into Morning over the last 20%: t = 0.9 gives InverseLerp 0.5 and SmoothStep 0.5.
        /// Evening applies t^0.85 and then SmoothStep, so t = 0.5 gives about 0.555 and then about
        /// 0.58. Morning and Day blend linearly.
        /// </summary>
        private static float GetAtmosphereBlend(float phaseNormalized, DayPhase phase)
        {
            float t = Mathf.Clamp01(phaseNormalized);

            if (phase == DayPhase.Night)
            {
                return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.8f, 1f, t));
            }

            return phase == DayPhase.Evening
                ? Mathf.SmoothStep(0f, 1f, Mathf.Pow(t, 0.85f))
                : t;
        }

        /// <summary>
        /// Light and ambient, with ambient forced to flat mode, are written every call. Fog, skybox
        /// and post-processing are written only when their config flags are on; with driveFog off,
        /// the fog settings are left untouched rather than switched off.
        /// </summary>
        private void ApplyAtmosphere(AtmospherePreset preset, DayNightConfig config)
        {
            if (_directionalLight != null)
            {
                _directionalLight.color = preset.sunColor;
                _directionalLight.intensity = preset.sunIntensity;
                _directionalLight.transform.rotation = Quaternion.Euler(preset.sunEulerAngles);
            }

            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = preset.ambientColor;

            if (config.driveFog)
            {
                RenderSettings.fog = true;
                RenderSettings.fogMode = FogMode.ExponentialSquared;
                RenderSettings.fogColor = preset.fogColor;
                RenderSettings.fogDensity = preset.fogDensity;
            }

            if (config.driveSkybox && _skyboxInstance != null)
            {
                if (_skyboxInstance.HasProperty(SkyTintId))
                {
                    _skyboxInstance.SetColor(SkyTintId, preset.skyTint);
                }

                if (_skyboxInstance.HasProperty(HorizonColorId))
                {
                    _skyboxInstance.SetColor(HorizonColorId, ResolveHorizonColor(preset));
                }

                if (_skyboxInstance.HasProperty(GroundColorId))
                {
                    _skyboxInstance.SetColor(GroundColorId, preset.groundColor);
                }

                if (_skyboxInstance.HasProperty(ExposureId))
                {
                    _skyboxInstance.SetFloat(ExposureId, preset.skyExposure);
                }

                if (_skyboxInstance.HasProperty(HazeStrengthId))
                {
                    _skyboxInstance.SetFloat(HazeStrengthId, ResolveSkyHaze(preset));
                }

                if (_skyboxInstance.HasProperty(SunColorId))
                {
                    _skyboxInstance.SetColor(SunColorId, preset.sunColor);
                }

                // The negated forward of the light just rotated above points toward the sun, so
                // the skybox sun matches the light's direction.
                if (_skyboxInstance.HasProperty(SunDirectionId) && _directionalLight != null)
                {
                    Vector3 toSun = -_directionalLight.transform.forward;
                    _skyboxInstance.SetVector(SunDirectionId, toSun);
                }

                // Both values are lerped between fixed bounds by lowSunBoost; Mathf.Lerp clamps
                // its factor, so size stays within 0.05–0.11 and halo within 1.2–2.4 whatever the
                // elevation.
                if (_skyboxInstance.HasProperty(SunSizeId) || _skyboxInstance.HasProperty(SunHaloId))
                {
                    float sunElevation = Mathf.Abs(preset.sunEulerAngles.x);
                    float lowSunBoost = 1f - Mathf.SmoothStep(0f, 28f, sunElevation);
                    if (_skyboxInstance.HasProperty(SunSizeId))
                    {
                        _skyboxInstance.SetFloat(SunSizeId, Mathf.Lerp(0.05f, 0.11f, lowSunBoost));
                    }

                    if (_skyboxInstance.HasProperty(SunHaloId))
                    {
                        _skyboxInstance.SetFloat(SunHaloId, Mathf.Lerp(1.2f, 2.4f, lowSunBoost));
                    }
                }

                if (_skyboxInstance.HasProperty(CloudColorId))
                {
                    _skyboxInstance.SetColor(CloudColorId, ResolveCloudColor(preset));
                }

                if (_skyboxInstance.HasProperty(CloudShadowColorId))
                {
                    _skyboxInstance.SetColor(CloudShadowColorId, ResolveCloudShadowColor(preset));
                }

                if (_skyboxInstance.HasProperty(CloudCoverageId))
                {
                    _skyboxInstance.SetFloat(CloudCoverageId, ResolveCloudCoverage(preset));
                }

                if (_skyboxInstance.HasProperty(CloudOpacityId))
                {
                    _skyboxInstance.SetFloat(CloudOpacityId, ResolveCloudOpacity(preset));
                }

                // Throttled on unscaled time, so the 0.25 s spacing holds even when timeScale is
                // zero or slowed; it runs only while the skybox is driven.
                if (Time.unscaledTime >= _nextGiUpdateTime)
                {
                    DynamicGI.UpdateEnvironment();
                    _nextGiUpdateTime = Time.unscaledTime + 0.25f;
                }
            }

            if (config.driveVolumePost)
            {
                ApplyVolumePost(preset);
            }
        }

        /// <summary>
        /// Override sets both the value and the override state, so each frame the preset replaces
        /// what the profile holds for these parameters.
        /// </summary>
        private void ApplyVolumePost(AtmospherePreset preset)
        {
            if (!_volumeReady)
            {
                return;
            }

            if (_colorAdjustments != null)
            {
                _colorAdjustments.postExposure.Override(preset.postExposure);
                _colorAdjustments.contrast.Override(preset.contrast);
                _colorAdjustments.saturation.Override(preset.saturation);
                _colorAdjustments.colorFilter.Override(preset.colorFilter);
            }

            if (_whiteBalance != null)
            {
                _whiteBalance.temperature.Override(preset.whiteBalanceTemperature);
                _whiteBalance.tint.Override(preset.whiteBalanceTint);
            }

            if (_bloom != null)
            {
                _bloom.intensity.Override(preset.bloomIntensity);
                _bloom.threshold.Override(preset.bloomThreshold);
            }

            if (_vignette != null)
            {
                _vignette.intensity.Override(preset.vignetteIntensity);
            }
        }

        /// <summary>
        /// Clears every cached component first so a repeat call leaves no stale references, and
        /// falls back to the first Volume in the scene.
        /// </summary>
        private void PrepareVolume()
        {
            _volumeReady = false;
            _colorAdjustments = null;
            _whiteBalance = null;
            _bloom = null;
            _vignette = null;

            if (_volume == null)
            {
                _volume = FindFirstObjectByType<Volume>();
            }

            if (_volume == null || _volume.profile == null)
            {
                return;
            }

            VolumeProfile profile = _volume.profile;
            profile.TryGet(out _colorAdjustments);
            profile.TryGet(out _whiteBalance);
            profile.TryGet(out _bloom);
            profile.TryGet(out _vignette);
            _volumeReady = _colorAdjustments != null || _whiteBalance != null || _bloom != null || _vignette != null;
        }

        private void SetArtificialLightsEnabled(bool enabled)
        {
            if (_artificialLights == null)
            {
                return;
            }

            for (int i = 0; i < _artificialLights.Length; i++)
            {
                if (_artificialLights[i] != null)
                {
                    _artificialLights[i].enabled = enabled;
                }
            }
        }

        /// <summary>
        /// The colour is chosen once per renderer and set on each of its instance materials that
        /// has _EmissionColor; the GI flags switch with it, so realtime GI treats the material as
        /// emissive only while lit.
        /// </summary>
        private void SetEmissionEnabled(bool enabled)
        {
            if (_materialInstances == null)
            {
                return;
            }

            DayNightConfig config = ActiveConfig;
            for (int r = 0; r < _materialInstances.Length; r++)
            {
                Material[] materials = _materialInstances[r];
                if (materials == null)
                {
                    continue;
                }

                Color emissionColor = enabled ? ResolveEmissionColor(r, config) : Color.black;

                for (int m = 0; m < materials.Length; m++)
                {
                    Material mat = materials[m];
                    if (mat == null || !mat.HasProperty(EmissionColorId))
                    {
                        continue;
                    }

                    mat.SetColor(EmissionColorId, emissionColor);
                    mat.globalIlluminationFlags = enabled
                        ? MaterialGlobalIlluminationFlags.RealtimeEmissive
                        : MaterialGlobalIlluminationFlags.EmissiveIsBlack;
                }
            }
        }

        /// <summary>
        /// Fills the parallel per-renderer arrays. A renderer's colour comes from its shared
        /// material when that colour exceeds 0.001 in some channel, and from config.emissionColor
        /// otherwise; a null renderer gets the config colour and no instances. With no renderers,
        /// both caches are null and SetEmissionEnabled does nothing.
        /// </summary>
        private void PrepareEmissionMaterials()
        {
            if (_emissiveRenderers == null || _emissiveRenderers.Length == 0)
            {
                _cachedEmissionColors = null;
                _materialInstances = null;
                return;
            }

            DayNightConfig config = ActiveConfig;
            _cachedEmissionColors = new Color[_emissiveRenderers.Length];
            _materialInstances = new Material[_emissiveRenderers.Length][];

            for (int r = 0; r < _emissiveRenderers.Length; r++)
            {
                Renderer renderer = _emissiveRenderers[r];
                if (renderer == null)
                {
                    _cachedEmissionColors[r] = config.emissionColor;
                    _materialInstances[r] = null;
                    continue;
                }

                // .materials инстансит материалы (не трогает assets). Берём как есть:
                // инстанс со своим URP/Lit сохраняет PBR/альбедо, тинтим эмиссией.
                Material[] mats = renderer.materials;
                _materialInstances[r] = mats;

                Color emissionColor = config.emissionColor;
                // Only the first shared material's emission colour is read, and the whole renderer
                // uses it.
                if (renderer.sharedMaterial != null && renderer.sharedMaterial.HasProperty(EmissionColorId))
                {
                    Color original = renderer.sharedMaterial.GetColor(EmissionColorId);
                    if (original.maxColorComponent > 0.001f)
                    {
                        emissionColor = original;
                    }
                }

                _cachedEmissionColors[r] = emissionColor;

                for (int m = 0; m < mats.Length; m++)
                {
                    Material mat = mats[m];
                    if (mat == null)
                    {
                        continue;
                    }

                    // The keyword is enabled once here so that later colour changes show without
                    // toggling it. Emission starts black until Start applies the phase.
                    mat.EnableKeyword("_EMISSION");
                    mat.SetColor(EmissionColorId, Color.black);
                    mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
                }
            }
        }

        /// <summary>
        /// The cached material colour is used only when the config asks for it and the cache holds
        /// a non-black entry for this index. Otherwise the current config colour is returned, so a
        /// renderer whose material emission was black glows in config.emissionColor.
        /// </summary>
        private Color ResolveEmissionColor(int rendererIndex, DayNightConfig config)
        {
            if (config.useMaterialEmissionColor
                && _cachedEmissionColors != null
                && rendererIndex >= 0
                && rendererIndex < _cachedEmissionColors.Length
                && _cachedEmissionColors[rendererIndex].maxColorComponent > 0.001f)
            {
                return _cachedEmissionColors[rendererIndex];
            }

            return config.emissionColor;
        }

        /// <summary>
        /// Template lookup order is the serialized template, a Resources material named
        /// FairySkybox, a new material from the named shader, and then the scene's current skybox.
        /// The template is copied so per-frame writes never touch a shared asset. A material
        /// created only to serve as a template is destroyed after copying. The step is skipped when
        /// driveSkybox is off at Awake, which leaves nothing to drive if the flag is turned on
        /// later.
        /// </summary>
        private void PrepareSkybox()
        {
            if (!ActiveConfig.driveSkybox)
            {
                return;
            }

            Material template = _skyboxTemplate;
            bool createdTemplate = false;

            if (template == null && template == null)
            {
                template = Resources.Load<Material>("FairySkybox");
            }

            if (template == null)
            {
                Shader fairyShader = Shader.Find(FairySkyboxShaderName);
                if (fairyShader != null)
                {
                    template = new Material(fairyShader);
                    createdTemplate = true;
                }
                else if (RenderSettings.skybox != null)
                {
                    template = RenderSettings.skybox;
                }
            }

            if (template == null)
            {
                Debug.LogWarning("DayNightModule: скайбокс не найден (ни шаблон, ни RAID/Ralvelia/FairySkybox).", this);
                return;
            }

            _skyboxInstance = new Material(template);
            if (createdTemplate)
            {
                Destroy(template);
            }

            RenderSettings.skybox = _skyboxInstance;
        }

        /// <summary>
        /// A value at or below 0.001 counts as unset and uses 0.75; a set value is clamped to 0..2.
        /// </summary>
        private static float ResolveSkyHaze(AtmospherePreset preset)
        {
            return preset.skyHaze > 0.001f ? Mathf.Clamp(preset.skyHaze, 0f, 2f) : 0.75f;
        }

        /// <summary>
        /// A colour that is black with zero alpha counts as unset; the fallback lies 35% of the way
        /// from sky tint toward ground colour.
        /// </summary>
        private static Color ResolveHorizonColor(AtmospherePreset preset)
        {
            if (preset.horizonColor.maxColorComponent > 0.001f || preset.horizonColor.a > 0f)
            {
                return preset.horizonColor;
            }

            return Color.Lerp(preset.skyTint, preset.groundColor, 0.35f);
        }

        /// <summary>
        /// Unset cloud colour falls back to white shifted 15% toward the sky tint.
        /// </summary>
        private static Color ResolveCloudColor(AtmospherePreset preset)
        {
            if (preset.cloudColor.maxColorComponent > 0.001f || preset.cloudColor.a > 0f)
            {
                return preset.cloudColor;
            }

            return Color.Lerp(Color.white, preset.skyTint, 0.15f);
        }

        /// <summary>
        /// Unset shadow colour falls back to 45% of the way from sky tint toward ground colour.
        /// </summary>
        private static Color ResolveCloudShadowColor(AtmospherePreset preset)
        {
            if (preset.cloudShadowColor.maxColorComponent > 0.001f || preset.cloudShadowColor.a > 0f)
            {
                return preset.cloudShadowColor;
            }

            return Color.Lerp(preset.skyTint, preset.groundColor, 0.45f);
        }

        /// <summary>
        /// Unset coverage (at or below 0.001) uses 0.5, and unset opacity below uses 0.85; set
        /// values are clamped to 0..1.
        /// </summary>
        private static float ResolveCloudCoverage(AtmospherePreset preset)
        {
            return preset.cloudCoverage > 0.001f ? Mathf.Clamp01(preset.cloudCoverage) : 0.5f;
        }

        private static float ResolveCloudOpacity(AtmospherePreset preset)
        {
            return preset.cloudOpacity > 0.001f ? Mathf.Clamp01(preset.cloudOpacity) : 0.85f;
        }

        /// <summary>
        /// Any unknown value maps to Morning.
        /// </summary>
        private static DayPhase GetNextPhase(DayPhase phase)
        {
            return phase switch
            {
                DayPhase.Morning => DayPhase.Day,
                DayPhase.Day => DayPhase.Evening,
                DayPhase.Evening => DayPhase.Night,
                DayPhase.Night => DayPhase.Morning,
                _ => DayPhase.Morning,
            };
        }

        /// <summary>
        /// Returns the first directional light in the order FindObjectsByType yields; sorting is
        /// off, so with several directional lights which one is picked is not fixed.
        /// </summary>
        private static Light FindDirectionalLight()
        {
            Light[] lights = FindObjectsByType<Light>(FindObjectsSortMode.None);
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] != null && lights[i].type == LightType.Directional)
                {
                    return lights[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Shows the phase with its progress and duration, for example 25% of a 120.0 s phase.
        /// </summary>
        private void OnGUI()
        {
            if (!ActiveConfig.showPhaseDebug)
            {
                return;
            }

            GUI.Label(
                new Rect(12f, 12f, 480f, 40f),
                $"Фаза: {CurrentPhase}  ({PhaseNormalized:0%} / {PhaseDuration:0.0}s)");
        }

        /// <summary>
        /// Only the local config is validated here; a shared asset validates its own config.
        /// </summary>
        private void OnValidate()
        {
            _localConfig?.Validate();
        }
    }

    /// <summary>
    /// Asset wrapping a DayNightConfig so one set of durations and presets can be shared; when it
    /// is assigned to _sharedSettings, DayNightModule ignores its local config.
    /// </summary>
    [CreateAssetMenu(fileName = "DayNightSettings", menuName = "RAID/Ralvelia/Day Night Settings", order = 10)]
    public sealed class DayNightSettings : ScriptableObject
    {
        [SerializeField] private DayNightConfig _config = new();

        public DayNightConfig Config => _config;

        private void OnValidate()
        {
            _config?.Validate();
        }
    }

}
