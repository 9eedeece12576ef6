/*
 * Sets up and runs a main menu. On Awake it fills any unassigned references by searching fixed
 * child paths, sets up or turns off an animated background, makes sure a boot splash and a title
 * animator exist, wires the button handlers and hides every overlay. Each menu button first calls
 * HideOverlays, so the panels and overlays this class manages don't stack, and then opens its own.
 * The new-game button opens a choice overlay. Its two buttons check that the target scene can be
 * loaded, record tutorial progress and hand off to SceneLoadingService, and any failure is shown
 * in the message overlay. OnDestroy removes the listeners that Awake added.
 */
using RAID.Ralvelia;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// The negative execution order makes Unity run this component's callbacks before those of
    /// scripts left at the default order of 0.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-50)]
    public sealed class MainMenuController : MonoBehaviour
    {
        [Header("Options")]
        [SerializeField]
        [Tooltip("Включает старый полноэкранный 2D-фон. Для меню с 3D-сценой оставь выключенным.")]
        private bool _useAnimatedBackground = true;
        /// <summary>
        /// CanLoadScene checks both scene names before any load. An empty or whitespace name
        /// produces an error message instead of a scene change.
        /// </summary>
        [SerializeField] private string _gameSceneName = "TestPelneniaScene";
        [SerializeField] private string _tutorialSceneName = "LabTutorial";

        [Header("Refs")]
        [SerializeField] private Sprite _titleSprite;
        [SerializeField] private MainMenuButtonSprites _buttonSprites;
        [SerializeField] private Sprite[] _backgroundFrames;
        [SerializeField] private MainMenuAnimatedBackground _animatedBackground;
        [SerializeField] private RectTransform _root;

        [SerializeField] private Button _newGameButton;
        [SerializeField] private Button _loadButton;
        [SerializeField] private Button _settingsButton;
        [SerializeField] private Button _authorsButton;
        [SerializeField] private Button _logOutButton;

        [SerializeField] private SettingsMenuPanel _settingsPanel;
        [SerializeField] private LoadGamePanel _loadGamePanel;
        [SerializeField] private AuthorsPanel _authorsPanel;

        [SerializeField] private RectTransform _newGameOverlay;
        [SerializeField] private RectTransform _messageOverlay;
        [SerializeField] private Text _messageText;

        /// <summary>
        /// These two buttons are not serialized. They are only found under the new-game overlay in
        /// ResolveMissingRefs.
        /// </summary>
        private Button _newGameTutorialButton;
        private Button _newGameSkipButton;

        private void Awake()
        {
            // Order matters here. References must be resolved before ConfigureBackground can
            // disable the background and before WireButtons, which skips null buttons.
            // HideOverlays runs last so every panel starts hidden.
            ResolveMissingRefs();
            ConfigureBackground();
            EnsureBootSplash();
            EnsureTitleAnimator();
            WireButtons();
            HideOverlays();
        }

        private void EnsureBootSplash()
        {
            // Only one splash is created per scene: if a BootSplashSequence exists anywhere,
            // nothing is added.
            if (FindFirstObjectByType<BootSplashSequence>() != null)
            {
                return;
            }

            // The new object is not parented, so it sits at the scene root rather than under the
            // menu. EnsureSetup is then called to prepare it.
            var splashGo = new GameObject(
                "BootSplashSequence",
                typeof(RectTransform),
                typeof(BootSplashSequence));
            splashGo.GetComponent<BootSplashSequence>().EnsureSetup();
        }

        private void OnDestroy()
        {
            UnwireButtons();
        }

        private void ResolveMissingRefs()
        {
            if (_root == null)
            {
                _root = transform.Find("MenuRoot") as RectTransform;
            }

            if (_animatedBackground == null)
            {
                _animatedBackground = transform.Find("Background")?.GetComponent<MainMenuAnimatedBackground>();
            }

            if (_newGameButton == null)
            {
                // Serialized assignments win. Otherwise each button is looked up under MenuRoot
                // first and then directly under this transform, so either hierarchy layout
                // resolves.
                _newGameButton = FindButton("MenuRoot/Buttons/Btn_NewGame") ?? FindButton("Buttons/Btn_NewGame");
            }

            if (_loadButton == null)
            {
                _loadButton = FindButton("MenuRoot/Buttons/Btn_Load") ?? FindButton("Buttons/Btn_Load");
            }

            if (_settingsButton == null)
            {
                _settingsButton = FindButton("MenuRoot/Buttons/Btn_Settings") ?? FindButton("Buttons/Btn_Settings");
            }

            if (_authorsButton == null)
            {
                _authorsButton = FindButton("MenuRoot/Buttons/Btn_Authors") ?? FindButton("Buttons/Btn_Authors");
            }

            if (_logOutButton == null)
            {
                _logOutButton = FindButton("MenuRoot/Buttons/Btn_LogOut") ?? FindButton("Buttons/Btn_LogOut");
            }

            if (_settingsPanel == null)
            {
                // Passing true includes inactive children, so panels that start hidden are still
                // found.
                _settingsPanel = GetComponentInChildren<SettingsMenuPanel>(true);
            }

            if (_loadGamePanel == null)
            {
                _loadGamePanel = GetComponentInChildren<LoadGamePanel>(true);
            }

            if (_authorsPanel == null)
            {
                _authorsPanel = GetComponentInChildren<AuthorsPanel>(true);
            }

            if (_newGameOverlay == null)
            {
                _newGameOverlay = transform.Find("Overlay_NewGame") as RectTransform;
            }

            if (_messageOverlay == null)
            {
                _messageOverlay = transform.Find("Overlay_Message") as RectTransform;
            }

            if (_newGameOverlay != null)
            {
                // The ??= only searches while the field is still null. Inside, the path with a
                // Buttons container is tried first, then the button directly under Window.
                _newGameTutorialButton ??= _newGameOverlay.Find("Window/Buttons/Btn_Tutorial")
                    ?.GetComponent<Button>()
                                          ?? _newGameOverlay.Find("Window/Btn_Tutorial")?.GetComponent<Button>();
                _newGameSkipButton ??= _newGameOverlay.Find("Window/Buttons/Btn_Skip")?.GetComponent<Button>()
                                     ?? _newGameOverlay.Find("Window/Btn_Skip")?.GetComponent<Button>();
            }

            // The Text is only looked up when none is serialized. If Body has no Text component,
            // ShowMessage still opens the overlay, but its text is left unchanged.
            if (_messageOverlay != null && _messageText == null)
            {
                Transform body = _messageOverlay.Find("Window/Body");
                if (body != null)
                {
                    _messageText = body.GetComponent<Text>();
                }
            }
        }

        private void ConfigureBackground()
        {
            // When the option is on, the component on the "Background" child replaces any
            // serialized reference. When it is off, an existing background is only deactivated,
            // not removed.
            if (_useAnimatedBackground)
            {
                EnsureAnimatedBackground();
                return;
            }

            if (_animatedBackground != null)
            {
                _animatedBackground.gameObject.SetActive(false);
            }
        }

        private void EnsureAnimatedBackground()
        {
            Transform bg = transform.Find("Background");
            if (bg == null)
            {
                var go = new GameObject("Background", typeof(RectTransform), typeof(MainMenuAnimatedBackground));
                // Passing false keeps local values, so the later stretch is relative to the menu.
                // Moving the object to the first sibling draws it behind the other UI children,
                // because uGUI renders in sibling order.
                go.transform.SetParent(transform, false);
                go.transform.SetAsFirstSibling();
                go.layer = 5; // UI

                RectTransform rt = go.GetComponent<RectTransform>();
                StretchFullRuntime(rt);

                bg = go.transform;
            }

            _animatedBackground = bg.GetComponent<MainMenuAnimatedBackground>();
            if (_animatedBackground == null)
            {
                _animatedBackground = bg.gameObject.AddComponent<MainMenuAnimatedBackground>();
            }

            // The frame array is passed on every call, whether the background was just created or
            // already existed.
            _animatedBackground.EnsureReady(_backgroundFrames);
        }

        private void EnsureTitleAnimator()
        {
            // The title animator is optional. Without a MenuRoot/Title child, this step is skipped
            // silently.
            var title = transform.Find("MenuRoot/Title") as RectTransform;
            if (title == null)
            {
                return;
            }

            MainMenuTitleAnimator animator = title.GetComponent<MainMenuTitleAnimator>();
            if (animator == null)
            {
                animator = title.gameObject.AddComponent<MainMenuTitleAnimator>();
            }

            animator.EnsureReady();
        }

        /// <summary>
        /// Anchors at the parent's corners with zero offsets make the rect fill its parent exactly,
        /// whatever the screen size.
        /// </summary>
        private static void StretchFullRuntime(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localScale = Vector3.one;
        }

        private Button FindButton(string path)
        {
            Transform t = transform.Find(path);
            return t != null ? t.GetComponent<Button>() : null;
        }

        private void WireButtons()
        {
            // UnityEvent.AddListener does not check for duplicates. Removing first keeps a second
            // call to WireButtons from registering every handler twice.
            UnwireButtons();

            if (_newGameButton != null)
            {
                _newGameButton.onClick.AddListener(OnNewGame);
            }

            if (_loadButton != null)
            {
                _loadButton.onClick.AddListener(OnLoad);
            }

            if (_settingsButton != null)
            {
                _settingsButton.onClick.AddListener(OnSettings);
            }

            if (_authorsButton != null)
            {
                _authorsButton.onClick.AddListener(OnAuthors);
            }

            if (_logOutButton != null)
            {
                _logOutButton.onClick.AddListener(OnLogOut);
            }

            // Each overlay can be closed from its backdrop or its close button. Both are optional
            // children.
            WireOverlayClose(_newGameOverlay, CloseNewGameChoice);
            WireOverlayClose(_messageOverlay, CloseMessage);

            if (_newGameTutorialButton != null)
            {
                // Removing the listener before adding it keeps this button at one registration
                // even if wiring runs again.
                _newGameTutorialButton.onClick.RemoveListener(StartWithTutorial);
                _newGameTutorialButton.onClick.AddListener(StartWithTutorial);
            }

            if (_newGameSkipButton != null)
            {
                _newGameSkipButton.onClick.RemoveListener(StartWithoutTutorial);
                _newGameSkipButton.onClick.AddListener(StartWithoutTutorial);
            }
        }

        private void UnwireButtons()
        {
            if (_newGameButton != null)
            {
                _newGameButton.onClick.RemoveListener(OnNewGame);
            }

            if (_loadButton != null)
            {
                _loadButton.onClick.RemoveListener(OnLoad);
            }

            if (_settingsButton != null)
            {
                _settingsButton.onClick.RemoveListener(OnSettings);
            }

            if (_authorsButton != null)
            {
                _authorsButton.onClick.RemoveListener(OnAuthors);
            }

            if (_logOutButton != null)
            {
                _logOutButton.onClick.RemoveListener(OnLogOut);
            }

            if (_newGameTutorialButton != null)
            {
                _newGameTutorialButton.onClick.RemoveListener(StartWithTutorial);
            }

            if (_newGameSkipButton != null)
            {
                _newGameSkipButton.onClick.RemoveListener(StartWithoutTutorial);
            }
        }

        /// <summary>
        /// The same close action is attached to a Backdrop child and to Window/Btn_Close. A child
        /// that is missing or has no Button is skipped without error.
        /// </summary>
        private static void WireOverlayClose(RectTransform overlay, UnityEngine.Events.UnityAction close)
        {
            if (overlay == null)
            {
                return;
            }

            Transform backdrop = overlay.Find("Backdrop");
            if (backdrop != null)
            {
                Button b = backdrop.GetComponent<Button>();
                if (b != null)
                {
                    // Removing before adding keeps a single listener per button when the overlays
                    // are wired more than once.
                    b.onClick.RemoveListener(close);
                    b.onClick.AddListener(close);
                }
            }

            Transform closeBtn = overlay.Find("Window/Btn_Close");
            if (closeBtn != null)
            {
                Button b = closeBtn.GetComponent<Button>();
                if (b != null)
                {
                    b.onClick.RemoveListener(close);
                    b.onClick.AddListener(close);
                }
            }
        }

        private void HideOverlays()
        {
            if (_settingsPanel != null)
            {
                // The settings panel is hidden unconditionally. The load and authors panels are
                // hidden only when their IsVisible reports true.
                _settingsPanel.Hide(false);
            }

            if (_loadGamePanel != null && _loadGamePanel.IsVisible)
            {
                _loadGamePanel.Hide();
            }

            if (_authorsPanel != null && _authorsPanel.IsVisible)
            {
                _authorsPanel.Hide();
            }

            if (_newGameOverlay != null)
            {
                _newGameOverlay.gameObject.SetActive(false);
            }

            if (_messageOverlay != null)
            {
                _messageOverlay.gameObject.SetActive(false);
            }
        }

        private void OnNewGame()
        {
            // Hiding everything first also closes any open message before the choice appears.
            HideOverlays();
            if (_newGameOverlay != null)
            {
                _newGameOverlay.gameObject.SetActive(true);
            }
        }

        private void CloseNewGameChoice()
        {
            if (_newGameOverlay != null)
            {
                _newGameOverlay.gameObject.SetActive(false);
            }
        }

        private void StartWithTutorial()
        {
            // Validation runs before the overlay closes. On failure, ShowMessage's own
            // HideOverlays closes the choice overlay and shows the error instead.
            if (!CanLoadScene(_tutorialSceneName, out string error))
            {
                ShowMessage(error);
                return;
            }

            CloseNewGameChoice();
            // The tutorial path calls ResetForNewGame and the skip path calls MarkSkipped, each
            // before the scene load starts.
            LabTutorialProgress.ResetForNewGame();
            SceneLoadingService.Load(_tutorialSceneName, "Обучение…");
        }

        private void StartWithoutTutorial()
        {
            if (!CanLoadScene(_gameSceneName, out string error))
            {
                ShowMessage(error);
                return;
            }

            CloseNewGameChoice();
            LabTutorialProgress.MarkSkipped();
            SceneLoadingService.Load(_gameSceneName, "Запуск игры…");
        }

        private bool CanLoadScene(string sceneName, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(sceneName))
            {
                error = "Не задана сцена.";
                return false;
            }

            // CanStreamedLevelBeLoaded is false for scenes missing from the build list. For
            // example, if "TestPelneniaScene" is not listed, the message names that scene.
            if (!Application.CanStreamedLevelBeLoaded(sceneName))
            {
                error = $"Сцена «{sceneName}» не в Build Settings.\nДобавь MainMenu, LabTutorial и игровую сцену в File → Build Profiles.";
                return false;
            }

            return true;
        }

        private void OnLoad()
        {
            // A missing load panel is reported through the message overlay rather than ignored.
            HideOverlays();
            if (_loadGamePanel != null)
            {
                _loadGamePanel.Show();
            }
            else
            {
                ShowMessage("Панель загрузки не найдена.");
            }
        }

        private void OnSettings()
        {
            HideOverlays();
            // Unlike load and authors, a missing settings panel does nothing and shows no message.
            _settingsPanel?.Show();
        }

        private void OnAuthors()
        {
            HideOverlays();
            if (_authorsPanel != null)
            {
                _authorsPanel.Show();
            }
            else
            {
                ShowMessage("Панель авторов не найдена.");
            }
        }

        private static void OnLogOut()
        {
            // Application.Quit is ignored when running inside the Unity Editor, so this button
            // only closes built players.
            Application.Quit();
        }

        private void CloseMessage()
        {
            if (_messageOverlay != null)
            {
                _messageOverlay.gameObject.SetActive(false);
            }
        }

        private void ShowMessage(string text)
        {
            // Hiding the other overlays first makes the message replace whatever panel was open.
            // The text is set before the overlay becomes visible.
            HideOverlays();
            if (_messageText != null)
            {
                _messageText.text = text;
            }

            if (_messageOverlay != null)
            {
                _messageOverlay.gameObject.SetActive(true);
            }
        }
    }
}
