/*
 * Runs an in-game settings panel opened by a toggle button. The button and panel come from
 * serialized fields, then from named children, and are built in code only when neither exists. The
 * panel opens with a short alpha fade and closes at once. Each volume row adds a closure to a
 * shared refresh delegate, which runs when the panel opens and, while it is shown, whenever
 * AudioVolumeSettings raises Changed. Saving asks for a slot name through a SaveNameDialog, then
 * calls the scene's SaveGameController and reports the outcome in the status line.
 */
using System;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Кнопка «НАСТРОЙКИ» в правом нижнем углу (над панелью скорости) и панель настроек в игре:
    /// громкости шин через AudioVolumeSettings, «Сохранить» с запросом имени слота и «В главное
    /// меню». Иерархия строится в коде, если её нет в сцене.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class AudioSettingsHud : MonoBehaviour
    {
        /// <summary>
        /// Vertical step between rows placed by Place, and also the height of each volume row.
        /// </summary>
        private const float RowHeight = 50f;

        [SerializeField] private Button _toggleButton;
        [SerializeField] private RectTransform _panelRoot;
        [SerializeField] private CanvasGroup _panelGroup;
        [SerializeField] private Text _statusText;

        /// <summary>
        /// Multicast delegate holding one closure per volume row built by AddVolumeRow, so a single
        /// invoke redraws every percentage. It stays null when the panel comes from the scene
        /// instead of BuildPanel.
        /// </summary>
        private Action _refresh;
        /// <summary>
        /// Tracks whether the panel is open; volume changes redraw the rows only while this is
        /// true.
        /// </summary>
        private bool _shown;

        internal void TogglePanel()
        {
            if (_shown)
                HidePanel();
            else
                ShowPanel();
        }

        private void ShowPanel()
        {
            // Guarantees _panelRoot is non-null before it is used below, even if ShowPanel runs
            // before Awake.
            EnsureBuilt();
            _shown = true;
            // Clears a status message left from the previous opening so it does not show against
            // the current settings.
            if (_statusText != null)
                _statusText.text = string.Empty;
            // Values may have changed while the panel was closed and change events were ignored,
            // so every row is redrawn before the panel becomes visible.
            _refresh?.Invoke();
            _panelRoot.gameObject.SetActive(true);
            // Moving the panel to last sibling draws it over the other children of this HUD.
            _panelRoot.SetAsLastSibling();

            // Stops a fade still running from an earlier open, so two tweens never write alpha at
            // once.
            DOTween.Kill(this);
            if (_panelGroup != null)
            {
                _panelGroup.alpha = 0f;
                // Unscaled tweens let the panel open while the game is paused.
                DOTween.To(t =>
                {
                    // The setter checks the group on each step because the panel may be destroyed
                    // mid-fade.
                    if (_panelGroup != null)
                        _panelGroup.alpha = t;
                }, 0.18f, Ease.OutCubic, this);
            }
        }

        private void HidePanel()
        {
            _shown = false;
            // Hiding is instant, and killing the fade keeps a running tween from writing alpha
            // into an inactive panel.
            DOTween.Kill(this);
            if (_panelRoot != null)
                _panelRoot.gameObject.SetActive(false);
        }

        private void Awake()
        {
            EnsureBuilt();
            AudioVolumeSettings.Changed += OnVolumesChanged;
        }

        private void OnDestroy()
        {
            // Changed is a static event, so without this unsubscription it would keep calling into
            // a destroyed component.
            AudioVolumeSettings.Changed -= OnVolumesChanged;
            DOTween.Kill(this);
        }

        private void OnVolumesChanged()
        {
            // A closed panel skips the redraw because ShowPanel refreshes on the next open anyway.
            if (_shown)
                _refresh?.Invoke();
        }

        private void OnSaveClicked()
        {
            SettingsHud host = GetComponentInParent<SettingsHud>();
            // A SettingsHud higher in the hierarchy supplies its shared dialog;
            // SaveNameDialog.EnsureOn is used only when no such host exists. If neither yields a
            // dialog, the click does nothing.
            SaveNameDialog dialog = host != null ? host.SaveDialog : SaveNameDialog.EnsureOn(transform);
            if (dialog == null)
                return;

            dialog.Show(SaveNameDialog.SuggestDefaultName(), OnSaveNameConfirmed);
        }

        private void OnSaveNameConfirmed(string slotName)
        {
            // The controller is looked up when the name is confirmed, not cached, so a controller
            // created or replaced later is still found.
            var save = FindFirstObjectByType<Landenia.Saving.SaveGameController>();
            if (save == null)
            {
                SetStatus("Сохранение недоступно: нет контроллера сохранений.", UiChrome.Danger);
                return;
            }

            // On failure, TrySave's message is shown after the prefix; on success only the slot
            // name is reported.
            if (!save.TrySave(slotName, out string message))
            {
                SetStatus($"Не удалось сохранить: {message}", UiChrome.Danger);
                return;
            }

            SetStatus($"Сохранено: «{slotName}»", UiChrome.TitleGold);
        }

        private void OnMainMenuClicked()
        {
            // Hiding first kills the fade tween before the scene load is requested.
            HidePanel();
            SceneLoadingService.Load(SceneMenuNavigator.MainMenuSceneName);
        }

        private void SetStatus(string text, Color color)
        {
            // A panel taken from the scene may have no status text, and then results go
            // unreported.
            if (_statusText == null)
                return;
            _statusText.text = text;
            _statusText.color = color;
        }

        private void EnsureBuilt()
        {
            // The toggle is resolved in this order: serialized reference, then a child named
            // Btn_AudioSettings, then a button built in code.
            if (_toggleButton == null)
                _toggleButton = transform.Find("Btn_AudioSettings")?.GetComponent<Button>();
            if (_toggleButton == null)
                _toggleButton = BuildToggleButton();
            HudUi.Wire(_toggleButton, TogglePanel);

            if (_panelRoot == null)
                _panelRoot = transform.Find("SettingsPanel") as RectTransform;
            // A panel found in the scene is used as is, so no rows are built. _refresh then stays
            // null, and _panelGroup and _statusText keep whatever was serialized; the null checks
            // in ShowPanel and SetStatus allow for this.
            if (_panelRoot != null)
                return;

            BuildPanel();
            // A freshly built panel starts closed, and the first ShowPanel activates it.
            _panelRoot.gameObject.SetActive(false);
        }

        private Button BuildToggleButton()
        {
            // Bottom-right, just above the 96-high speed panel at y 24; AssistantSpeechPanel
            // reads this button's anchoredPosition and height to stand above it.
            Button button = HudUi.CreateBarButton("Btn_AudioSettings", transform, new Vector2(-24f, 24f + 96f + 8f),
                new Vector2(150f, 44f));
            HudUi.CreateLabel(button.transform, "НАСТРОЙКИ", 17, UiChrome.OnAccent);
            return button;
        }

        private void BuildPanel()
        {
            // The root stretches over the full screen, so the backdrop behind the window catches
            // clicks anywhere outside it.
            _panelRoot = HudUi.CreateChild("SettingsPanel", transform);
            HudUi.StretchFull(_panelRoot);
            _panelGroup = _panelRoot.gameObject.AddComponent<CanvasGroup>();

            // A click on the dim backdrop closes the panel.
            HudUi.CreateBackdrop(_panelRoot, MenuUiTheme.DimBackdrop, HidePanel);

            RectTransform window = HudUi.CreateChild("Window", _panelRoot);
            window.sizeDelta = new Vector2(600f, 620f);
            window.gameObject.AddComponent<Image>().color = UiChrome.PanelBg;

            Text title = HudUi.CreateText("Title", window, 30, FontStyle.Bold, TextAnchor.MiddleCenter, UiChrome.TitleGold);
            Place(title.rectTransform, 0, 60f);
            title.text = "Настройки";

            // Row 0 is the title and the buses take rows 1 onward in Buses order, followed by
            // status and actions. With the five listed buses, status lands on row 6 at y −316. The
            // actions block lands on row 7 at y −366, and its 156 px height ends at −522, inside
            // the 620 px window.
            int row = 1;
            foreach (AudioVolumeSettings.Bus bus in AudioVolumeSettings.Buses)
                AddVolumeRow(window, row++, bus);

            _statusText = HudUi.CreateText("Status", window, 17, FontStyle.Normal, TextAnchor.MiddleCenter, UiChrome.TitleGold);
            Place(_statusText.rectTransform, row++, 36f);

            RectTransform actions = HudUi.CreateChild("Actions", window);
            Place(actions, row, 156f);
            // The anchor bands split the actions block into three buttons of about 48 px each
            // (0.31 × 156), with gaps of roughly 5 px.
            CreateButton("Btn_Save", actions, "Сохранить", new Vector2(0f, 0.69f), new Vector2(1f, 1f), OnSaveClicked);
            CreateButton("Btn_MainMenu", actions, "В главное меню", new Vector2(0f, 0.345f), new Vector2(1f, 0.655f), OnMainMenuClicked);
            CreateButton("Btn_Close", actions, "Закрыть", new Vector2(0f, 0f), new Vector2(1f, 0.31f), HidePanel);
        }

        private void AddVolumeRow(RectTransform window, int row, AudioVolumeSettings.Bus bus)
        {
            RectTransform rt = HudUi.CreateChild(bus.RowName, window);
            Place(rt, row, RowHeight);

            // Anchors lay the row out horizontally: caption 0–0.5, minus 0.52–0.62, value
            // 0.64–0.88, plus 0.9–1.
            Text caption = HudUi.CreateText("Label", rt, 20, FontStyle.Normal, TextAnchor.MiddleLeft, UiChrome.OnAccent);
            HudUi.Stretch(caption.rectTransform, new Vector2(0f, 0f), new Vector2(0.5f, 1f));
            caption.text = bus.Label;

            Text valueText = HudUi.CreateText("Value", rt, 20, FontStyle.Bold, TextAnchor.MiddleCenter, UiChrome.TitleGold);
            HudUi.Stretch(valueText.rectTransform, new Vector2(0.64f, 0f), new Vector2(0.88f, 1f));

            // The closure captures this row's Text and bus, so it updates only its own value when
            // _refresh runs.
            Action refresh = () => valueText.text = AudioVolumeSettings.PercentLabel(bus.Get());
            _refresh += refresh;
            // Step moves by 10% and snaps to the grid, so from 0.7 a d of −1 gives 0.6. At 1.0,
            // "+" gives 1.0 again, SetVolume sees no change, and nothing is saved or raised.
            Action<int> step = d => bus.Set(AudioVolumeSettings.Step(bus.Get(), d));
            // The row redraws itself right after stepping; while the panel is shown, Changed also
            // triggers _refresh.
            CreateButton("Btn_Prev", rt, "−", new Vector2(0.52f, 0.1f), new Vector2(0.62f, 0.9f), () => { step(-1); refresh(); });
            CreateButton("Btn_Next", rt, "+", new Vector2(0.9f, 0.1f), new Vector2(1f, 0.9f), () => { step(1); refresh(); });
        }

        private static void CreateButton(string name, RectTransform parent, string label, Vector2 anchorMin, Vector2 anchorMax, Action onClick)
        {
            Button button = HudUi.CreateButton(name, parent, label, 20);
            HudUi.Stretch((RectTransform)button.transform, anchorMin, anchorMax);
            // onClick takes a UnityAction, so the Action is wrapped in a lambda.
            button.onClick.AddListener(() => onClick());
        }

        /// <summary>
        /// Строки идут сверху вниз с шагом RowHeight и отступом 32 px по краям окна.
        /// </summary>
        private static void Place(RectTransform rt, int row, float height)
        {
            // Anchors span the window's top edge with the pivot on top, so anchoredPosition.y is
            // the row's top edge and height grows downward.
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.offsetMin = new Vector2(32f, 0f);
            rt.offsetMax = new Vector2(-32f, 0f);
            // Keeping sizeDelta.x preserves the 64 px total inset just set by the offsets, so only
            // the height changes.
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, height);
            // Row 0 sits 16 px below the window top and row 3 sits at 16 + 150 = 166 px. A block
            // taller than RowHeight reaches into the next row, so tall blocks come last.
            rt.anchoredPosition = new Vector2(0f, -16f - row * RowHeight);
        }
    }
}
