/*
 * Drives a tutorial speech panel that shows a speaker's portrait, name and text, optionally over a
 * dimming modal blocker, and reports a "continue" click back to its caller. Show is the entry
 * point: a first call plays an appear tween, a later call while shown either swaps the text
 * instantly (non-modal) or plays a fade-out/fade-in page switch (modal). Each tween ends by
 * setting the final layout and enabling the buttons. Clicks are ignored until then. KillTween,
 * HideImmediate and the tween callbacks share _switching, the cached body rest position and
 * _shownPos, so any new animation first kills the running one. Voice lines go through
 * FmodAudioService and are stopped on switch, hide and destroy.
 */
using System;
using FMODUnity;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Панель-ассистент обучения: анимированный баннер,
    /// модальный слой, кнопка «Далее». Появление и смена страниц — твины.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class AssistantSpeechPanel : MonoBehaviour
    {
        [Header("Art (optional defaults)")]
        [SerializeField] private Sprite _defaultPortrait;

        [Header("Tween")]
        [SerializeField] private float _appearDuration = 0.42f;
        [SerializeField] private float _switchOutDuration = 0.16f;
        [SerializeField] private float _switchInDuration = 0.28f;

        /// <summary>
        /// Vertical distance in pixels the panel rises from while appearing: the appear tween
        /// starts 48 below _shownPos.
        /// </summary>
        private const float AppearSlide = 48f;
        private const float AppearDuration = 0.42f;
        private const float SwitchOutDuration = 0.16f;
        private const float SwitchInDuration = 0.28f;
        /// <summary>
        /// Vertical distance in pixels the body text moves up when the old page fades out, and
        /// comes from below when the new one fades in.
        /// </summary>
        private const float BodySlide = 18f;

        private static readonly Vector2 FallbackPos = new Vector2(-24f, 168f);

        /// <summary>
        /// Anchored position the panel rests at while shown; recomputed on every Show and used as
        /// the end point of every tween and as the reset position on hide.
        /// </summary>
        private Vector2 _shownPos = FallbackPos;

        [Header("Refs")]
        [SerializeField] private RectTransform _root;
        [SerializeField] private RectTransform _modalBlocker;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Image _bubbleImage;
        [SerializeField] private Image _portraitImage;
        [SerializeField] private Text _nameText;
        [SerializeField] private Text _bodyText;
        [SerializeField] private Button _continueButton;

        private Action _onContinue;
        private bool _isShown;
        /// <summary>
        /// True only during a modal page switch; OnContinueClicked ignores clicks while it is set.
        /// </summary>
        private bool _switching;
        private Image _blockerImage;
        private Button _bubbleButton;
        private RectTransform _bodyRt;
        /// <summary>
        /// Body text position captured once and treated as its rest position; the tweens offset the
        /// body relative to it and RestoreBodyPos puts it back.
        /// </summary>
        private Vector2 _bodyRestPos;
        private bool _bodyRestCached;
        private EventReference _pendingVoice;

        public bool IsShown => _isShown;

        private void Awake()
        {
            // Caches and wiring are repeated in Show, because Show may run before Awake has been
            // called; both methods are safe to call more than once.
            CacheExtras();
            WireButtons();
            // Hiding only in play mode leaves the panel visible while it is edited outside play
            // mode.
            if (Application.isPlaying)
                HideImmediate();
        }

        private void OnDestroy()
        {
            // Stops tweens that target _root or this, so their callbacks don't touch a destroyed
            // panel.
            KillTween();
            UnwireButtons();
            StopVoice();
        }

        public void Show(
            string body,
            Sprite portrait,
            string speakerName,
            TutorialSpeechMode mode,
            Action onContinue = null)
        {
            // Forwards with a default EventReference, which PlayLineVoice treats as no voice.
            Show(body, portrait, speakerName, mode, default, onContinue);
        }

        public void Show(
            string body,
            Sprite portrait,
            string speakerName,
            TutorialSpeechMode mode,
            EventReference voiceEvent,
            Action onContinue = null)
        {
            if (_root == null)
                return;

            CacheExtras();
            WireButtons();

            // Read before _isShown is set below: it decides between an appear animation and a page
            // switch.
            bool switching = _isShown;
            bool modal = mode == TutorialSpeechMode.Modal;

            gameObject.SetActive(true);
            // Stored once active: a first Show wakes the panel, and Awake's HideImmediate would clear them.
            _onContinue = onContinue;
            _pendingVoice = voiceEvent;
            _root.gameObject.SetActive(true);
            // Moves the panel last among its siblings so it draws above them.
            transform.SetAsLastSibling();

            if (_modalBlocker != null)
                _modalBlocker.gameObject.SetActive(modal);

            _shownPos = ResolveShownPosition();

            _isShown = true;
            if (switching)
            {
                // Non-modal page changes are applied at once, with no switch animation, and keep
                // clicks passing through.
                if (!modal)
                {
                    SnapContent(body, portrait, speakerName, modal: false);
                    return;
                }

                PlaySwitch(body, portrait, speakerName, modal);
                return;
            }

            ApplyContent(body, portrait, speakerName);
            // Buttons stay disabled during the appear tween; its completion enables them.
            ApplyModalInteractable(modal, interactable: false);
            PlayLineVoice(_pendingVoice);
            PlayAppear(modal);
        }

        /// <summary>Поверх остальных элементов того же родителя.</summary>
        public void BringToFront()
        {
            if (isActiveAndEnabled)
                transform.SetAsLastSibling();
        }

        /// <summary>
        /// Cancels any running animation and puts the panel straight into its final shown state
        /// with the new content and voice.
        /// </summary>
        private void SnapContent(string body, Sprite portrait, string speakerName, bool modal)
        {
            KillTween();
            _switching = false;
            ApplyContent(body, portrait, speakerName);
            RestoreBodyPos();
            PlayLineVoice(_pendingVoice);
            if (_root != null)
            {
                _root.gameObject.SetActive(true);
                _root.anchoredPosition = _shownPos;
                _root.localScale = Vector3.one;
            }

            if (_canvasGroup != null)
                _canvasGroup.alpha = 1f;

            ApplyModalInteractable(modal, interactable: true);
        }

        public void HideImmediate()
        {
            KillTween();
            StopVoice();
            _isShown = false;
            _switching = false;
            // Dropping the callback means a click that arrives after hiding cannot fire an old
            // page's continuation.
            _onContinue = null;
            _pendingVoice = default;

            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
                _canvasGroup.blocksRaycasts = false;
                _canvasGroup.interactable = false;
            }

            if (_root != null)
            {
                _root.localScale = Vector3.one;
                // Resets scale and position so a later Show, whose ResolveShownPosition reads
                // _root.anchoredPosition, starts from the rest layout rather than a mid-tween one.
                _root.anchoredPosition = _shownPos;
                _root.gameObject.SetActive(false);
            }

            RestoreBodyPos();

            if (_modalBlocker != null)
                _modalBlocker.gameObject.SetActive(false);
        }

        private void ApplyContent(string body, Sprite portrait, string speakerName)
        {
            // An explicit portrait wins, then the inspector default; when both are null the
            // portrait object is hidden entirely.
            Sprite activePortrait = portrait != null ? portrait : _defaultPortrait;
            if (_portraitImage != null)
            {
                _portraitImage.sprite = activePortrait;
                bool hasPortrait = activePortrait != null;
                _portraitImage.enabled = hasPortrait;
                _portraitImage.gameObject.SetActive(hasPortrait);
            }

            if (_nameText != null)
                _nameText.text = string.IsNullOrWhiteSpace(speakerName) ? "Помощник" : speakerName;

            if (_bodyText != null)
                _bodyText.text = body ?? string.Empty;
        }

        private static void PlayLineVoice(EventReference voiceEvent)
        {
            FmodAudioService fmod = FmodAudioService.Resolve();
            // A missing audio service or a null event reference simply means the line plays
            // silently.
            if (fmod == null || voiceEvent.IsNull)
                return;
            fmod.PlayVoice(voiceEvent);
        }

        private static void StopVoice()
        {
            FmodAudioService.Resolve()?.StopVoice();
        }

        /// <summary>
        /// Continue button and bubble accept clicks only when modal and interactable are both true.
        /// In non-modal mode the bubble is not a raycast target and the canvas group does not block
        /// raycasts, so clicks reach whatever lies behind the panel.
        /// </summary>
        private void ApplyModalInteractable(bool modal, bool interactable)
        {
            if (_continueButton != null)
            {
                _continueButton.gameObject.SetActive(modal);
                _continueButton.interactable = modal && interactable;
            }

            if (_bubbleButton != null)
                _bubbleButton.interactable = modal && interactable;

            if (_bubbleImage != null)
                _bubbleImage.raycastTarget = modal;

            if (_canvasGroup != null)
            {
                _canvasGroup.blocksRaycasts = modal;
                _canvasGroup.interactable = modal && interactable;
            }
        }

        private void CacheExtras()
        {
            // Guarantees a CanvasGroup exists, adding one when none is assigned or found, so the
            // alpha and raycast settings always have a target.
            if (_canvasGroup == null)
                _canvasGroup = GetComponent<CanvasGroup>();
                if (_canvasGroup == null) _canvasGroup = gameObject.AddComponent<CanvasGroup>();

            if (_modalBlocker != null)
                _blockerImage = _modalBlocker.GetComponent<Image>();

            // The bubble acts as a second continue button only if its image object carries a
            // Button.
            if (_bubbleButton == null && _bubbleImage != null)
                _bubbleButton = _bubbleImage.GetComponent<Button>();

            if (_bodyRt == null && _bodyText != null)
                _bodyRt = _bodyText.rectTransform;

            // The rest position is captured once only, so a later call made while a tween has the
            // body offset does not store that offset as the rest position.
            if (_bodyRt != null && !_bodyRestCached)
            {
                _bodyRestPos = _bodyRt.anchoredPosition;
                _bodyRestCached = true;
            }
        }

        private void WireButtons()
        {
            // Removing before adding keeps a single listener even though this runs on Awake and on
            // every Show.
            if (_continueButton != null)
            {
                _continueButton.onClick.RemoveListener(OnContinueClicked);
                _continueButton.onClick.AddListener(OnContinueClicked);
            }

            if (_bubbleButton != null)
            {
                _bubbleButton.onClick.RemoveListener(OnContinueClicked);
                _bubbleButton.onClick.AddListener(OnContinueClicked);
            }
        }

        private void UnwireButtons()
        {
            if (_continueButton != null)
                _continueButton.onClick.RemoveListener(OnContinueClicked);
            if (_bubbleButton != null)
                _bubbleButton.onClick.RemoveListener(OnContinueClicked);
        }

        /// <summary>
        /// Ignores clicks during a page switch. The callback is cleared before it is invoked, so a
        /// second click does nothing. A Show made from inside the callback installs its own
        /// callback, which this method leaves in place.
        /// </summary>
        private void OnContinueClicked()
        {
            if (_switching)
                return;

            Action cb = _onContinue;
            _onContinue = null;
            cb?.Invoke();
        }

        /// <summary>
        /// Starts from the panel's current position, or FallbackPos without a root. If a
        /// GameSpeedHud panel exists, x aligns with it and y goes 16 above its top edge. The audio
        /// toggle can then only raise y. Example: speed panel at y 100 with height 60 gives y 176;
        /// a toggle at y 150 with height 40 has its top at 190, so y becomes 206.
        /// </summary>
        private Vector2 ResolveShownPosition()
        {
            float x = FallbackPos.x;
            float y = FallbackPos.y;

            if (_root != null)
            {
                x = _root.anchoredPosition.x;
                y = _root.anchoredPosition.y;
            }

            GameSpeedHud hud = FindFirstObjectByType<GameSpeedHud>();
            hud?.EnsureSetup();
            RectTransform speedPanel = hud != null ? hud.PanelRoot : null;
            if (speedPanel != null)
            {
                x = speedPanel.anchoredPosition.x;
                float below = speedPanel.anchoredPosition.y +
                              Mathf.Max(speedPanel.rect.height, speedPanel.sizeDelta.y);
                y = below + 16f;
            }

            // If the found transform is not a RectTransform, the cast yields null and the audio
            // toggle adjustment is skipped.
            RectTransform audioToggle = FindAudioToggle() as RectTransform;
            if (audioToggle != null)
            {
                float audioTop = audioToggle.anchoredPosition.y +
                                 Mathf.Max(audioToggle.rect.height, audioToggle.sizeDelta.y);
                y = Mathf.Max(y, audioTop + 16f);
            }

            return new Vector2(x, y);
        }

        private static Transform FindAudioToggle()
        {
            // Includes inactive objects, so the toggle is accounted for even while its HUD is
            // hidden.
            AudioSettingsHud audioHud = UnityEngine.Object.FindFirstObjectByType<AudioSettingsHud>(
                UnityEngine.FindObjectsInactive.Include);
            if (audioHud == null)
                return null;

            Transform toggle = audioHud.transform.Find("Btn_AudioSettings");
            // Falls back to the HUD's own transform when no child has the expected name.
            return toggle != null ? toggle : audioHud.transform;
        }

        private void PlayAppear(bool modal)
        {
            KillTween();
            _switching = false;

            // Starting state: 48 below rest, scaled to 0.88, transparent, body 9 below its rest
            // position; the tween moves all of these to their rest values together.
            Vector2 from = _shownPos + new Vector2(0f, -AppearSlide);
            _root.anchoredPosition = from;
            _root.localScale = Vector3.one * 0.88f;

            if (_canvasGroup != null)
                _canvasGroup.alpha = 0f;

            if (_bodyRt != null)
                _bodyRt.anchoredPosition = _bodyRestPos + new Vector2(0f, -9f);

            Color blockerFrom = new Color(0f, 0f, 0f, 0f);
            // The blocker dims to 0.22 alpha in modal mode; the tween below changes its color only
            // when modal.
            Color blockerTo = new Color(0f, 0f, 0f, modal ? 0.22f : 0.01f);
            if (_blockerImage != null)
                _blockerImage.color = blockerFrom;

            float duration = Mathf.Max(0.05f, _appearDuration);
            // Ease.OutBack overshoots past t = 1, and LerpUnclamped lets the panel and body follow
            // that overshoot past their targets before settling. The tween is given _root, the
            // object KillTween stops tweens by.
            DOTween.To(t =>
            {
                if (_root == null)
                    return;

                _root.anchoredPosition = Vector2.LerpUnclamped(from, _shownPos, t);
                _root.localScale = Vector3.one * Mathf.LerpUnclamped(0.88f, 1f, t);
                if (_canvasGroup != null)
                    _canvasGroup.alpha = t;

                if (_bodyRt != null)
                    _bodyRt.anchoredPosition = Vector2.LerpUnclamped(
                        _bodyRestPos + new Vector2(0f, -9f),
                        _bodyRestPos,
                        t);

                if (modal && _blockerImage != null)
                    _blockerImage.color = Color.LerpUnclamped(blockerFrom, blockerTo, t);
            }, duration, Ease.OutBack, _root)
            .OnComplete(() =>
            {
                // Snaps to exact end values so any easing overshoot or rounding is not left
                // behind.
                if (_root != null)
                {
                    _root.anchoredPosition = _shownPos;
                    _root.localScale = Vector3.one;
                }

                RestoreBodyPos();

                if (_canvasGroup != null)
                    _canvasGroup.alpha = 1f;

                ApplyModalInteractable(modal, interactable: true);
            });
        }

        /// <summary>
        /// Two chained tweens for a modal page change: the old page fades, shrinks to 0.94 and
        /// lifts its body by BodySlide; then the content is replaced, and the new page fades in,
        /// grows back to 1 and its body rises from BodySlide below. Buttons stay disabled and
        /// clicks are ignored until the second tween completes.
        /// </summary>
        private void PlaySwitch(string body, Sprite portrait, string speakerName, bool modal)
        {
            KillTween();
            _switching = true;
            ApplyModalInteractable(modal, interactable: false);
            StopVoice();

            _root.anchoredPosition = _shownPos;

            // Fades out from the current alpha, but an alpha below 0.01 is treated as 1 so the
            // fade-out still runs from full opacity.
            float startAlpha = _canvasGroup != null ? _canvasGroup.alpha : 1f;
            if (startAlpha < 0.01f)
                startAlpha = 1f;

            float outDur = Mathf.Max(0.05f, _switchOutDuration);
            float inDur = Mathf.Max(0.05f, _switchInDuration);
            // Captures the new page's voice now; it is played only when the new text appears,
            // after the fade-out.
            EventReference voiceForPage = _pendingVoice;

            DOTween.To(t =>
            {
                if (_root == null)
                    return;

                float a = Mathf.LerpUnclamped(startAlpha, 0f, t);
                if (_canvasGroup != null)
                    _canvasGroup.alpha = a;

                _root.localScale = Vector3.one * Mathf.LerpUnclamped(1f, 0.94f, t);
                if (_bodyRt != null)
                    _bodyRt.anchoredPosition = Vector2.LerpUnclamped(
                        _bodyRestPos,
                        _bodyRestPos + new Vector2(0f, BodySlide),
                        t);
            }, outDur, Ease.InCubic, _root)
            .OnComplete(() =>
            {
                ApplyContent(body, portrait, speakerName);
                RestoreBodyPos();
                PlayLineVoice(voiceForPage);

                if (_bodyRt != null)
                    _bodyRt.anchoredPosition = _bodyRestPos + new Vector2(0f, -BodySlide);

                if (_root != null)
                    _root.localScale = Vector3.one * 0.94f;

                // Given _root too, so KillTween can stop this second phase like the first.
                DOTween.To(t =>
                {
                    if (_root == null)
                        return;

                    if (_canvasGroup != null)
                        _canvasGroup.alpha = t;

                    _root.localScale = Vector3.one * Mathf.LerpUnclamped(0.94f, 1f, t);
                    if (_bodyRt != null)
                        _bodyRt.anchoredPosition = Vector2.LerpUnclamped(
                            _bodyRestPos + new Vector2(0f, -BodySlide),
                            _bodyRestPos,
                            t);
                }, inDur, Ease.OutCubic, _root)
                .OnComplete(() =>
                {
                    // Clearing the flag here re-enables continue clicks once the new page is fully
                    // in.
                    _switching = false;
                    if (_root != null)
                    {
                        _root.localScale = Vector3.one;
                        _root.anchoredPosition = _shownPos;
                    }

                    RestoreBodyPos();

                    if (_canvasGroup != null)
                        _canvasGroup.alpha = 1f;

                    ApplyModalInteractable(modal, interactable: true);
                });
            });
        }

        private void RestoreBodyPos()
        {
            // Does nothing until the rest position has been cached, so the body is never moved to
            // an uncaptured zero position.
            if (_bodyRt != null && _bodyRestCached)
                _bodyRt.anchoredPosition = _bodyRestPos;
        }

        private void KillTween()
        {
            if (_root != null)
                DOTween.Kill(_root, false);
            DOTween.Kill(this, false);
            // Resets the switch flag so a killed page switch cannot leave continue clicks blocked.
            _switching = false;
        }
    }
}
