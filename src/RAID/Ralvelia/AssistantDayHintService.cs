/*
 * Shows a one-time assistant hint once the world clock reaches the configured day. On that day it
 * arms a game-time countdown in the morning; on any later day it shows at once. The presentation
 * pages through the intro lines in the speech panel, each page's callback moving to the next, and
 * then opens the recap panel, whose close callback finishes the run. While it is open, camera
 * input is locked and the clock is paused, and release undoes only what this component changed.
 * The shown flag and a pending countdown round-trip through a save snapshot. First arming happens
 * three frames after Start, and ApplySaveState re-arms only after that point.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Показывает напоминание о селекции и мутации с заданного игрового дня:
    /// modal ассистента → recap-карточки, сохраняется в save.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(125)]
    public sealed class AssistantDayHintService : MonoBehaviour
    {
        /// <summary>
        /// Any of these may be left unassigned; ResolveRefs fills them from the scene.
        /// </summary>
        [SerializeField] private AssistantDayHintConfig _config;
        [SerializeField] private AssistantSpeechPanel _speech;
        [SerializeField] private TutorialRecapPanel _recap;
        [SerializeField] private StrategyCameraController _camera;
        [SerializeField] private WorldClock _worldClock;

        [Tooltip("Если выкл — на сцене LabTutorial подсказка не стартует.")]
        [SerializeField] private bool _runOnTutorialScene;

        /// <summary>
        /// _shown is the saved one-time flag. Once it is true, nothing arms or shows again.
        /// </summary>
        private bool _shown;
        private bool _started;
        /// <summary>
        /// Set once by the bootstrap coroutine. Until then ApplySaveState only stores values and
        /// does not arm.
        /// </summary>
        private bool _bootstrapDone;
        /// <summary>
        /// _delayArmed and _delayRemaining form the pending countdown, and both are saved.
        /// </summary>
        private bool _delayArmed;
        private float _delayRemaining;
        /// <summary>
        /// _showing blocks a second presentation while one is open, and _pageIndex is the intro
        /// line on screen.
        /// </summary>
        private bool _showing;
        private int _pageIndex;
        /// <summary>
        /// These record whether this component took the camera lock and the pause, so release never
        /// unlocks or resumes something another system set.
        /// </summary>
        private bool _cameraLockedByUs;
        private bool _pausedByUs;
        /// <summary>
        /// The clock's pause state before showing. If it was already paused, it stays paused after
        /// release.
        /// </summary>
        private bool _wasPausedBeforeShow;

        public bool HasShown => _shown;

        private void Awake()
        {
            // On the scene named LabTutorial, the component turns itself and its object off unless
            // the flag is set. Returning here also skips ResolveRefs.
            if (!_runOnTutorialScene && SceneManager.GetActiveScene().name == "LabTutorial")
            {
                enabled = false;
                gameObject.SetActive(false);
                return;
            }

            ResolveRefs();
        }

        private void OnEnable()
        {
            // OnEnable runs before Start, which binds again. BindClock unsubscribes first, so the
            // handlers are never attached twice.
            BindClock(true);
        }

        private void OnDisable()
        {
            BindClock(false);
            // Releasing here keeps the camera from staying locked and the clock from staying
            // paused if the object is disabled during the presentation.
            ReleasePresentationLocks();
        }

        private void OnDestroy()
        {
            ReleasePresentationLocks();
        }

        private void Start()
        {
            ResolveRefs();
            BindClock(true);
            // Update stays idle until this is set.
            _started = true;
            StartCoroutine(BootstrapAfterLoadWindow());
        }

        private void Update()
        {
            // Without a config, or once shown, there is nothing to count down.
            if (!_started || _config == null || _shown)
            {
                return;
            }

            TickDelay();
        }

        public AssistantDayHintSaveSnapshot CaptureState()
        {
            // _showing and the page index are not saved. A save taken during the presentation
            // reloads with _shown false, and the hint goes through arming again.
            return new AssistantDayHintSaveSnapshot
            {
                Shown = _shown,
                DelayArmed = _delayArmed,
                DelayRemaining = _delayRemaining,
            };
        }

        public void ApplySaveState(AssistantDayHintSaveSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            _shown = snapshot.Shown;
            _delayArmed = snapshot.DelayArmed;
            _delayRemaining = snapshot.DelayRemaining;

            // A snapshot marked shown closes any open panels and releases the locks, so applying
            // it over a running presentation ends that presentation cleanly.
            if (_shown)
            {
                _delayArmed = false;
                _speech?.HideImmediate();
                _recap?.HideImmediate();
                ReleasePresentationLocks();
                _showing = false;
                return;
            }

            // If the snapshot already has a countdown armed, TryArmDelay returns early and the
            // saved remaining time is kept.
            if (_bootstrapDone)
            {
                TryArmDelay();
            }
        }

        private IEnumerator BootstrapAfterLoadWindow()
        {
            // Waits three frames after Start before first arming.
            yield return null;
            yield return null;
            yield return null;

            // This guard keeps the bootstrap from running a second time.
            if (_bootstrapDone)
            {
                yield break;
            }

            _bootstrapDone = true;

            // A loaded save marked shown leaves nothing to arm.
            if (_shown)
            {
                yield break;
            }

            TryArmDelay();
        }

        private void TickDelay()
        {
            if (!_delayArmed || _shown)
            {
                return;
            }

            // Without a clock the delta is 0, so the countdown only advances while the clock
            // reports a positive game-time delta.
            float deltaGame = _worldClock != null ? _worldClock.DeltaGameSeconds : 0f;
            if (deltaGame <= 0f)
            {
                return;
            }

            // For example, 8 seconds remaining with a delta of 0.5 per frame reaches 0 on the 16th
            // tick, and the presentation starts.
            _delayRemaining -= deltaGame;
            if (_delayRemaining > 0f)
            {
                return;
            }

            _delayArmed = false;
            BeginPresentation();
        }

        private void TryArmDelay()
        {
            // These checks keep an armed countdown from being restarted and stop a shown or
            // running hint from arming again.
            if (_config == null || _shown || _showing || _delayArmed)
            {
                return;
            }

            // With no clock, the day counts as 1, so with the default trigger day of 2 nothing
            // ever arms.
            int day = _worldClock != null ? _worldClock.DayNumber : 1;
            if (day < _config.TriggerDay)
            {
                return;
            }

            // A day past the trigger, such as loading on day 3 with _shown false, skips the delay
            // and shows at once.
            if (day > _config.TriggerDay)
            {
                BeginPresentation();
                return;
            }

            // On the trigger day, arming happens only in the Morning phase. If that morning is
            // missed, the next DayChanged finds a later day and shows at once.
            if (_worldClock != null && _worldClock.PhaseFromClock != DayPhase.Morning)
            {
                return;
            }

            _delayRemaining = _config.TriggerDelayGameSeconds;
            _delayArmed = true;

            // A delay of 0 shows in the same call instead of waiting a frame.
            if (_delayRemaining <= 0f)
            {
                _delayArmed = false;
                BeginPresentation();
            }
        }

        private void BeginPresentation()
        {
            if (_shown || _showing || _config == null)
            {
                return;
            }

            // With a panel missing, the hint is logged and marked shown, so it is skipped for good
            // rather than retried.
            if (_speech == null || _recap == null)
            {
                Debug.LogWarning("[AssistantDayHint] Нет Speech или Recap — подсказка пропущена.", this);
                MarkShown();
                return;
            }

            _showing = true;
            _pageIndex = 0;
            // The locks are taken before the first page appears.
            AcquirePresentationLocks();
            ShowIntroPage();
        }

        private void ShowIntroPage()
        {
            // An empty intro goes straight to the recap.
            AssistantSpeechLine[] lines = _config.IntroLines;
            if (lines == null || lines.Length == 0)
            {
                ShowRecap();
                return;
            }

            // The last flag picks the page's callback. With three lines, pages 0 and 1 call
            // AdvanceIntroPage and page 2 calls ShowRecap.
            AssistantSpeechLine line = lines[Mathf.Clamp(_pageIndex, 0, lines.Length - 1)];
            bool last = _pageIndex >= lines.Length - 1;
            _speech.BringToFront();
            _speech.Show(
                line.Text,
                _config.AssistantPortrait,
                _config.AssistantName,
                TutorialSpeechMode.Modal,
                line.Voice,
                last ? new Action(ShowRecap) : new Action(AdvanceIntroPage));
        }

        private void AdvanceIntroPage()
        {
            // The index is increased before redrawing, so each page's callback shows the next
            // line.
            _pageIndex++;
            ShowIntroPage();
        }

        private void ShowRecap()
        {
            // The speech panel is hidden before the recap opens, and closing the recap calls
            // FinishPresentation.
            _speech?.HideImmediate();
            _recap.BringToFront();
            _recap.Show(_config.RecapTitle, _config.RecapCards, FinishPresentation);
        }

        private void FinishPresentation()
        {
            // The panels close and the locks are released before the hint is marked shown.
            _speech?.HideImmediate();
            _recap?.HideImmediate();
            ReleasePresentationLocks();
            _showing = false;
            MarkShown();
        }

        private void MarkShown()
        {
            _shown = true;
            // Clearing the countdown here stops Update from starting a second presentation.
            _delayArmed = false;
        }

        private void BindClock(bool bind)
        {
            // Uses Unity's null, so an unassigned or destroyed clock is re-resolved here.
            if (_worldClock == null)
            {
                _worldClock = WorldClock.Resolve();
            }

            if (_worldClock == null)
            {
                return;
            }

            // Unsubscribing first leaves one subscription however many times binding runs. An
            // unbind call stops after this step.
            _worldClock.DayChanged -= OnDayChanged;
            _worldClock.PhaseHintChanged -= OnPhaseChanged;
            if (!bind)
            {
                return;
            }

            _worldClock.DayChanged += OnDayChanged;
            _worldClock.PhaseHintChanged += OnPhaseChanged;
        }

        private void OnDayChanged()
        {
            // Both clock handlers stop reacting once the hint is shown. The phase handler also
            // ignores every phase except Morning.
            if (_shown)
            {
                return;
            }

            TryArmDelay();
        }

        private void OnPhaseChanged(DayPhase phase)
        {
            if (_shown || phase != DayPhase.Morning)
            {
                return;
            }

            TryArmDelay();
        }

        private void AcquirePresentationLocks()
        {
            // The camera is found lazily if it was not assigned.
            if (_camera == null)
            {
                _camera = FindFirstObjectByType<StrategyCameraController>();
            }

            if (_camera != null && !_cameraLockedByUs)
            {
                _camera.SetInputLocked(true);
                _cameraLockedByUs = true;
            }

            if (_worldClock == null)
            {
                _worldClock = WorldClock.Resolve();
            }

            if (_worldClock != null && !_pausedByUs)
            {
                // The prior pause state is stored, but _pausedByUs is set even when the clock was
                // already paused. Release then clears the flag without resuming the clock.
                _wasPausedBeforeShow = _worldClock.IsPaused;
                if (!_wasPausedBeforeShow)
                {
                    _worldClock.SetPaused(true);
                }

                _pausedByUs = true;
            }
        }

        private void ReleasePresentationLocks()
        {
            // Release is guarded by the ownership flags, so calling it several times from
            // finishing, disabling, destroying or applying a save does nothing after the first
            // call.
            if (_cameraLockedByUs)
            {
                if (_camera == null)
                {
                    _camera = FindFirstObjectByType<StrategyCameraController>();
                }

                _camera?.SetInputLocked(false);
                _cameraLockedByUs = false;
            }

            if (_pausedByUs)
            {
                // The flag is cleared before resuming, so a repeated call cannot resume the clock
                // twice.
                _pausedByUs = false;
                if (_worldClock == null)
                {
                    _worldClock = WorldClock.Resolve();
                }

                if (_worldClock != null && !_wasPausedBeforeShow)
                {
                    _worldClock.SetPaused(false);
                }
            }
        }

        private void ResolveRefs()
        {
            // The clock comes from WorldClock.Resolve. Each panel is looked for first among this
            // object's children, including inactive ones, then across the scene, including
            // inactive objects.
            if (_worldClock == null)
            {
                _worldClock = WorldClock.Resolve();
            }

            if (_camera == null)
            {
                _camera = FindFirstObjectByType<StrategyCameraController>();
            }

            if (_speech == null)
            {
                _speech = GetComponentInChildren<AssistantSpeechPanel>(true);
            }

            if (_speech == null)
            {
                _speech = FindFirstObjectByType<AssistantSpeechPanel>(FindObjectsInactive.Include);
            }

            if (_recap == null)
            {
                _recap = GetComponentInChildren<TutorialRecapPanel>(true);
            }

            if (_recap == null)
            {
                _recap = FindFirstObjectByType<TutorialRecapPanel>(FindObjectsInactive.Include);
            }
        }
    }
}
