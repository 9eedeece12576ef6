/*
 * Plays a boot splash over the main menu: three timed stages (a team caption and name, a
 * typographic Unity card and an Fmod logo card) fade in, hold and fade out in turn. The splash
 * then dissolves while the main menu rises into place, with its title and staggered buttons. Every
 * animation is a DOTween.To call from the RAID.Ralvelia.Tweening namespace, tagged with a target
 * object so a group can be killed at once, and completion callbacks chain one step to the next.
 * Static session flags make the splash play once per run; later loads, or a request through the
 * static methods, snap the menu to its final state instead. Splash UI is found by child path or
 * built in code, and menu parts are found by path under a MainMenuController.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// DefaultExecutionOrder(-80) runs this component's Awake ahead of scripts at the default order
    /// 0, so the menu is hidden or snapped to its final state early.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-80)]
    public sealed class BootSplashSequence : MonoBehaviour
    {
        /// <summary>
        /// Per-stage timing: fade in 0.55 s, hold 1.35 s and fade out 0.42 s, 2.32 s per stage.
        /// With the 0.18 s gaps between the three stages, the splash runs 3 × 2.32 + 2 × 0.18 =
        /// 7.32 s before the menu reveal starts.
        /// </summary>
        private const float FadeInSeconds = 0.55f;
        private const float HoldSeconds = 1.35f;
        private const float FadeOutSeconds = 0.42f;
        private const float BetweenGapSeconds = 0.18f;
        /// <summary>
        /// Reveal timing: 0.32 s of plain black, then a 0.95 s dissolve. The title starts 0.18 s
        /// into it and the buttons 0.42 s into it, and each button waits a further 0.075 s per
        /// index before its own 0.48 s rise.
        /// </summary>
        private const float PreRevealBlackSeconds = 0.32f;
        private const float SplashDissolveSeconds = 0.95f;
        private const float MenuRiseSeconds = 1.05f;
        private const float TitleLeadSeconds = 0.18f;
        private const float ButtonsLeadSeconds = 0.42f;
        private const float ButtonStaggerSeconds = 0.075f;
        private const float ButtonItemSeconds = 0.48f;
        /// <summary>
        /// Logo box size in canvas units; LogoWidth also sets the skip hint's width.
        /// </summary>
        private const float LogoWidth = 720f;
        private const float LogoHeight = 220f;
        /// <summary>
        /// Distances, in anchored-position units, that the menu root and each button start below
        /// their rest positions before rising.
        /// </summary>
        private const float MenuRisePixels = 28f;
        private const float ButtonRisePixels = 22f;

        /// <summary>
        /// These are static, so they survive scene loads for the whole run. The first records that
        /// the splash has already played or been bypassed; the second is a one-shot request that
        /// ConsumeSkipRequest clears.
        /// </summary>
        private static bool _splashCompletedThisSession;
        private static bool _skipNextShow;

        /// <summary>
        /// When no SplashRoot is assigned, BuildHierarchy creates the whole splash UI in code.
        /// </summary>
        [SerializeField] private bool _buildIfMissing = true;
        /// <summary>
        /// FormerlySerializedAs keeps values saved under the older field name. When true, the
        /// splash plays only if neither session flag says the run is past boot.
        /// </summary>
        [FormerlySerializedAs("_playOncePerSession")]
        [SerializeField] private bool _playOnlyOnColdStart = true;
        [SerializeField] private bool _allowSkip = true;

        /// <summary>
        /// Texts shown on the stages. A blank team name falls back to a fixed word, and captions
        /// are letter-spaced by WithTracking.
        /// </summary>
        [SerializeField] private string _teamName = "TALBERIX";
        [SerializeField] private string _teamCaption = "ПРЕДСТАВЛЯЕТ";
        [SerializeField] private string _unityCaption = "MADE WITH";
        [SerializeField] private string _fmodCaption = "AUDIO";
        /// <summary>
        /// Sprites left empty are loaded from Resources paths under UI/Splash by ResolveSprites.
        /// </summary>
        [SerializeField] private Sprite _unityLogo;
        [SerializeField] private Sprite _fmodLogo;

        /// <summary>
        /// Splash UI references. Any left empty are found by child path in ResolveMissingRefs or
        /// created by BuildHierarchy.
        /// </summary>
        [SerializeField] private Canvas _canvas;
        [SerializeField] private RectTransform _root;
        [SerializeField] private CanvasGroup _rootGroup;
        [SerializeField] private Image _backdrop;

        /// <summary>
        /// The stage group is faded and the stage rect scaled for each stage, while ConfigureStage
        /// toggles the caption, title and logo inside it.
        /// </summary>
        [SerializeField] private CanvasGroup _stageGroup;
        [SerializeField] private RectTransform _stageRect;
        [SerializeField] private Text _captionText;
        [SerializeField] private Text _teamText;
        [SerializeField] private Image _logoImage;

        /// <summary>
        /// Menu references. ResolveMenuRefs finds the controller in the scene and the rest by paths
        /// under it, and CaptureMenuRevealTargets adds CanvasGroups where they are missing.
        /// </summary>
        [SerializeField] private MainMenuController _mainMenu;
        [SerializeField] private CanvasGroup _menuFadeGroup;
        [SerializeField] private RectTransform _menuRoot;
        [SerializeField] private RectTransform _menuTitle;
        [SerializeField] private RectTransform _menuButtons;
        [SerializeField] private CanvasGroup _menuTitleGroup;
        [SerializeField] private CanvasGroup _menuButtonsGroup;

        /// <summary>
        /// _running is true while the overlay is up. _finishing is set once the reveal has begun
        /// and blocks a second reveal. _skipArmed is set after the 0.35 s arm delay. _stageIndex
        /// counts stages 0 to 2 and reaches 3 when all have played.
        /// </summary>
        private bool _running;
        private bool _finishing;
        private bool _skipArmed;
        private int _stageIndex;
        private MainMenuTitleAnimator _titleAnimator;
        private Vector2 _menuRootBasePos;
        /// <summary>
        /// Rest positions recorded before any offset is applied. _menuRootBaseCaptured makes the
        /// root position get recorded only once, so later captures during the reveal never take a
        /// lowered position.
        /// </summary>
        private Vector2 _menuButtonsBasePos;
        private bool _menuRootBaseCaptured;
        /// <summary>
        /// Plain objects used only as tween targets, so DOTween.Kill can cancel one group of tweens
        /// without touching the others.
        /// </summary>
        private readonly object _stageTween = new object();
        private readonly object _rootTween = new object();
        private readonly object _menuTween = new object();
        private readonly object _titleRevealTween = new object();
        private readonly object _buttonsTween = new object();
        /// <summary>
        /// One entry per active child of the buttons container, rebuilt by CacheButtonItems.
        /// </summary>
        private readonly List<ButtonRevealItem> _buttonItems = new List<ButtonRevealItem>();

        /// <summary>
        /// Holds a button's rect, its fade group, its rest position and a private tween target, so
        /// each button's delay and rise can be killed separately. The struct is copied out of the
        /// list, but its fields are references, so edits through a copy still reach the UI objects.
        /// </summary>
        private struct ButtonRevealItem
        {
            public RectTransform Rect;
            public CanvasGroup Group;
            public Vector2 BasePos;
            public object TweenTarget;
        }

        /// <summary>
        /// Stage order. PlayCurrentStage casts _stageIndex 0 to 2 straight to these values, so they
        /// must stay contiguous from zero and in play order.
        /// </summary>
        private enum StageKind
        {
            Team = 0,
            Unity = 1,
            Fmod = 2
        }

        /// <summary>
        /// True from BeginSequence until FinishSplashOverlay runs at the end of the dissolve; stays
        /// false throughout a bypassed start.
        /// </summary>
        public bool IsRunning => _running;

        /// <summary>
        /// Sets both session flags, so the next Awake with _playOnlyOnColdStart bypasses the
        /// splash; it has the same effect as MarkSessionPastBoot.
        /// </summary>
        public static void SkipNextShow()
        {
            _skipNextShow = true;
            _splashCompletedThisSession = true;
        }

        /// <summary>
        /// With _splashCompletedThisSession set, Awake takes the bypass branch without evaluating
        /// ConsumeSkipRequest, so _skipNextShow stays set afterwards.
        /// </summary>
        public static void MarkSessionPastBoot()
        {
            _splashCompletedThisSession = true;
            _skipNextShow = true;
        }

        /// <summary>
        /// Runs at SubsystemRegistration, before scenes load, and clears both static flags. Each
        /// play session therefore starts cold even when the editor keeps static values between
        /// sessions because domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetSessionFlags()
        {
            _splashCompletedThisSession = false;
            _skipNextShow = false;
        }

        /// <summary>
        /// Resolves splash and menu references and records rest positions before deciding what to
        /// do. On a bypass the menu is shown at once; otherwise the stage sequence starts.
        /// </summary>
        private void Awake()
        {
            EnsureSetup();
            ResolveMenuRefs();
            CaptureMenuRevealTargets();

            // The || short-circuits: when the session is already marked complete,
            // ConsumeSkipRequest does not run and a pending request is not cleared. With
            // _playOnlyOnColdStart false, the splash is attempted on every load.
            if (_playOnlyOnColdStart && (_splashCompletedThisSession || ConsumeSkipRequest()))
            {
                FinishImmediate();
                return;
            }

            BeginSequence();
        }

        /// <summary>
        /// Returns the one-shot request and clears it, so a request alone bypasses exactly one
        /// Awake.
        /// </summary>
        private static bool ConsumeSkipRequest()
        {
            if (!_skipNextShow)
                return false;

            _skipNextShow = false;
            return true;
        }

        /// <summary>
        /// Skip input is read only while the stages run, after the arm delay and before the reveal
        /// begins. Once _finishing is set, further presses do nothing.
        /// </summary>
        private void Update()
        {
            if (!_running || !_allowSkip || !_skipArmed || _finishing)
                return;

            if (WasSkipPressed())
                SkipToEnd();
        }

        /// <summary>
        /// Kills every tween group, including the arm timer tagged with this component and each
        /// button's private target. No completion callback then runs against destroyed UI.
        /// </summary>
        private void OnDestroy()
        {
            DOTween.Kill(_stageTween, false);
            DOTween.Kill(_rootTween, false);
            DOTween.Kill(_menuTween, false);
            DOTween.Kill(_titleRevealTween, false);
            DOTween.Kill(_buttonsTween, false);
            DOTween.Kill(this, false);
            KillButtonTweens();
        }

        /// <summary>
        /// Builds only when no root exists and building is allowed; BuildHierarchy loads sprites
        /// itself, so the early return skips nothing. Otherwise missing references are looked up by
        /// path, and _root may stay null, which makes BeginSequence stop.
        /// </summary>
        public void EnsureSetup()
        {
            if (_root == null && _buildIfMissing)
            {
                BuildHierarchy();
                return;
            }

            ResolveMissingRefs();
            ResolveSprites();
        }

        private void BeginSequence()
        {
            EnsureSetup();
            // Without a root the splash cannot show, so nothing starts and the menu is left as
            // Awake found it.
            if (_root == null)
                return;

            _running = true;
            _finishing = false;
            _skipArmed = false;
            _stageIndex = 0;
            // The session is marked complete at the start rather than the end, so reloading the
            // scene during the splash takes the bypass path instead of replaying it.
            _splashCompletedThisSession = true;

            // Hides the menu behind the splash: the fade, title and buttons groups go to alpha 0,
            // and the title animator stays disabled until the reveal restarts it.
            PrepareMenuForSplash();

            if (_root != null)
                _root.gameObject.SetActive(true);
            if (_canvas != null)
                _canvas.enabled = true;
            if (_rootGroup != null)
            {
                _rootGroup.alpha = 1f;
                // Blocking raycasts with interactable off stops clicks from reaching the menu
                // underneath while the splash is up.
                _rootGroup.blocksRaycasts = true;
                _rootGroup.interactable = false;
            }

            HideStageVisuals();
            EnsureSplashTypography();

            // An empty tween works as a timer: skip input counts only after 0.35 s. It is tagged
            // with this component, which OnDestroy kills.
            DOTween.To(_ => { }, 0.35f, Ease.Linear, this).OnComplete(() => _skipArmed = true);
            PlayCurrentStage();
        }

        /// <summary>
        /// Restyles the caption, title and skip hint even when they came from a saved hierarchy, so
        /// fonts and colors follow UiFont and MenuUiTheme. The hint is found by the name SkipHint
        /// and uses the muted color at alpha 0.42.
        /// </summary>
        private void EnsureSplashTypography()
        {
            if (_captionText != null)
                ApplySplashCaption(_captionText, _teamCaption, true, true);

            if (_teamText != null)
                ApplySplashTitle(_teamText, string.IsNullOrWhiteSpace(_teamName) ? "TALBERIX" : _teamName.Trim(), 86, true);

            Transform hint = _root != null ? _root.Find("SkipHint") : null;
            Text hintText = hint != null ? hint.GetComponent<Text>() : null;
            if (hintText != null)
            {
                Color hintFill = MenuUiTheme.LabelMuted;
                hintFill.a = 0.42f;
                UiFont.Apply(hintText, 15, FontStyle.Normal, TextAnchor.MiddleCenter, hintFill);
                hintText.horizontalOverflow = HorizontalWrapMode.Overflow;
                hintText.verticalOverflow = VerticalWrapMode.Overflow;
                hintText.text = "Нажмите, чтобы пропустить";
            }
        }

        /// <summary>
        /// Drives the stage chain. Each call shows the stage at _stageIndex; when its fade-out
        /// ends, the index advances and either a gap timer calls this method again or, after the
        /// third stage, the menu is revealed.
        /// </summary>
        private void PlayCurrentStage()
        {
            // Stops the chain once _running has been cleared.
            if (!_running)
                return;

            // An index of 3 or more means every stage has played.
            if (_stageIndex >= 3)
            {
                RevealMainMenu();
                return;
            }

            StageKind kind = (StageKind)_stageIndex;
            ConfigureStage(kind);

            AnimateStageInHoldOut(() =>
            {
                _stageIndex++;
                if (_stageIndex < 3)
                {
                    // The fade-out that fired this callback also uses _stageTween; killing that
                    // target first leaves only the gap timer on it.
                    DOTween.Kill(_stageTween, false);
                    DOTween.To(_ => { }, BetweenGapSeconds, Ease.Linear, _stageTween).OnComplete(PlayCurrentStage);
                    return;
                }

                RevealMainMenu();
            });
        }

        /// <summary>
        /// Clears all stage visuals first, so each stage shows only its own elements. Team shows
        /// the gold team caption over the name; Unity shows its caption over the word unity at size
        /// 92; Fmod shows its caption over the logo sprite, or over the word fmod when there is no
        /// sprite.
        /// </summary>
        private void ConfigureStage(StageKind kind)
        {
            HideStageVisuals();

            switch (kind)
            {
                case StageKind.Team:
                    ShowTypographicStage(
                        _teamCaption,
                        string.IsNullOrWhiteSpace(_teamName) ? "TALBERIX" : _teamName.Trim(),
                        true,
                        titleSize: 86,
                        spaceCaption: true,
                        spaceTitle: true);
                    break;

                case StageKind.Unity:
                    ShowTypographicStage(_unityCaption, "unity", false, titleSize: 92, spaceCaption: true, spaceTitle: true);
                    break;

                case StageKind.Fmod:
                    ShowLogoStage(_fmodCaption, _fmodLogo, "fmod");
                    break;
            }
        }

        /// <summary>
        /// Hides the logo and centers the caption at y 108 and the title at y −4, in a 1100 × 140
        /// box.
        /// </summary>
        private void ShowTypographicStage(string caption, string title, bool captionGold, int titleSize, bool spaceCaption, bool spaceTitle)
        {
            if (_logoImage != null)
            {
                _logoImage.enabled = false;
                _logoImage.gameObject.SetActive(false);
            }

            if (_captionText != null)
            {
                _captionText.gameObject.SetActive(true);
                ApplySplashCaption(_captionText, caption, captionGold, spaceCaption);
                _captionText.rectTransform.anchoredPosition = new Vector2(0f, 108f);
            }

            if (_teamText != null)
            {
                _teamText.gameObject.SetActive(true);
                ApplySplashTitle(_teamText, title, titleSize, spaceTitle);
                _teamText.rectTransform.anchoredPosition = new Vector2(0f, -4f);
                _teamText.rectTransform.sizeDelta = new Vector2(1100f, 140f);
            }
        }

        /// <summary>
        /// The caption sits higher here (y 118) than on typographic stages. With a sprite, the logo
        /// replaces the title text; without one, the logo object stays active but its Image is
        /// disabled, and the fallback word is shown as the title at size 86.
        /// </summary>
        private void ShowLogoStage(string caption, Sprite sprite, string fallback)
        {
            if (_captionText != null)
            {
                _captionText.gameObject.SetActive(true);
                ApplySplashCaption(_captionText, caption, false, true);
                _captionText.rectTransform.anchoredPosition = new Vector2(0f, 118f);
            }

            if (_logoImage != null)
            {
                _logoImage.gameObject.SetActive(true);
                if (sprite != null)
                {
                    _logoImage.sprite = sprite;
                    _logoImage.color = Color.white;
                    _logoImage.enabled = true;
                    if (_teamText != null)
                        _teamText.gameObject.SetActive(false);
                }
                else
                {
                    _logoImage.enabled = false;
                    if (_teamText != null)
                    {
                        _teamText.gameObject.SetActive(true);
                        ApplySplashTitle(_teamText, fallback, 86, true);
                        _teamText.rectTransform.anchoredPosition = new Vector2(0f, -4f);
                    }
                }
            }
        }

        /// <summary>
        /// Caption style: size 20, gold at alpha 0.95 when captionGold and the muted label color
        /// otherwise, with two spaces between letters when spaced.
        /// </summary>
        private static void ApplySplashCaption(Text text, string value, bool captionGold, bool spaced)
        {
            if (text == null) return;
            Color fill = captionGold ? MenuUiTheme.AccentGold : MenuUiTheme.LabelMuted;
            if (captionGold) fill.a = 0.95f;
            UiFont.Apply(text, 20, FontStyle.Normal, TextAnchor.MiddleCenter, fill);
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            // ?? binds tighter than ?:, so this reads spaced ? WithTracking(...) : (value ??
            // empty); both branches give a non-null string.
            text.text = spaced ? WithTracking(value, "  ") : value ?? string.Empty;
        }

        /// <summary>
        /// Title style: white label color at the given size, with one space between letters when
        /// spaced. The overflow modes let long titles run past the rect instead of wrapping or
        /// clipping.
        /// </summary>
        private static void ApplySplashTitle(Text text, string value, int size, bool spaced)
        {
            if (text == null) return;
            UiFont.Apply(text, size, FontStyle.Normal, TextAnchor.MiddleCenter, MenuUiTheme.LabelWhite);
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.text = spaced ? WithTracking(value, " ") : value ?? string.Empty;
        }

        /// <summary>
        /// Spreads letters apart by putting gap between every non-whitespace character and dropping
        /// the original spaces. Example: "unity" with " " gives "u n i t y", while in "MADE WITH"
        /// with two spaces the break between the words vanishes. Null or empty input gives an empty
        /// string; a single character or an empty gap returns the trimmed input.
        /// </summary>
        private static string WithTracking(string value, string gap)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            value = value.Trim();
            if (value.Length <= 1 || string.IsNullOrEmpty(gap))
                return value;

            // The capacity is an upper bound: each kept character plus at most one gap.
            var sb = new StringBuilder(value.Length * (1 + gap.Length));
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (char.IsWhiteSpace(c))
                    continue;
                if (sb.Length > 0)
                    sb.Append(gap);
                sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Runs one stage: scale 0.94 → 1 and alpha 0 → 1 over 0.55 s with OutCubic, a 1.35 s hold,
        /// then alpha → 0 and scale 1 → 1.03 over 0.42 s with InCubic, then onComplete. All three
        /// tweens share _stageTween, so one Kill stops the stage wherever it is.
        /// </summary>
        private void AnimateStageInHoldOut(Action onComplete)
        {
            DOTween.Kill(_stageTween, false);

            // Without a stage group the stage completes at once, and the chain only waits out the
            // gaps.
            if (_stageGroup == null)
            {
                onComplete?.Invoke();
                return;
            }

            if (_stageRect != null)
                _stageRect.localScale = Vector3.one * 0.94f;
            _stageGroup.alpha = 0f;

            // Fade-in: t drives alpha directly and lerps scale from 0.94 to 1.
            DOTween.To(t =>
            {
                if (_stageGroup != null)
                    _stageGroup.alpha = t;
                if (_stageRect != null)
                    _stageRect.localScale = Vector3.one * Mathf.LerpUnclamped(0.94f, 1f, t);
            }, FadeInSeconds, Ease.OutCubic, _stageTween).OnComplete(() =>
            {
                DOTween.To(_ => { }, HoldSeconds, Ease.Linear, _stageTween).OnComplete(() =>
                {
                    // The fade-out starts from whatever alpha the fade-in reached instead of
                    // assuming 1.
                    float startAlpha = _stageGroup != null ? _stageGroup.alpha : 1f;
                    DOTween.To(t =>
                    {
                        if (_stageGroup != null)
                            _stageGroup.alpha = Mathf.LerpUnclamped(startAlpha, 0f, t);
                        if (_stageRect != null)
                            _stageRect.localScale = Vector3.one * Mathf.LerpUnclamped(1f, 1.03f, t);
                    }, FadeOutSeconds, Ease.InCubic, _stageTween).OnComplete(() => onComplete?.Invoke());
                });
            });
        }

        /// <summary>
        /// Starts the menu reveal exactly once, whether reached after the third stage or through a
        /// skip. Button tweens are killed before CaptureMenuRevealTargets because CacheButtonItems
        /// replaces their tween targets. Targets are captured while the buttons still sit at rest,
        /// and PrepareStaggeredReveal lowers them after that.
        /// </summary>
        private void RevealMainMenu()
        {
            if (_finishing)
                return;

            _finishing = true;
            DOTween.Kill(_stageTween, false);
            DOTween.Kill(_rootTween, false);
            DOTween.Kill(_menuTween, false);
            DOTween.Kill(_titleRevealTween, false);
            DOTween.Kill(_buttonsTween, false);
            KillButtonTweens();

            if (_stageGroup != null)
                _stageGroup.alpha = 0f;

            HideStageVisuals();
            HideSkipHint();
            ResolveMenuRefs();
            CaptureMenuRevealTargets();

            PrepareStaggeredReveal();

            // The dissolve fades from the alpha the overlay had on entry; the overlay is held
            // fully opaque through the black pause.
            float splashStart = _rootGroup != null ? _rootGroup.alpha : 1f;
            if (_rootGroup != null)
                _rootGroup.alpha = 1f;

            // A 0.32 s black pause on _rootTween comes before the dissolve, so a skip in the
            // middle of a stage still gets this pause.
            DOTween.To(_ => { }, PreRevealBlackSeconds, Ease.Linear, _rootTween).OnComplete(() =>
            {
                PlaySplashDissolve(splashStart);
            });
        }

        /// <summary>Главный экран «проявляется» сквозь заставку — никаких резких кадров.</summary>
        private void PlaySplashDissolve(float splashStart)
        {
            // The reveal targets were captured before PrepareStaggeredReveal lowered the buttons;
            // capturing them again here would take the lowered positions as the rest positions.
            ResolveMenuRefs();

            // The menu is made fully visible under the still-opaque overlay, so the overlay fading
            // out reveals it. Raycasts stay blocked until RestoreMenuAfterSplash.
            if (_menuFadeGroup != null)
            {
                _menuFadeGroup.alpha = 1f;
                _menuFadeGroup.blocksRaycasts = false;
                _menuFadeGroup.interactable = false;
            }

            // The root starts 28 units below its rest position at 0.985 scale.
            if (_menuRoot != null && _menuRootBaseCaptured)
            {
                _menuRoot.anchoredPosition = _menuRootBasePos + new Vector2(0f, -MenuRisePixels);
                _menuRoot.localScale = Vector3.one * 0.985f;
            }

            bool titleStarted = false;
            bool buttonsStarted = false;

            // One 0.95 s linear tween drives everything. The overlay fades by EaseOutCubic(t), and
            // the menu rises by EaseOutQuint of (t − 0.05) / 0.95, clamped, so the menu holds
            // still for the first 5% and arrives at t = 1. The title starts once t passes 0.18 /
            // 0.95 ≈ 0.19, and the buttons once t passes 0.42 / 0.95 ≈ 0.44.
            DOTween.To(t =>
            {
                float splashMix = EaseOutCubic(t);
                float menuMix = EaseOutQuint(Mathf.Clamp01((t - 0.05f) / (SplashDissolveSeconds)));

                if (_rootGroup != null)
                    _rootGroup.alpha = Mathf.LerpUnclamped(splashStart, 0f, splashMix);

                if (_menuRoot != null && _menuRootBaseCaptured)
                {
                    Vector2 from = _menuRootBasePos + new Vector2(0f, -MenuRisePixels);
                    _menuRoot.anchoredPosition = Vector2.LerpUnclamped(from, _menuRootBasePos, menuMix);
                    _menuRoot.localScale = Vector3.one * Mathf.LerpUnclamped(0.985f, 1f, menuMix);
                }

                // The local flags make each reveal start only once, though this callback runs
                // again on every later update.
                if (!titleStarted && t >= TitleLeadSeconds / SplashDissolveSeconds)
                {
                    titleStarted = true;
                    PlayTitleReveal();
                }

                if (!buttonsStarted && t >= ButtonsLeadSeconds / SplashDissolveSeconds)
                {
                    buttonsStarted = true;
                    PlayButtonsReveal();
                }
            }, SplashDissolveSeconds, Ease.Linear, _rootTween).OnComplete(() =>
            {
                // If the tween finishes without the thresholds ever being seen, both reveals still
                // start here.
                if (!titleStarted)
                    PlayTitleReveal();
                if (!buttonsStarted)
                    PlayButtonsReveal();

                // The overlay is hidden and its canvas disabled here, while the buttons may still
                // be animating.
                FinishSplashOverlay();

                // Waits 0.9 s plus 0.075 s per button, then snaps to the final state. With four
                // buttons that is 0.9 + 0.3 = 1.2 s, which covers the last button's 0.225 s delay
                // and 0.48 s rise.
                DOTween.To(_ => { }, 0.9f + _buttonItems.Count * ButtonStaggerSeconds,
                    Ease.Linear, _menuTween).OnComplete(CompleteMenuReveal);
            });
        }

        /// <summary>
        /// Makes the title group visible and leaves the title's own motion to its animator.
        /// </summary>
        private void PlayTitleReveal()
        {
            if (_menuTitleGroup != null)
                _menuTitleGroup.alpha = 1f;

            RestartTitleIntro();
        }

        /// <summary>
        /// Sets the buttons container to full alpha and schedules each button: button i waits i ×
        /// 0.075 s on its own target, then AnimateButtonItem runs. Example: the third button (i =
        /// 2) starts 0.15 s after the first.
        /// </summary>
        private void PlayButtonsReveal()
        {
            if (_menuButtonsGroup != null)
                _menuButtonsGroup.alpha = 1f;

            for (int i = 0; i < _buttonItems.Count; i++)
            {
                ButtonRevealItem item = _buttonItems[i];
                if (item.Rect == null || item.Group == null)
                    continue;

                // Copying i into index gives each closure its own value; a for-loop variable is
                // shared across iterations.
                int index = i;
                float delay = index * ButtonStaggerSeconds;

                // Resets the button to its lowered, transparent start pose, so every reveal starts
                // from the same place.
                item.Group.alpha = 0f;
                item.Rect.anchoredPosition = item.BasePos + new Vector2(0f, -ButtonRisePixels);
                item.Rect.localScale = Vector3.one * 0.94f;

                DOTween.Kill(item.TweenTarget, false);
                DOTween.To(_ => { }, delay, Ease.Linear, item.TweenTarget).OnComplete(() => AnimateButtonItem(index));
            }
        }

        /// <summary>
        /// The index and null checks cover the list being rebuilt, or a button destroyed, between
        /// scheduling and this delayed call.
        /// </summary>
        private void AnimateButtonItem(int index)
        {
            if (index < 0 || index >= _buttonItems.Count)
                return;

            ButtonRevealItem item = _buttonItems[index];
            if (item.Rect == null || item.Group == null)
                return;

            Vector2 from = item.BasePos + new Vector2(0f, -ButtonRisePixels);
            DOTween.Kill(item.TweenTarget, false);
            // A 0.48 s linear tween shaped by EaseOutQuint moves alpha, position and scale
            // together, from the lowered pose at 0.94 scale to rest.
            DOTween.To(t =>
            {
                float mix = EaseOutQuint(t);
                if (item.Group != null)
                    item.Group.alpha = mix;
                if (item.Rect != null)
                {
                    item.Rect.anchoredPosition = Vector2.LerpUnclamped(from, item.BasePos, mix);
                    item.Rect.localScale = Vector3.one * Mathf.LerpUnclamped(0.94f, 1f, mix);
                }
            }, ButtonItemSeconds, Ease.Linear, item.TweenTarget);
        }

        /// <summary>
        /// Ends the overlay. Setting _running to false stops Update from reading skip input; the
        /// overlay is hidden, stops blocking input and its canvas is disabled.
        /// </summary>
        private void FinishSplashOverlay()
        {
            _running = false;

            if (_rootGroup != null)
            {
                _rootGroup.alpha = 0f;
                _rootGroup.blocksRaycasts = false;
                _rootGroup.interactable = false;
            }

            if (_root != null)
                _root.gameObject.SetActive(false);
            if (_canvas != null)
                _canvas.enabled = false;
        }

        /// <summary>
        /// Snaps the menu root, groups and every button to their final values, so a tween cut short
        /// leaves no partial pose, then enables menu interaction.
        /// </summary>
        private void CompleteMenuReveal()
        {
            ResolveMenuRefs();

            if (_menuRoot != null && _menuRootBaseCaptured)
            {
                _menuRoot.anchoredPosition = _menuRootBasePos;
                _menuRoot.localScale = Vector3.one;
            }

            if (_menuTitleGroup != null)
                _menuTitleGroup.alpha = 1f;
            if (_menuButtonsGroup != null)
                _menuButtonsGroup.alpha = 1f;

            for (int i = 0; i < _buttonItems.Count; i++)
            {
                ButtonRevealItem item = _buttonItems[i];
                if (item.Group != null)
                    item.Group.alpha = 1f;
                if (item.Rect != null)
                {
                    item.Rect.anchoredPosition = item.BasePos;
                    item.Rect.localScale = Vector3.one;
                }
            }

            RestoreMenuAfterSplash();
        }

        /// <summary>
        /// Sets the reveal's start pose: menu fade group hidden, title and buttons groups at alpha
        /// 0, each button 22 units low at 0.94 scale, and the title animator disabled until
        /// RestartTitleIntro.
        /// </summary>
        private void PrepareStaggeredReveal()
        {
            if (_menuFadeGroup != null)
            {
                _menuFadeGroup.alpha = 0f;
                _menuFadeGroup.interactable = false;
                _menuFadeGroup.blocksRaycasts = false;
            }

            if (_menuTitleGroup != null)
                _menuTitleGroup.alpha = 0f;
            if (_menuButtonsGroup != null)
                _menuButtonsGroup.alpha = 0f;

            for (int i = 0; i < _buttonItems.Count; i++)
            {
                ButtonRevealItem item = _buttonItems[i];
                if (item.Group != null)
                    item.Group.alpha = 0f;
                if (item.Rect != null)
                {
                    item.Rect.anchoredPosition = item.BasePos + new Vector2(0f, -ButtonRisePixels);
                    item.Rect.localScale = Vector3.one * 0.94f;
                }
            }

            if (_titleAnimator != null)
                _titleAnimator.enabled = false;
        }

        /// <summary>
        /// Finds the title and buttons under the menu controller and adds CanvasGroups where
        /// missing. It records the root's rest position only the first time but rebuilds the button
        /// list from current positions, so it must run while the buttons sit at rest.
        /// </summary>
        private void CaptureMenuRevealTargets()
        {
            if (_mainMenu == null)
                return;

            if (_menuRoot == null) _menuRoot = _mainMenu.transform.Find("MenuRoot") as RectTransform;
            if (_menuTitle == null) _menuTitle = _mainMenu.transform.Find("MenuRoot/Title") as RectTransform;
            if (_menuButtons == null) _menuButtons = _mainMenu.transform.Find("MenuRoot/Buttons") as RectTransform;

            if (_menuRoot != null && !_menuRootBaseCaptured)
            {
                _menuRootBasePos = _menuRoot.anchoredPosition;
                _menuRootBaseCaptured = true;
            }

            if (_menuTitle != null)
            {
                _menuTitleGroup = _menuTitle.GetComponent<CanvasGroup>();
                if (_menuTitleGroup == null)
                    _menuTitleGroup = _menuTitle.gameObject.AddComponent<CanvasGroup>();
                _titleAnimator = _menuTitle.GetComponent<MainMenuTitleAnimator>();
            }

            if (_menuButtons != null)
            {
                _menuButtonsGroup = _menuButtons.GetComponent<CanvasGroup>();
                if (_menuButtonsGroup == null)
                    _menuButtonsGroup = _menuButtons.gameObject.AddComponent<CanvasGroup>();

                _menuButtonsBasePos = _menuButtons.anchoredPosition;
                CacheButtonItems();
            }
        }

        /// <summary>
        /// Only active children become entries. Each gets a CanvasGroup (added if missing), its
        /// current anchored position as rest and a fresh tween target. The list is cleared first,
        /// so repeated calls never duplicate entries.
        /// </summary>
        private void CacheButtonItems()
        {
            _buttonItems.Clear();
            if (_menuButtons == null)
                return;

            for (int i = 0; i < _menuButtons.childCount; i++)
            {
                RectTransform child = _menuButtons.GetChild(i) as RectTransform;
                if (child == null || !child.gameObject.activeSelf)
                    continue;

                CanvasGroup group = child.GetComponent<CanvasGroup>();
                if (group == null)
                    group = child.gameObject.AddComponent<CanvasGroup>();

                _buttonItems.Add(new ButtonRevealItem
                {
                    Rect = child,
                    Group = group,
                    BasePos = child.anchoredPosition,
                    TweenTarget = new object()
                });
            }
        }

        /// <summary>
        /// The hint is found by name under the root each time; hiding it at the reveal keeps it out
        /// of the dissolve.
        /// </summary>
        private void HideSkipHint()
        {
            Transform hint = _root != null ? _root.Find("SkipHint") : null;
            if (hint != null)
                hint.gameObject.SetActive(false);
        }

        /// <summary>
        /// Kills the tweens on each cached button target; this must run before the list is rebuilt,
        /// or the old targets are lost.
        /// </summary>
        private void KillButtonTweens()
        {
            for (int i = 0; i < _buttonItems.Count; i++)
            {
                if (_buttonItems[i].TweenTarget != null)
                    DOTween.Kill(_buttonItems[i].TweenTarget, false);
            }
        }

        /// <summary>
        /// Ease-out curve on clamped t: the cubic form gives 1 − 0.5³ = 0.875 at t = 0.5.
        /// </summary>
        private static float EaseOutCubic(float t)
        {
            t = Mathf.Clamp01(t);
            return 1f - Mathf.Pow(1f - t, 3f);
        }

        /// <summary>
        /// The quint form rises faster: 1 − 0.5⁵ = 0.96875 at t = 0.5.
        /// </summary>
        private static float EaseOutQuint(float t)
        {
            t = Mathf.Clamp01(t);
            return 1f - Mathf.Pow(1f - t, 5f);
        }

        /// <summary>
        /// Skip path: cuts the current stage and starts the reveal, whose own guard blocks a
        /// repeat.
        /// </summary>
        private void SkipToEnd()
        {
            if (!_running || _finishing)
                return;

            DOTween.Kill(_stageTween, false);
            RevealMainMenu();
        }

        /// <summary>
        /// Bypass path: kills all tweens, hides the splash without animation and puts the menu
        /// straight into its final state. Rest positions can be captured here because the menu was
        /// never moved.
        /// </summary>
        private void FinishImmediate()
        {
            _running = false;
            _finishing = false;
            _splashCompletedThisSession = true;

            DOTween.Kill(_stageTween, false);
            DOTween.Kill(_rootTween, false);
            DOTween.Kill(_menuTween, false);
            DOTween.Kill(_titleRevealTween, false);
            DOTween.Kill(_buttonsTween, false);
            KillButtonTweens();

            if (_root != null)
                _root.gameObject.SetActive(false);
            if (_canvas != null)
                _canvas.enabled = false;

            ResolveMenuRefs();
            CaptureMenuRevealTargets();

            if (_menuRoot != null && _menuRootBaseCaptured)
            {
                _menuRoot.anchoredPosition = _menuRootBasePos;
                _menuRoot.localScale = Vector3.one;
            }

            if (_menuTitleGroup != null)
                _menuTitleGroup.alpha = 1f;
            if (_menuButtonsGroup != null)
                _menuButtonsGroup.alpha = 1f;

            for (int i = 0; i < _buttonItems.Count; i++)
            {
                ButtonRevealItem item = _buttonItems[i];
                if (item.Group != null)
                    item.Group.alpha = 1f;
                if (item.Rect != null)
                {
                    item.Rect.anchoredPosition = item.BasePos;
                    item.Rect.localScale = Vector3.one;
                }
            }

            RestoreMenuAfterSplash();
        }

        /// <summary>
        /// Runs at splash start. It captures rest positions before anything moves, then hides the
        /// menu groups and disables the title animator; buttons keep their places until
        /// PrepareStaggeredReveal.
        /// </summary>
        private void PrepareMenuForSplash()
        {
            ResolveMenuRefs();
            CaptureMenuRevealTargets();

            if (_menuFadeGroup != null)
            {
                _menuFadeGroup.alpha = 0f;
                _menuFadeGroup.interactable = false;
                _menuFadeGroup.blocksRaycasts = false;
            }

            if (_menuTitleGroup != null)
                _menuTitleGroup.alpha = 0f;
            if (_menuButtonsGroup != null)
                _menuButtonsGroup.alpha = 0f;

            if (_titleAnimator != null)
                _titleAnimator.enabled = false;
        }

        /// <summary>
        /// The only place that makes the menu interactive and lets it take raycasts again.
        /// </summary>
        private void RestoreMenuAfterSplash()
        {
            if (_menuFadeGroup != null)
            {
                _menuFadeGroup.alpha = 1f;
                _menuFadeGroup.interactable = true;
                _menuFadeGroup.blocksRaycasts = true;
            }
        }

        /// <summary>
        /// Re-enables the title animator that the prepare steps disabled and starts its intro with
        /// 0.9. Without an animator, the title just appears through its group's alpha.
        /// </summary>
        private void RestartTitleIntro()
        {
            ResolveMenuRefs();

            if (_titleAnimator == null && _menuTitle != null)
                _titleAnimator = _menuTitle.GetComponent<MainMenuTitleAnimator>();

            if (_titleAnimator == null)
                return;

            if (!_titleAnimator.enabled)
                _titleAnimator.enabled = true;

            _titleAnimator.PlayCinematicIntro(0.9f);
        }

        /// <summary>
        /// Fills missing menu references: the controller through FindFirstObjectByType, then
        /// MenuRoot and its Title and Buttons by path, adding a CanvasGroup to MenuRoot if missing.
        /// The title animator is fetched again on every call. With no controller in the scene,
        /// every menu step is skipped.
        /// </summary>
        private void ResolveMenuRefs()
        {
            if (_mainMenu == null) _mainMenu = FindFirstObjectByType<MainMenuController>();

            if (_mainMenu == null)
                return;

            if (_menuRoot == null) _menuRoot = _mainMenu.transform.Find("MenuRoot") as RectTransform;

            if (_menuFadeGroup == null && _menuRoot != null)
            {
                _menuFadeGroup = _menuRoot.GetComponent<CanvasGroup>();
                if (_menuFadeGroup == null)
                    _menuFadeGroup = _menuRoot.gameObject.AddComponent<CanvasGroup>();
            }

            if (_menuTitle == null) _menuTitle = _mainMenu.transform.Find("MenuRoot/Title") as RectTransform;
            if (_menuButtons == null) _menuButtons = _mainMenu.transform.Find("MenuRoot/Buttons") as RectTransform;

            if (_menuTitle != null)
                _titleAnimator = _menuTitle.GetComponent<MainMenuTitleAnimator>();
        }

        /// <summary>
        /// Any keyboard key, the left or right mouse button, the primary touch, or gamepad south,
        /// east or start counts as a skip. Each device may be absent, so each is null-checked, and
        /// wasPressedThisFrame fires only on the press, not while held.
        /// </summary>
        private static bool WasSkipPressed()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.anyKey.wasPressedThisFrame)
                return true;

            Mouse mouse = Mouse.current;
            if (mouse != null && (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame))
                return true;

            Touchscreen touchscreen = Touchscreen.current;
            if (touchscreen != null && touchscreen.primaryTouch.press.wasPressedThisFrame)
                return true;

            Gamepad gamepad = Gamepad.current;
            if (gamepad != null && (gamepad.buttonSouth.wasPressedThisFrame || gamepad.startButton.wasPressedThisFrame ||
                                    gamepad.buttonEast.wasPressedThisFrame))
                return true;

            return false;
        }

        private void HideStageVisuals()
        {
            if (_captionText != null)
                _captionText.gameObject.SetActive(false);
            if (_teamText != null)
                _teamText.gameObject.SetActive(false);
            if (_logoImage != null)
                _logoImage.gameObject.SetActive(false);
        }

        /// <summary>
        /// Finds splash parts by fixed child paths under this object. A missing object or component
        /// leaves its field null, and every use checks for that.
        /// </summary>
        private void ResolveMissingRefs()
        {
            if (_canvas == null) _canvas = GetComponent<Canvas>();
            if (_root == null) _root = transform.Find("SplashRoot") as RectTransform;
            if (_rootGroup == null) _rootGroup = _root != null ? _root.GetComponent<CanvasGroup>() : null;
            if (_backdrop == null) _backdrop = transform.Find("SplashRoot/Backdrop")?.GetComponent<Image>();
            if (_stageRect == null) _stageRect = transform.Find("SplashRoot/Stage") as RectTransform;
            if (_stageGroup == null) _stageGroup = _stageRect != null ? _stageRect.GetComponent<CanvasGroup>() : null;
            if (_captionText == null) _captionText = transform.Find("SplashRoot/Stage/Caption")?.GetComponent<Text>();
            if (_teamText == null) _teamText = transform.Find("SplashRoot/Stage/TeamName")?.GetComponent<Text>();
            if (_logoImage == null) _logoImage = transform.Find("SplashRoot/Stage/Logo")?.GetComponent<Image>();
            ResolveSprites();
        }

        /// <summary>
        /// Loads sprites from Resources only when the inspector left them empty.
        /// </summary>
        private void ResolveSprites()
        {
            if (_unityLogo == null)
                _unityLogo = Resources.Load<Sprite>("UI/Splash/UnityLogo");
            if (_fmodLogo == null)
                _fmodLogo = Resources.Load<Sprite>("UI/Splash/FmodLogo");
        }

        /// <summary>
        /// Creates the splash UI under this object: an overlay canvas with a scaler, a full-screen
        /// black backdrop that catches raycasts, a centered 980 × 420 stage holding the caption,
        /// title and a hidden logo, and a skip hint at the bottom. The root is left inactive until
        /// BeginSequence.
        /// </summary>
        private void BuildHierarchy()
        {
            _canvas = gameObject.GetComponent<Canvas>();
            if (_canvas == null)
                _canvas = gameObject.AddComponent<Canvas>();

            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 32755;
            _canvas.pixelPerfect = false;

            if (gameObject.GetComponent<CanvasScaler>() == null)
            {
                var scaler = gameObject.AddComponent<CanvasScaler>();
                // Scales against 1920 × 1080 with width and height weighted equally (0.5), so the
                // fixed sizes used here keep their proportions on other resolutions.
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0.5f;
            }

            if (gameObject.GetComponent<GraphicRaycaster>() == null)
                gameObject.AddComponent<GraphicRaycaster>();

            if (_root != null)
            {
                Destroy(_root.gameObject);
                _root = null;
            }

            _root = CreateChild("SplashRoot", transform);
            StretchFull(_root);
            _rootGroup = _root.gameObject.AddComponent<CanvasGroup>();
            _rootGroup.alpha = 1f;
            _rootGroup.blocksRaycasts = true;
            _rootGroup.interactable = false;

            GameObject backdropObj = new GameObject("Backdrop", typeof(RectTransform), typeof(Image));
            // Layer 5 is Unity's built-in UI layer.
            backdropObj.layer = 5;
            backdropObj.transform.SetParent(_root, false);
            StretchFull(backdropObj.GetComponent<RectTransform>());
            _backdrop = backdropObj.GetComponent<Image>();
            _backdrop.color = Color.black;
            _backdrop.raycastTarget = true;

            _stageRect = CreateChild("Stage", _root);
            _stageRect.anchorMin = new Vector2(0.5f, 0.5f);
            _stageRect.anchorMax = new Vector2(0.5f, 0.5f);
            _stageRect.pivot = new Vector2(0.5f, 0.5f);
            _stageRect.anchoredPosition = Vector2.zero;
            _stageRect.sizeDelta = new Vector2(980f, 420f);
            _stageGroup = _stageRect.gameObject.AddComponent<CanvasGroup>();
            // The stage starts transparent; AnimateStageInHoldOut fades it in.
            _stageGroup.alpha = 0f;
            _stageGroup.blocksRaycasts = false;
            _stageGroup.interactable = false;

            _captionText = CreateCenteredText(_stageRect, "Caption", _teamCaption, 20, FontStyle.Normal);
            RectTransform captionRt = _captionText.rectTransform;
            captionRt.anchoredPosition = new Vector2(0f, 108f);
            captionRt.sizeDelta = new Vector2(1000f, 40f);
            ApplySplashCaption(_captionText, _teamCaption, true, true);

            _teamText = CreateCenteredText(_stageRect, "TeamName", _teamName, 86, FontStyle.Normal);
            RectTransform teamRt = _teamText.rectTransform;
            teamRt.anchoredPosition = new Vector2(0f, -4f);
            teamRt.sizeDelta = new Vector2(1100f, 140f);
            ApplySplashTitle(_teamText, _teamName, 86, true);

            GameObject logoObj = new GameObject("Logo", typeof(RectTransform), typeof(Image));
            logoObj.layer = 5;
            logoObj.transform.SetParent(_stageRect, false);
            RectTransform logoRt = logoObj.GetComponent<RectTransform>();
            logoRt.anchorMin = new Vector2(0.5f, 0.5f);
            logoRt.anchorMax = new Vector2(0.5f, 0.5f);
            logoRt.pivot = new Vector2(0.5f, 0.5f);
            logoRt.anchoredPosition = new Vector2(0f, -8f);
            logoRt.sizeDelta = new Vector2(LogoWidth, LogoHeight);
            _logoImage = logoObj.GetComponent<Image>();
            _logoImage.preserveAspect = true;
            _logoImage.raycastTarget = false;
            _logoImage.color = Color.white;
            logoObj.SetActive(false);

            // The hint is anchored to the bottom center, 36 units above the edge.
            Text hint = CreateCenteredText(_root, "SkipHint", "Нажмите, чтобы пропустить", 15, FontStyle.Normal);
            RectTransform hintRt = hint.rectTransform;
            hintRt.anchorMin = new Vector2(0.5f, 0f);
            hintRt.anchorMax = new Vector2(0.5f, 0f);
            hintRt.pivot = new Vector2(0.5f, 0f);
            hintRt.anchoredPosition = new Vector2(0f, 36f);
            hintRt.sizeDelta = new Vector2(LogoWidth, 28f);
            Color hintColor = MenuUiTheme.LabelMuted;
            hintColor.a = 0.42f;
            hint.color = hintColor;

            ResolveSprites();
            _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds a 900 × 80 text object centered in its parent, on the UI layer, with overflow
        /// allowed and raycasts off so it never blocks input.
        /// </summary>
        private static Text CreateCenteredText(RectTransform parent, string name, string value, int size, FontStyle style)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.layer = 5;
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(900f, 80f);

            Text text = go.GetComponent<Text>();
            UiFont.Apply(text, size, style, TextAnchor.MiddleCenter, MenuUiTheme.LabelWhite);
            text.text = value;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            return text;
        }

        private static RectTransform CreateChild(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = 5;
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Anchors to the parent's corners with zero offsets, so the rect fills its parent at any
        /// resolution.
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
