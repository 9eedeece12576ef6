/*
 * Shows a modal dialogue window with a portrait, a name plate, scrolling body text and a continue
 * button, and holds the strategy camera and the world clock still while it is open. Its UI is
 * taken from serialized references, found by child name under this object, or built in code when
 * pieces are missing. Awake resolves and builds the layout, then hides it. Show fills the content,
 * fades and scales the window in, locks camera input, pauses the clock and may start a voice line.
 * Every close path goes through HideImmediate, which undoes only the lock and pause this instance
 * applied and then fires the one-shot close callback.
 */
using FMODUnity;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Модальное окно реплики культиста: портрет слева, подпись имени, текст со скроллом.
    ///
    /// При открытии камера залочена, а стратегическая пауза включена и восстанавливается
    /// в точности до исходного состояния (паузу мог выставить пользователь).
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CultistDialogueModal : MonoBehaviour
    {
        /// <summary>
        /// Window size in canvas units; BuildHierarchy derives the body area from these, e.g. 940
        /// wide minus the 232 left offset and 28 right margin leaves a 680-unit-wide scroll area.
        /// </summary>
        private const float WindowWidth = 940f;
        private const float WindowHeight = 560f;
        /// <summary>
        /// Visible portrait edge; the frame around it is this plus 12, so 188 units, leaving 6
        /// units on each side for the gold rim and the dark well.
        /// </summary>
        private const float PortraitSize = 176f;
        /// <summary>
        /// Show runs both the fade and the scale-up over this many seconds, growing the window from
        /// 0.94 to full size.
        /// </summary>
        private const float AppearDuration = 0.34f;
        private const float AppearFromScale = 0.94f;
        /// <summary>
        /// Name of the header object BuildHierarchy creates; EnsureLayout looks for "Window/Header"
        /// to tell whether an existing overlay already has this layout.
        /// </summary>
        private const string LayoutMarker = "Header";
        /// <summary>
        /// A floor, not a fixed value: EnsureOverlayCanvas raises a lower sorting order to 220 and
        /// leaves a higher one alone.
        /// </summary>
        private const int CultistSortingOrder = 220;

        /// <summary>
        /// The alpha of 0.84 lets the scene show faintly through the full-screen dim behind the
        /// window.
        /// </summary>
        private static readonly Color OverlayDim = new Color(0.03f, 0.02f, 0.06f, 0.84f);
        private static readonly Color WindowBg = new Color(0.09f, 0.07f, 0.12f, 0.985f);
        private static readonly Color HeaderBg = new Color(0.12f, 0.09f, 0.16f, 1f);
        private static readonly Color PortraitWell = new Color(0.05f, 0.04f, 0.07f, 1f);
        private static readonly Color TextBody = new Color(0.94f, 0.90f, 0.82f, 1f);
        private static readonly Color TextMuted = new Color(0.72f, 0.64f, 0.52f, 1f);
        private static readonly Color ButtonFace = new Color(0.20f, 0.14f, 0.10f, 1f);

        /// <summary>
        /// When left empty, Awake and SetCameraLocked look it up in the scene.
        /// </summary>
        [SerializeField] private StrategyCameraController _camera;
        [SerializeField] private WorldClock _worldClock;
        /// <summary>
        /// Full-screen root that holds the dim and the window; its active state is what actually
        /// shows or hides the modal.
        /// </summary>
        [SerializeField] private RectTransform _overlayRoot;
        [SerializeField] private RectTransform _window;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Image _portraitImage;
        [SerializeField] private Text _titleText;
        [SerializeField] private Text _nameText;
        [SerializeField] private Text _bodyText;
        [SerializeField] private Button _okButton;
        [SerializeField] private ScrollRect _bodyScroll;
        /// <summary>
        /// When false, missing references are not rebuilt, but an overlay without the
        /// "Window/Header" child is still rebuilt.
        /// </summary>
        [SerializeField] private bool _buildIfMissing = true;

        /// <summary>
        /// Set by Show and cleared by HideImmediate before the close callback runs.
        /// </summary>
        private bool _isShown;
        /// <summary>
        /// Set on every lock so an unlock only releases input this modal locked itself.
        /// </summary>
        private bool _cameraLockedByUs;
        /// <summary>
        /// True from the first PauseSimulation until RestorePause; it stops a second Show from
        /// recording the clock's state again.
        /// </summary>
        private bool _pausedByUs;
        /// <summary>
        /// The clock's pause state seen when the modal first paused it; if the user had already
        /// paused, RestorePause leaves the clock paused.
        /// </summary>
        private bool _wasPausedBeforeShow;
        /// <summary>
        /// One-shot: HideImmediate clears it before invoking it, and a new Show replaces any
        /// pending callback without calling it.
        /// </summary>
        private System.Action _onClosed;
        /// <summary>Модальный флаг: окно открыто.</summary>
        public bool IsShown => _isShown;

        /// <summary>
        /// Resolves references, ensures the layout, canvas and button listener, then hides the
        /// overlay in play mode so the modal starts closed.
        /// </summary>
        private void Awake()
        {
            if (_camera == null)
                _camera = FindFirstObjectByType<StrategyCameraController>();

            if (_worldClock == null)
                _worldClock = WorldClock.Resolve();

            EnsureLayout();
            EnsureOverlayCanvas();
            WireOk();

            // HideImmediate also invokes _onClosed, but no callback has been stored yet when Awake
            // runs.
            if (Application.isPlaying)
                HideImmediate();
        }

        /// <summary>
        /// Cancels tweens and voice and releases the camera lock and pause so that destroying an
        /// open modal cannot leave the game locked or paused; the close callback is not invoked
        /// here.
        /// </summary>
        private void OnDestroy()
        {
            KillTween();
            StopVoice();
            SetCameraLocked(false);
            RestorePause();
        }

        /// <summary>
        /// Convenience overload without a voice line; the default event reference it passes is
        /// checked by PlayVoice and is expected not to play anything.
        /// </summary>
        public void Show(Sprite portrait, string text, System.Action onClosed = null)
        {
            Show(portrait, text, default, onClosed);
        }

        /// <summary>
        /// Order matters: content and layout are set before the overlay is activated, and the
        /// camera lock, pause and voice come last, once the window is visible.
        /// </summary>
        public void Show(Sprite portrait, string text, EventReference voiceEvent, System.Action onClosed = null)
        {
            EnsureLayout();
            // If the layout still has no overlay or window, nothing is shown, and onClosed is
            // neither stored nor ever invoked.
            if (_overlayRoot == null || _window == null)
                return;

            // Reports a Cultist-kind opening to UiExclusiveHub before anything on this modal
            // changes.
            UiExclusiveHub.NotifyOpeningStatic(UiExclusiveKind.Cultist);

            if (_portraitImage != null)
            {
                _portraitImage.sprite = portrait;
                // A null sprite hides both the Image and its object, so no blank white square is
                // drawn in the frame.
                bool hasPortrait = portrait != null;
                _portraitImage.enabled = hasPortrait;
                _portraitImage.gameObject.SetActive(hasPortrait);
            }

            if (_bodyText != null)
                _bodyText.text = text ?? string.Empty;

            // Runs before activation so the scroll content height already matches the new text.
            RefreshBodyLayout();

            gameObject.SetActive(true);
            // Stored once active: a first Show wakes the modal, and Awake's HideImmediate would fire it at once.
            _onClosed = onClosed;
            _overlayRoot.gameObject.SetActive(true);
            // Repeated here as well as in Awake, in case the canvas settings were changed while
            // the modal was hidden.
            EnsureOverlayCanvas();
            // Moves this object to the end of its parent's children, which draws it after its
            // siblings.
            transform.SetAsLastSibling();

            // Stops any appear tweens from an earlier Show before the scale and alpha are reset.
            KillTween();

            _window.localScale = Vector3.one * AppearFromScale;

            // Without a CanvasGroup the window still scales in, but no fade runs and raycast
            // blocking is not toggled here.
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
                _canvasGroup.blocksRaycasts = true;
                _canvasGroup.interactable = true;

                // Fade tween keyed to this component, which is one of the two targets KillTween
                // cancels.
                DOTween.To(
                        t =>
                        {
                            if (_canvasGroup != null)
                                _canvasGroup.alpha = t;
                        },
                        AppearDuration,
                        Ease.OutCubic,
                        this);
            }

            // Scale tween keyed to _window, the other KillTween target; LerpUnclamped lets an
            // eased value above 1 carry the scale past 1 instead of clamping it.
            DOTween.To(
                    t =>
                    {
                        if (_window != null)
                            _window.localScale =
                                Vector3.one * Mathf.LerpUnclamped(AppearFromScale, 1f, t);
                    },
                    AppearDuration,
                    Ease.OutBack,
                    _window);

            // A normalized position of 1 is the top of a vertical ScrollRect, so each new line
            // starts at its first line.
            if (_bodyScroll != null)
                _bodyScroll.verticalNormalizedPosition = 1f;

            _isShown = true;

            // The lock is applied on every Show; PauseSimulation's guard keeps a repeated Show
            // from overwriting the recorded pause state.
            SetCameraLocked(true);
            PauseSimulation();
            PlayVoice(voiceEvent);
        }

        /// <summary>
        /// There is no fade-out: Hide closes at once through the same path as the OK button.
        /// </summary>
        public void Hide()
        {
            HideImmediate();
        }

        /// <summary>
        /// Closes without animation and can be called when already hidden; the camera and pause
        /// restores are guarded by their own flags.
        /// </summary>
        public void HideImmediate()
        {
            // The voice is stopped on every close, even when this Show played none, because
            // StopVoice asks the audio service to stop without checking who started it.
            KillTween();
            StopVoice();
            _isShown = false;
            SetCameraLocked(false);
            RestorePause();
            // Resets the scale so the next Show always starts its scale-in from 0.94, even if a
            // tween was cut short.
            if (_window != null)
                _window.localScale = Vector3.one;

            // Turns off raycast blocking and interaction so the hidden CanvasGroup no longer takes
            // input.
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
                _canvasGroup.blocksRaycasts = false;
                _canvasGroup.interactable = false;
            }

            if (_overlayRoot != null)
                _overlayRoot.gameObject.SetActive(false);

            // The field is cleared before the call, so a callback that opens the modal again keeps
            // the callback it passes to Show, and a second close cannot fire the old callback
            // twice.
            var callback = _onClosed;
            _onClosed = null;
            callback?.Invoke();
        }

        /// <summary>
        /// Cancels the tweens Show starts on both targets; the false argument is passed as it
        /// stands and its meaning belongs to the Tweening library.
        /// </summary>
        private void KillTween()
        {
            DOTween.Kill(this, false);
            if (_window != null)
                DOTween.Kill(_window, false);
        }

        /// <summary>
        /// Removing the listener first keeps one listener even though both Awake and EnsureLayout
        /// call this method.
        /// </summary>
        private void WireOk()
        {
            if (_okButton == null)
                return;

            _okButton.onClick.RemoveListener(OnOkClicked);
            _okButton.onClick.AddListener(OnOkClicked);
        }

        private void OnOkClicked()
        {
            HideImmediate();
        }

        /// <summary>
        /// Static because it only goes through FmodAudioService; the null-conditional call does
        /// nothing when no service is resolved.
        /// </summary>
        private static void PlayVoice(EventReference voiceEvent)
        {
            if (voiceEvent.IsNull)
                return;

            FmodAudioService.Resolve()?.PlayVoice(voiceEvent);
        }

        private static void StopVoice()
        {
            FmodAudioService.Resolve()?.StopVoice();
        }

        /// <summary>
        /// Records whether the clock was already paused and pauses it only if not, so RestorePause
        /// can return it to exactly that state.
        /// </summary>
        private void PauseSimulation()
        {
            // The clock is looked up again here in case it did not exist yet when Awake ran.
            if (_worldClock == null)
                _worldClock = WorldClock.Resolve();

            if (_worldClock == null || _pausedByUs)
                return;

            _wasPausedBeforeShow = _worldClock.IsPaused;
            if (!_wasPausedBeforeShow)
                _worldClock.SetPaused(true);

            _pausedByUs = true;
        }

        /// <summary>Восстанавливаем только тот флаг паузы, который сами и выставили.</summary>
        private void RestorePause()
        {
            // Returns at once when this modal never paused, so repeated hides or a hide with no
            // Show never touch the clock.
            if (!_pausedByUs)
                return;

            // The flag is cleared before the clock lookup, so even without a clock the next Show
            // records the state afresh.
            _pausedByUs = false;
            if (_worldClock == null)
                _worldClock = WorldClock.Resolve();

            // Example: the user paused, then a cultist line opened; _wasPausedBeforeShow is true,
            // so closing keeps the game paused.
            if (_worldClock != null && !_wasPausedBeforeShow)
                _worldClock.SetPaused(false);
        }

        /// <summary>
        /// Locking always applies and marks ownership; unlocking only happens when this modal made
        /// the last lock.
        /// </summary>
        private void SetCameraLocked(bool locked)
        {
            if (_camera == null)
                _camera = FindFirstObjectByType<StrategyCameraController>();

            if (_camera == null)
                return;

            if (locked)
            {
                _camera.SetInputLocked(true);
                _cameraLockedByUs = true;
            }
            else if (_cameraLockedByUs)
            {
                _camera.SetInputLocked(false);
                _cameraLockedByUs = false;
            }
        }

        /// <summary>
        /// Sizes the body text to its preferred height and the scroll content to at least the
        /// viewport, so short text does not scroll and long text scrolls to its end.
        /// </summary>
        private void RefreshBodyLayout()
        {
            if (_bodyText == null)
                return;

            // Forces a canvas rebuild so preferredHeight reflects the text just set rather than
            // the previous one.
            Canvas.ForceUpdateCanvases();
            var bodyRect = _bodyText.rectTransform;
            float preferred = _bodyText.preferredHeight;
            // Sets a 40-unit minimum height, so empty text still has a small box.
            bodyRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                Mathf.Max(preferred, 40f));

            if (_bodyScroll != null && _bodyScroll.content != null)
            {
                // Without a viewport, the text's own height is used as the comparison value.
                float viewport = _bodyScroll.viewport != null
                    ? _bodyScroll.viewport.rect.height
                    : preferred;

                // The extra 12 units leave space below the last line; e.g. preferred 300 with a
                // 384 viewport gives 384, while preferred 500 gives 512.
                _bodyScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                    Mathf.Max(preferred + 12f, viewport));
            }
        }

        /// <summary>
        /// A Canvas on this object with overrideSorting draws the modal by its own order instead of
        /// its parent canvas's.
        /// </summary>
        private void EnsureOverlayCanvas()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null)
                canvas = gameObject.AddComponent<Canvas>();

            canvas.overrideSorting = true;
            if (canvas.sortingOrder < CultistSortingOrder)
                canvas.sortingOrder = CultistSortingOrder;

            // A nested Canvas needs its own GraphicRaycaster for the OK button and the scroll area
            // to receive pointer events.
            if (GetComponent<GraphicRaycaster>() == null)
                gameObject.AddComponent<GraphicRaycaster>();
        }

        /// <summary>
        /// Decides whether to rebuild: either the overlay lacks the header marker, or a core
        /// reference is still missing after lookup.
        /// </summary>
        private void EnsureLayout()
        {
            ResolveMissingRefs();

            bool needsCultistLayout =
                _overlayRoot != null && _overlayRoot.Find("Window/Header") == null;

            bool needsBuild = _overlayRoot == null || _window == null || _bodyText == null
                || _okButton == null || _canvasGroup == null;

            if (!needsCultistLayout && !needsBuild)
                return;

            // A missing core reference alone is not rebuilt when building is turned off, but an
            // overlay without the expected layout is always replaced.
            if (!_buildIfMissing && !needsCultistLayout)
                return;

            BuildHierarchy();
            // The rebuild creates a new OK button, so the listener must be attached to it.
            WireOk();
        }

        /// <summary>
        /// Each lookup uses the child paths that BuildHierarchy creates, so a previously built
        /// hierarchy is found again without a rebuild.
        /// </summary>
        private void ResolveMissingRefs()
        {
            if (_canvasGroup == null)
                _canvasGroup = GetComponent<CanvasGroup>();

            if (_overlayRoot == null)
                _overlayRoot = transform.Find("Overlay") as RectTransform;

            if (_window == null)
                _window = _overlayRoot != null ? _overlayRoot.Find("Window") as RectTransform : null;

            // Every other lookup is relative to the window, so without it they are skipped and
            // stay empty.
            if (_window == null)
                return;

            if (_titleText == null)
                _titleText = _window.Find("Header/Title")?.GetComponent<Text>();

            if (_nameText == null)
                _nameText = _window.Find("NamePlate/Label")?.GetComponent<Text>();

            if (_portraitImage == null)
            {
                var portraitRoot = _window.Find("PortraitFrame/Portrait");
                if (portraitRoot != null)
                    _portraitImage = portraitRoot.GetComponent<Image>();
            }

            if (_bodyScroll == null)
            {
                var scrollRoot = _window.Find("BodyScroll");
                if (scrollRoot != null)
                    _bodyScroll = scrollRoot.GetComponent<ScrollRect>();
            }

            if (_bodyText == null)
            {
                // Falls back to the first Text under the window, inactive objects included, when
                // the expected path is absent.
                _bodyText = _window.Find("BodyScroll/Viewport/Content/Body")?.GetComponent<Text>()
                    ?? _window.GetComponentInChildren<Text>(true);
            }

            if (_okButton == null)
            {
                var okRoot = _window.Find("OkButton");
                if (okRoot != null)
                    _okButton = okRoot.GetComponent<Button>();
            }
        }

        /// <summary>
        /// Replaces any existing overlay with a new one and reassigns every UI reference to the new
        /// objects.
        /// </summary>
        private void BuildHierarchy()
        {
            var rt = GetComponent<RectTransform>();
            if (rt == null)
                rt = gameObject.AddComponent<RectTransform>();
            // The modal root covers its whole parent, so the dim overlay can cover the whole
            // screen.
            StretchFull(rt);

            if (_canvasGroup == null)
                _canvasGroup = gameObject.GetComponent<CanvasGroup>();
                if (_canvasGroup == null) _canvasGroup = gameObject.AddComponent<CanvasGroup>();

            if (_overlayRoot != null)
            {
                // The old overlay is destroyed and its references cleared before the new children
                // are created under this object.
                Destroy(_overlayRoot.gameObject);
                _overlayRoot = null;
                _window = null;
            }

            // ─── Overlay (dim) ───
            var overlayGo = new GameObject("Overlay", typeof(RectTransform), typeof(Image));
            overlayGo.layer = 5;
            overlayGo.transform.SetParent(transform, false);
            _overlayRoot = overlayGo.GetComponent<RectTransform>();
            StretchFull(_overlayRoot);

            var dimImage = overlayGo.GetComponent<Image>();
            dimImage.color = OverlayDim;
            // Raycast target on the full-screen dim so clicks outside the window do not reach the
            // UI underneath.
            dimImage.raycastTarget = true;

            // ─── Window ───
            var windowGo = new GameObject("Window", typeof(RectTransform), typeof(Image));
            windowGo.layer = 5;
            windowGo.transform.SetParent(_overlayRoot, false);
            _window = windowGo.GetComponent<RectTransform>();
            _window.anchorMin = new Vector2(0.5f, 0.5f);
            _window.anchorMax = new Vector2(0.5f, 0.5f);
            _window.pivot = new Vector2(0.5f, 0.5f);
            _window.sizeDelta = new Vector2(WindowWidth, WindowHeight);

            // A negative outset pushes the border 3 units outside the window on every side, and
            // placing it first draws it behind the fill, leaving a 3-unit gold edge.
            CreateBorder(_window, "OuterBorder", UiChrome.TitleGold, -3f, asFirst: true);

            var windowFill = new GameObject("Fill", typeof(RectTransform), typeof(Image))
            {
                layer = 5
            };
            windowFill.transform.SetParent(_window, false);
            var fillRt = windowFill.GetComponent<RectTransform>();
            StretchFull(fillRt);
            // The fill is inset 3 units, so the fill sits inside the window edges and the border
            // shows only around them.
            fillRt.offsetMin = new Vector2(3f, 3f);
            fillRt.offsetMax = new Vector2(-3f, -3f);
            var fillImage = windowFill.GetComponent<Image>();
            fillImage.color = WindowBg;
            fillImage.raycastTarget = true;

            var windowImage = windowGo.GetComponent<Image>();
            // The window's own Image is made fully transparent; the border and fill children draw
            // the visible frame.
            if (windowImage != null)
                windowImage.color = new Color(0f, 0f, 0f, 0f);

            // ─── Header bar ───
            var headerGo = new GameObject(LayoutMarker, typeof(RectTransform), typeof(Image));
            headerGo.layer = 5;
            headerGo.transform.SetParent(_window, false);
            var headerRt = headerGo.GetComponent<RectTransform>();
            headerRt.anchorMin = new Vector2(0f, 1f);
            headerRt.anchorMax = new Vector2(1f, 1f);
            headerRt.pivot = new Vector2(0.5f, 1f);
            headerRt.anchoredPosition = new Vector2(0f, -4f);
            // Stretches across the window minus 4 units per side, 56 high, 4 units below the top
            // edge.
            headerRt.sizeDelta = new Vector2(-8f, 56f);

            var headerImage = headerGo.GetComponent<Image>();
            headerImage.color = HeaderBg;
            headerImage.raycastTarget = false;

            var titleGo = new GameObject("Title", typeof(RectTransform), typeof(Text))
            {
                layer = 5
            };
            titleGo.transform.SetParent(headerGo.transform, false);
            var titleRt = titleGo.GetComponent<RectTransform>();
            StretchFull(titleRt);
            titleRt.offsetMin = new Vector2(24f, 4f);
            titleRt.offsetMax = new Vector2(-24f, -4f);
            _titleText = titleGo.GetComponent<Text>();
            UiFont.Apply(_titleText, 26, FontStyle.Bold, TextAnchor.MiddleCenter, UiChrome.TitleGold);
            _titleText.verticalOverflow = VerticalWrapMode.Overflow;
            _titleText.text = "Таинственный гость";
            _titleText.raycastTarget = false;

            var rule = new GameObject("HeaderRule", typeof(RectTransform), typeof(Image))
            {
                layer = 5
            };
            rule.transform.SetParent(_window, false);
            var ruleRt = rule.GetComponent<RectTransform>();
            ruleRt.anchorMin = new Vector2(0f, 1f);
            ruleRt.anchorMax = new Vector2(1f, 1f);
            ruleRt.pivot = new Vector2(0.5f, 1f);
            // At 60 units down, the 2-unit rule lies just under the header (4 + 56), inset 24
            // units per side.
            ruleRt.anchoredPosition = new Vector2(0f, -60f);
            ruleRt.sizeDelta = new Vector2(-48f, 2f);
            var ruleImage = rule.GetComponent<Image>();
            ruleImage.color = new Color(UiChrome.TitleGold.r, UiChrome.TitleGold.g, UiChrome.TitleGold.b, 0.55f);
            ruleImage.raycastTarget = false;

            float margin = 28f;
            float portraitX = margin;
            // Vertical offset from the window top shared by the portrait frame and the name plate
            // below it.
            float titleTop = 78f;
            var portraitFrame = new GameObject("PortraitFrame", typeof(RectTransform), typeof(Image))
            {
                layer = 5
            };
            portraitFrame.transform.SetParent(_window, false);
            var framePortraitRt = portraitFrame.GetComponent<RectTransform>();
            framePortraitRt.anchorMin = new Vector2(0f, 1f);
            framePortraitRt.anchorMax = new Vector2(0f, 1f);
            framePortraitRt.pivot = new Vector2(0f, 1f);
            framePortraitRt.anchoredPosition = new Vector2(portraitX, -titleTop);
            framePortraitRt.sizeDelta = new Vector2(PortraitSize + 12f, PortraitSize + 12f);

            var frameImage = portraitFrame.GetComponent<Image>();
            frameImage.color = UiChrome.TitleGold;
            frameImage.raycastTarget = false;

            var portraitWell = new GameObject("Well", typeof(RectTransform), typeof(Image))
            {
                layer = 5
            };
            portraitWell.transform.SetParent(portraitFrame.transform, false);
            var wellRt = portraitWell.GetComponent<RectTransform>();
            StretchFull(wellRt);
            // The well is inset 3 units and the portrait 6 units inside the 188 frame, so the
            // sprite fills 176 units over a dark background with a gold edge.
            wellRt.offsetMin = new Vector2(3f, 3f);
            wellRt.offsetMax = new Vector2(-3f, -3f);
            var wellImage = portraitWell.GetComponent<Image>();
            wellImage.color = PortraitWell;
            wellImage.raycastTarget = false;

            var portraitGo = new GameObject("Portrait", typeof(RectTransform), typeof(Image))
            {
                layer = 5
            };
            portraitGo.transform.SetParent(portraitFrame.transform, false);
            var portraitRt = portraitGo.GetComponent<RectTransform>();
            StretchFull(portraitRt);
            portraitRt.offsetMin = new Vector2(6f, 6f);
            portraitRt.offsetMax = new Vector2(-6f, -6f);
            _portraitImage = portraitGo.GetComponent<Image>();
            // Keeps the sprite's aspect ratio inside the square instead of stretching it.
            _portraitImage.preserveAspect = true;
            _portraitImage.color = Color.white;
            _portraitImage.raycastTarget = false;

            var namePlate = new GameObject("NamePlate", typeof(RectTransform), typeof(Image))
            {
                layer = 5
            };
            namePlate.transform.SetParent(_window, false);
            var nameRt = namePlate.GetComponent<RectTransform>();
            nameRt.anchorMin = new Vector2(0f, 1f);
            nameRt.anchorMax = new Vector2(0f, 1f);
            nameRt.pivot = new Vector2(0f, 1f);
            // Example: 78 + 176 + 20 = 274 units down; the frame ends at 78 + 188 = 266, so the
            // plate sits 8 units below it.
            nameRt.anchoredPosition = new Vector2(portraitX, -(titleTop + PortraitSize + 20f));
            nameRt.sizeDelta = new Vector2(PortraitSize + 12f, 36f);
            var namePlateImage = namePlate.GetComponent<Image>();
            namePlateImage.color = HeaderBg;
            namePlateImage.raycastTarget = false;

            var nameLabel = new GameObject("Label", typeof(RectTransform), typeof(Text))
            {
                layer = 5
            };
            nameLabel.transform.SetParent(namePlate.transform, false);
            var nameLabelRt = nameLabel.GetComponent<RectTransform>();
            StretchFull(nameLabelRt);
            nameLabelRt.offsetMin = new Vector2(4f, 2f);
            nameLabelRt.offsetMax = new Vector2(-4f, -2f);
            _nameText = nameLabel.GetComponent<Text>();
            UiFont.Apply(_nameText, 16, FontStyle.Italic, TextAnchor.MiddleCenter, TextMuted);
            _nameText.verticalOverflow = VerticalWrapMode.Overflow;
            _nameText.text = "Незнакомец";
            _nameText.raycastTarget = false;

            // 28 + 176 + 28 = 232, so the body starts 28 units to the right of the portrait's left
            // column.
            float bodyLeft = portraitX + PortraitSize + 28f;
            var scrollGo = new GameObject("BodyScroll",
                typeof(RectTransform), typeof(ScrollRect), typeof(Image), typeof(RectMask2D))
            {
                layer = 5
            };
            scrollGo.transform.SetParent(_window, false);
            var scrollRt = scrollGo.GetComponent<RectTransform>();
            scrollRt.anchorMin = new Vector2(0f, 0f);
            scrollRt.anchorMax = new Vector2(1f, 1f);
            scrollRt.offsetMin = new Vector2(bodyLeft, 78f);
            // Inset 78 units from both top and bottom; with a 560 window this gives a
            // 404-unit-tall scroll area, clear of the header above and the OK button below.
            scrollRt.offsetMax = new Vector2(-28f, -78f);

            var scrollImage = scrollGo.GetComponent<Image>();
            scrollImage.color = new Color(0.04f, 0.03f, 0.06f, 0.35f);
            // Raycast target over the whole scroll area so wheel and drag input reach the
            // ScrollRect.
            scrollImage.raycastTarget = true;

            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D))
            {
                layer = 5
            };
            viewport.transform.SetParent(scrollGo.transform, false);
            var viewportRt = viewport.GetComponent<RectTransform>();
            StretchFull(viewportRt);
            viewportRt.offsetMin = new Vector2(14f, 10f);
            // Viewport insets of 14 and 10 units pad the text inside the tinted scroll background.
            viewportRt.offsetMax = new Vector2(-14f, -10f);

            var content = new GameObject("Content", typeof(RectTransform))
            {
                layer = 5
            };
            content.transform.SetParent(viewport.transform, false);
            var contentRt = content.GetComponent<RectTransform>();
            contentRt.anchorMin = new Vector2(0f, 1f);
            contentRt.anchorMax = new Vector2(1f, 1f);
            contentRt.pivot = new Vector2(0.5f, 1f);
            contentRt.anchoredPosition = Vector2.zero;
            // Top-anchored with full width; the 100 height is a starting value that
            // RefreshBodyLayout replaces.
            contentRt.sizeDelta = new Vector2(0f, 100f);

            var bodyGo = new GameObject("Body", typeof(RectTransform), typeof(Text))
            {
                layer = 5
            };
            bodyGo.transform.SetParent(content.transform, false);
            var bodyRt = bodyGo.GetComponent<RectTransform>();
            bodyRt.anchorMin = new Vector2(0f, 1f);
            bodyRt.anchorMax = new Vector2(1f, 1f);
            bodyRt.pivot = new Vector2(0.5f, 1f);
            bodyRt.anchoredPosition = Vector2.zero;
            bodyRt.sizeDelta = new Vector2(0f, 100f);

            _bodyText = bodyGo.GetComponent<Text>();
            UiFont.Apply(_bodyText, 19, FontStyle.Normal, TextAnchor.UpperLeft, TextBody);
            _bodyText.lineSpacing = 1.15f;
            _bodyText.verticalOverflow = VerticalWrapMode.Overflow;
            _bodyText.raycastTarget = false;

            var fitter = bodyGo.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // The fitter keeps the body text's height at its preferred size as the text changes,
            // alongside the manual sizing in RefreshBodyLayout.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _bodyScroll = scrollGo.GetComponent<ScrollRect>();
            _bodyScroll.content = contentRt;
            _bodyScroll.viewport = viewportRt;
            _bodyScroll.horizontal = false;
            _bodyScroll.vertical = true;
            // Clamped movement stops dragging past either end of the content.
            _bodyScroll.movementType = ScrollRect.MovementType.Clamped;
            _bodyScroll.scrollSensitivity = 32f;

            // ─── OK button ───
            var okGo = new GameObject("OkButton", typeof(RectTransform), typeof(Image), typeof(Button))
            {
                layer = 5
            };
            okGo.transform.SetParent(_window, false);
            var okRt = okGo.GetComponent<RectTransform>();
            okRt.anchorMin = new Vector2(1f, 0f);
            okRt.anchorMax = new Vector2(1f, 0f);
            okRt.pivot = new Vector2(1f, 0f);
            // Bottom-right corner, 28 units from the right and 22 from the bottom, inside the
            // 78-unit bottom margin of the body area.
            okRt.anchoredPosition = new Vector2(-28f, 22f);
            okRt.sizeDelta = new Vector2(200f, 48f);

            var okImage = okGo.GetComponent<Image>();
            okImage.color = UiChrome.TitleGold;

            _okButton = okGo.GetComponent<Button>();
            var okColors = _okButton.colors;
            okColors.normalColor = Color.white;
            okColors.highlightedColor = new Color(1.15f, 1.10f, 0.92f, 1f);
            okColors.pressedColor = new Color(0.82f, 0.78f, 0.70f, 1f);
            okColors.selectedColor = okColors.highlightedColor;
            okColors.fadeDuration = 0.08f;
            // The colors copy is edited and assigned back whole, since the colors block is a
            // value, not a reference.
            _okButton.colors = okColors;

            var okFace = new GameObject("Face", typeof(RectTransform), typeof(Image))
            {
                layer = 5
            };
            okFace.transform.SetParent(okGo.transform, false);
            var okFaceRt = okFace.GetComponent<RectTransform>();
            StretchFull(okFaceRt);
            okFaceRt.offsetMin = new Vector2(2f, 2f);
            // The face is inset 2 units inside the gold button image, which leaves a gold rim, and
            // it does not take raycasts.
            okFaceRt.offsetMax = new Vector2(-2f, -2f);
            var okFaceImage = okFace.GetComponent<Image>();
            okFaceImage.color = ButtonFace;
            okFaceImage.raycastTarget = false;

            var okLabel = new GameObject("Label", typeof(RectTransform), typeof(Text))
            {
                layer = 5
            };
            okLabel.transform.SetParent(okGo.transform, false);
            StretchFull(okLabel.GetComponent<RectTransform>());
            var okText = okLabel.GetComponent<Text>();
            UiFont.Apply(okText, 20, FontStyle.Bold, TextAnchor.MiddleCenter, UiChrome.TitleGold);
            okText.verticalOverflow = VerticalWrapMode.Overflow;
            okText.text = "Продолжить";
            okText.raycastTarget = false;

            // The built UI starts hidden and appears only through Show.
            _overlayRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Stretches a new Image over the parent, offset by outset on every side; a negative outset
        /// extends it beyond the parent.
        /// </summary>
        private static void CreateBorder(RectTransform parent, string name, Color color, float outset, bool asFirst)
        {
            var border = new GameObject(name, typeof(RectTransform), typeof(Image))
            {
                layer = 5
            };
            border.transform.SetParent(parent, false);
            var rt = border.GetComponent<RectTransform>();
            StretchFull(rt);
            rt.offsetMin = new Vector2(outset, outset);
            rt.offsetMax = new Vector2(-outset, -outset);
            var image = border.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;

            if (asFirst)
                border.transform.SetAsFirstSibling();
        }

        /// <summary>
        /// Fills the parent with no offsets and also resets the scale to one.
        /// </summary>
        private static void StretchFull(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localScale = Vector3.one;
        }
    }
}
