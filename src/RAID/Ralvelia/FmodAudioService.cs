/*
 * Keeps one persistent FMOD audio service that loads the master banks, pushes the user's volume
 * settings into the VCAs, plays one-shot events and holds at most one voice event at a time. After
 * the first scene loads, and on every later scene load, a static bootstrap makes sure a
 * StudioListener sits on a camera. It then resolves or creates the service, re-applies volumes,
 * and creates the gameplay audio bridge, the settings HUD (outside MainMenu) and the UI click
 * sound when they are absent. Each play method lazily loads banks, adds a listener and applies
 * volumes once, so callers need no set-up order. Volume changes arrive through
 * AudioVolumeSettings.Changed, which Awake subscribes to and OnDestroy removes.
 */
using System;
using FMOD;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;
using EventInstance = FMOD.Studio.EventInstance;
using PLAYBACK_STATE = FMOD.Studio.PLAYBACK_STATE;
using STOP_MODE = FMOD.Studio.STOP_MODE;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Preserve keeps the class from being stripped, since it is created from code rather than
    /// referenced in a scene. Order -90 runs it ahead of GameplayAudioBridge (-50) and UiClickSound
    /// (100).
    /// </summary>
    [Preserve]
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-90)]
    public sealed class FmodAudioService : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake, or by Resolve when it finds or creates an instance; cleared in OnDestroy
        /// only if it still points at the dying object.
        /// </summary>
        private static FmodAudioService _instance;
        /// <summary>
        /// Guards the static sceneLoaded subscription so repeated bootstraps add OnSceneLoaded only
        /// once.
        /// </summary>
        private static bool _sceneHooked;

        [Header("Banks (опционально; иначе StreamingAssets/FMODBanks)")]
        [SerializeField] private TextAsset _masterStringsBank;
        [SerializeField] private TextAsset _masterBank;

        /// <summary>
        /// Becomes true only after both banks loaded and sample loading finished; a
        /// BankLoadException leaves it false, so the next call retries.
        /// </summary>
        private bool _banksLoaded;
        /// <summary>
        /// Lets Play and PlayVoice skip re-applying volumes once ApplyVolumes has run; later
        /// changes come through the Changed event instead.
        /// </summary>
        private bool _volumesApplied;
        /// <summary>
        /// The single voice handle. It stays invalid until PlayVoice creates an instance, and
        /// StopVoice clears it again.
        /// </summary>
        private EventInstance _voiceInstance;

        public static FmodAudioService Instance => _instance;

        /// <summary>
        /// Runs once after the first scene at startup; every later scene is handled by the
        /// sceneLoaded hook installed here.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void BootstrapAfterSceneLoad()
        {
            HookSceneLoaded();
            BootstrapScene();
        }

        private static void HookSceneLoaded()
        {
            if (_sceneHooked)
                return;
            SceneManager.sceneLoaded += OnSceneLoaded;
            _sceneHooked = true;
        }

        private static void OnSceneLoaded(Scene _, LoadSceneMode __)
        {
            BootstrapScene();
        }

        /// <summary>
        /// The listener is set up first so sounds started during bootstrap have one. Resolve
        /// creates the service in play mode if none exists, and its Awake already applies volumes;
        /// the extra ApplyVolumes re-pushes current settings on each scene load.
        /// </summary>
        private static void BootstrapScene()
        {
            EnsureStudioListener();
            Resolve()?.ApplyVolumes();

            if (FindFirstObjectByType<GameplayAudioBridge>() == null)
            {
                var go = new GameObject("GameplayAudioBridge");
                go.AddComponent<GameplayAudioBridge>();
            }

            var active = SceneManager.GetActiveScene();
            // The scene name is compared literally, so only a scene named exactly MainMenu skips
            // the settings HUD.
            if (active.name != "MainMenu" && FindFirstObjectByType<SettingsHud>() == null)
                SettingsHud.EnsureOnScene();

            UiClickSound.EnsureExists();
        }

        /// <summary>
        /// Prefers the MainCamera-tagged camera and otherwise falls back to any camera. With no
        /// camera it returns silently, and later Play calls try again.
        /// </summary>
        private static void EnsureStudioListener()
        {
            if (FindFirstObjectByType<StudioListener>() != null)
                return;
            var cam = Camera.main ?? FindFirstObjectByType<Camera>();
            if (cam == null)
                return;
            cam.gameObject.AddComponent<StudioListener>();
        }

        /// <summary>
        /// Lookup order is cached field, then scene search, then a new GameObject. Creation happens
        /// only in play mode, so in edit mode this can return null. AddComponent runs Awake
        /// immediately, so the new instance is already registered and marked DontDestroyOnLoad when
        /// it is returned.
        /// </summary>
        public static FmodAudioService Resolve()
        {
            if (_instance != null)
                return _instance;

            _instance = FindFirstObjectByType<FmodAudioService>();
            if (_instance != null || !Application.isPlaying)
                return _instance;

            var go = new GameObject("FmodAudioService");
            _instance = go.AddComponent<FmodAudioService>();
            return _instance;
        }

        private void Awake()
        {
            // A second service destroys its whole GameObject before subscribing. Its OnDestroy
            // still runs, but it stops no voice and the unsubscribe removes nothing.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            DontDestroyOnLoad(gameObject);
            AudioVolumeSettings.Changed += ApplyVolumes;
            EnsureBanksLoaded();
            ApplyVolumes();
        }

        private void OnDestroy()
        {
            StopVoice();
            AudioVolumeSettings.Changed -= ApplyVolumes;
            if (_instance == this)
                _instance = null;
        }

        /// <summary>
        /// Does nothing outside play mode or when the Studio system cannot be reached. The banks
        /// must be loaded before getVCA can find the VCAs. _volumesApplied is set even if some VCAs
        /// were missing, because SetVcaVolume only logs those.
        /// </summary>
        public void ApplyVolumes()
        {
            if (!Application.isPlaying)
                return;
            if (!EnsureStudioReady())
                return;

            EnsureBanksLoaded();

            SetVcaVolume("vca:/VCA_Master", AudioVolumeSettings.Master);
            SetVcaVolume("vca:/VCA_Music", AudioVolumeSettings.Music);
            SetVcaVolume("vca:/VCA_SFX", AudioVolumeSettings.Sfx);
            SetVcaVolume("vca:/VCA_UI", AudioVolumeSettings.Ui);
            SetVcaVolume("vca:/VCA_Voice", AudioVolumeSettings.Voice);
            _volumesApplied = true;
        }

        /// <summary>
        /// An empty or whitespace path is ignored. position defaults to Vector3.zero. Sample data
        /// is requested before the one-shot starts, and an unknown path logs a warning instead of
        /// throwing.
        /// </summary>
        public void Play(string eventPath, Vector3 position = default)
        {
            if (!Application.isPlaying || string.IsNullOrWhiteSpace(eventPath))
                return;

            EnsureBanksLoaded();
            EnsureStudioListener();
            if (!_volumesApplied)
                ApplyVolumes();

            try
            {
                var desc = RuntimeManager.GetEventDescription(eventPath);
                desc.loadSampleData();
                RuntimeManager.PlayOneShot(eventPath, position);
            }
            catch (EventNotFoundException)
            {
                Debug.LogWarning($"[Audio] Event not found: {eventPath}");
            }
        }

        public void PlayVoice(EventReference eventReference)
        {
            // The current voice is stopped before any check, so even an outside-play-mode call or
            // a reference with a null Guid silences the previous voice.
            StopVoice();
            if (!Application.isPlaying)
                return;

            if (!eventReference.Guid.IsNull)
            {
                EnsureBanksLoaded();
                EnsureStudioListener();
                if (!_volumesApplied)
                    ApplyVolumes();

                try
                {
                    _voiceInstance = RuntimeManager.CreateInstance(eventReference.Guid);
                    // If the instance is invalid it is not started; the handle stays invalid, and
                    // StopVoice treats it as nothing playing.
                    if (!_voiceInstance.isValid())
                        return;
                    _voiceInstance.start();
                }
                catch (EventNotFoundException)
                {
                    Debug.LogWarning($"[Audio] Voice event not found: {eventReference.Guid}");
                }

                return;
            }
        }

        public void PlayVoice(string eventPath)
        {
            // Same flow as the Guid overload but looked up by path; a blank path only stops the
            // current voice.
            StopVoice();
            if (!Application.isPlaying || string.IsNullOrWhiteSpace(eventPath))
                return;

            EnsureBanksLoaded();
            EnsureStudioListener();
            if (!_volumesApplied)
                ApplyVolumes();

            try
            {
                var desc = RuntimeManager.GetEventDescription(eventPath);
                desc.loadSampleData();
                _voiceInstance = RuntimeManager.CreateInstance(eventPath);
                if (!_voiceInstance.isValid())
                    return;
                _voiceInstance.start();
            }
            catch (EventNotFoundException)
            {
                Debug.LogWarning($"[Audio] Voice event not found: {eventPath}");
            }
        }

        /// <summary>
        /// Stops immediately, releases the instance, then clears the handle so isValid turns false
        /// and a repeat call returns early.
        /// </summary>
        public void StopVoice()
        {
            if (!_voiceInstance.isValid())
                return;
            _voiceInstance.stop(STOP_MODE.IMMEDIATE);
            _voiceInstance.release();
            _voiceInstance.clearHandle();
        }

        /// <summary>
        /// Fixed event paths; each one goes through Play, so a missing event only logs a warning.
        /// </summary>
        public void PlayUiClick() => Play("event:/UI/Button_Click");
        public void PlayUiSelect() => Play("event:/UI/Button_Select");
        public void PlaySelectionStart() => Play("event:/Gameplay/Selection/Start_Selection");
        public void PlaySelectionComplete() => Play("event:/Gameplay/Selection/Completion_Selection");
        public void PlayMutationStart() => Play("event:/Gameplay/Mutation/Start_Mutation");
        public void PlayMutationClick() => Play("event:/Gameplay/Mutation/Click_Mutation");
        public void PlayMutationComplete() => Play("event:/Gameplay/Mutation/Completion_Mutation");
        public void PlayBuyItem() => Play("event:/Gameplay/Item/Buy_Item");
        public void PlaySellItem() => Play("event:/Gameplay/Effect/Sell_Item");
        public void PlayOpenRoom() => Play("event:/Gameplay/Effect/Open_Room");
        public void PlayPlacementError() => Play("event:/Gameplay/Effect/Placement_Error");
        public void PlayMoveObject() => Play("event:/Gameplay/Effect/Move_Object");
        public void PlayNoticeEvent() => Play("event:/Gameplay/Effect/Notice_Event");

        /// <summary>
        /// The strings bank loads first so that later path lookups resolve. The true argument asks
        /// for sample data, and WaitForAllSampleLoading blocks until it has arrived. Each bank
        /// prefers its serialized TextAsset and otherwise loads the bank file by name.
        /// </summary>
        private void EnsureBanksLoaded()
        {
            if (_banksLoaded)
                return;
            if (!EnsureStudioReady())
                return;

            try
            {
                if (CanLoadFromTextAsset(_masterStringsBank))
                    RuntimeManager.LoadBank(_masterStringsBank, true);
                else
                    RuntimeManager.LoadBank("Master.strings", true);

                if (CanLoadFromTextAsset(_masterBank))
                    RuntimeManager.LoadBank(_masterBank, true);
                else
                    RuntimeManager.LoadBank("Master", true);

                RuntimeManager.WaitForAllSampleLoading();
                _banksLoaded = true;
            }
            catch (BankLoadException ex)
            {
                Debug.LogWarning($"[Audio] Не удалось загрузить банки FMOD: {ex.Message}");
            }
        }

        /// <summary>
        /// Treats an asset under 64 bytes as unusable. For example, a 10-byte asset makes
        /// EnsureBanksLoaded fall back to loading "Master" by name.
        /// </summary>
        private static bool CanLoadFromTextAsset(TextAsset asset)
        {
            if (asset == null || asset.bytes == null || asset.bytes.Length < 64)
                return false;
            return true;
        }

        /// <summary>
        /// Reading StudioSystem makes FMODUnity's runtime manager available. Any exception it
        /// throws is logged and reported as not ready, so callers skip their FMOD work instead of
        /// failing.
        /// </summary>
        private static bool EnsureStudioReady()
        {
            if (!Application.isPlaying)
                return false;
            try
            {
                _ = RuntimeManager.StudioSystem;
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Audio] FMOD не готов: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// A missing VCA logs the FMOD result and is skipped. Volumes are clamped, so 1.5 becomes 1
        /// and -0.2 becomes 0.
        /// </summary>
        private static void SetVcaVolume(string path, float volume)
        {
            if (!EnsureStudioReady())
                return;

            var result = RuntimeManager.StudioSystem.getVCA(path, out var vca);
            if (result != RESULT.OK)
            {
                Debug.LogWarning($"[Audio] VCA не найден: {path} ({result})");
                return;
            }

            vca.setVolume(Mathf.Clamp01(volume));
        }
    }
}
