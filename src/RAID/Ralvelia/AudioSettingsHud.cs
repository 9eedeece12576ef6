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
        private const int UiLayer = 5;
        private const float VolumeStep = 0.1f;
        private const float RowHeight = 50f;

        [SerializeField] private Button _toggleButton;
        [SerializeField] private RectTransform _panelRoot;
        [SerializeField] private CanvasGroup _panelGroup;
        [SerializeField] private Text _statusText;

        private Action _refresh;
        private bool _shown;

        internal bool IsPanelShown => _shown;

        internal void TogglePanel()
        {
            if (_shown)
                HidePanel();
            else
                ShowPanel();
        }

        internal void ShowPanel()
        {
            EnsureBuilt();
            _shown = true;
            if (_statusText != null)
                _statusText.text = string.Empty;
            _refresh?.Invoke();
            _panelRoot.gameObject.SetActive(true);
            _panelRoot.SetAsLastSibling();

            DOTween.Kill(this);
            if (_panelGroup != null)
            {
                _panelGroup.alpha = 0f;
                // Unscaled tweens let the panel open while the game is paused.
                DOTween.To(t =>
                {
                    if (_panelGroup != null)
                        _panelGroup.alpha = t;
                }, 0.18f, Ease.OutCubic, this);
            }
        }

        internal void HidePanel()
        {
            _shown = false;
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
            AudioVolumeSettings.Changed -= OnVolumesChanged;
            DOTween.Kill(this);
        }

        private void OnVolumesChanged()
        {
            if (_shown)
                _refresh?.Invoke();
        }

        private void OnSaveClicked()
        {
            SettingsHud host = GetComponentInParent<SettingsHud>();
            SaveNameDialog dialog = host != null ? host.SaveDialog : SaveNameDialog.EnsureOn(transform);
            if (dialog == null)
                return;

            dialog.Show(SaveNameDialog.SuggestDefaultName(), OnSaveNameConfirmed);
        }

        private void OnSaveNameConfirmed(string slotName)
        {
            var save = FindFirstObjectByType<Landenia.Saving.SaveGameController>();
            if (save == null)
            {
                SetStatus("Сохранение недоступно: нет контроллера сохранений.", UiChrome.Danger);
                return;
            }

            if (!save.TrySave(slotName, out string message))
            {
                SetStatus($"Не удалось сохранить: {message}", UiChrome.Danger);
                return;
            }

            SetStatus($"Сохранено: «{slotName}»", UiChrome.TitleGold);
        }

        private void OnMainMenuClicked()
        {
            HidePanel();
            SceneLoadingService.Load(SceneMenuNavigator.MainMenuSceneName);
        }

        private void SetStatus(string text, Color color)
        {
            if (_statusText == null)
                return;
            _statusText.text = text;
            _statusText.color = color;
        }

        private void EnsureBuilt()
        {
            if (_toggleButton == null)
                _toggleButton = transform.Find("Btn_AudioSettings")?.GetComponent<Button>();
            if (_toggleButton == null)
                _toggleButton = BuildToggleButton();
            _toggleButton.onClick.RemoveListener(TogglePanel);
            _toggleButton.onClick.AddListener(TogglePanel);

            if (_panelRoot == null)
                _panelRoot = transform.Find("SettingsPanel") as RectTransform;
            if (_panelRoot != null)
                return;

            BuildPanel();
            _panelRoot.gameObject.SetActive(false);
        }

        private Button BuildToggleButton()
        {
            RectTransform rt = CreateChild("Btn_AudioSettings", transform);
            // Bottom-right, just above the 96-high speed panel at y 24; AssistantSpeechPanel
            // reads this button's anchoredPosition and height to stand above it.
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 0f);
            rt.anchoredPosition = new Vector2(-24f, 24f + 96f + 8f);
            rt.sizeDelta = new Vector2(150f, 44f);

            Image bg = rt.gameObject.AddComponent<Image>();
            bg.color = UiChrome.BarBg;
            Button button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = bg;
            rt.gameObject.AddComponent<HudNavButtonFeedback>();

            Text label = CreateText("Label", rt, 17, FontStyle.Bold, TextAnchor.MiddleCenter, UiChrome.OnAccent);
            Stretch(label.rectTransform, Vector2.zero, Vector2.one);
            label.text = "НАСТРОЙКИ";
            return button;
        }

        private void BuildPanel()
        {
            _panelRoot = CreateChild("SettingsPanel", transform);
            Stretch(_panelRoot, Vector2.zero, Vector2.one);
            _panelGroup = _panelRoot.gameObject.AddComponent<CanvasGroup>();

            // A click on the dim backdrop closes the panel.
            RectTransform backdrop = CreateChild("Backdrop", _panelRoot);
            Stretch(backdrop, Vector2.zero, Vector2.one);
            backdrop.gameObject.AddComponent<Image>().color = MenuUiTheme.DimBackdrop;
            Button backdropBtn = backdrop.gameObject.AddComponent<Button>();
            backdropBtn.transition = Selectable.Transition.None;
            backdropBtn.onClick.AddListener(HidePanel);

            RectTransform window = CreateChild("Window", _panelRoot);
            window.sizeDelta = new Vector2(600f, 620f);
            window.gameObject.AddComponent<Image>().color = UiChrome.PanelBg;

            Text title = CreateText("Title", window, 30, FontStyle.Bold, TextAnchor.MiddleCenter, UiChrome.TitleGold);
            Place(title.rectTransform, 0, 60f);
            title.text = "Настройки";

            int row = 1;
            AddVolumeRow(window, row++, "Row_Master", "Общая громкость", () => AudioVolumeSettings.Master, v => AudioVolumeSettings.Master = v);
            AddVolumeRow(window, row++, "Row_Music", "Музыка", () => AudioVolumeSettings.Music, v => AudioVolumeSettings.Music = v);
            AddVolumeRow(window, row++, "Row_Sfx", "Эффекты", () => AudioVolumeSettings.Sfx, v => AudioVolumeSettings.Sfx = v);
            AddVolumeRow(window, row++, "Row_Ui", "Интерфейс", () => AudioVolumeSettings.Ui, v => AudioVolumeSettings.Ui = v);
            AddVolumeRow(window, row++, "Row_Voice", "Голоса", () => AudioVolumeSettings.Voice, v => AudioVolumeSettings.Voice = v);

            _statusText = CreateText("Status", window, 17, FontStyle.Normal, TextAnchor.MiddleCenter, UiChrome.TitleGold);
            Place(_statusText.rectTransform, row++, 36f);

            RectTransform actions = CreateChild("Actions", window);
            Place(actions, row, 156f);
            CreateButton("Btn_Save", actions, "Сохранить", new Vector2(0f, 0.69f), new Vector2(1f, 1f), OnSaveClicked);
            CreateButton("Btn_MainMenu", actions, "В главное меню", new Vector2(0f, 0.345f), new Vector2(1f, 0.655f), OnMainMenuClicked);
            CreateButton("Btn_Close", actions, "Закрыть", new Vector2(0f, 0f), new Vector2(1f, 0.31f), HidePanel);
        }

        private void AddVolumeRow(RectTransform window, int row, string name, string label, Func<float> get, Action<float> set)
        {
            RectTransform rt = CreateChild(name, window);
            Place(rt, row, RowHeight);

            Text caption = CreateText("Label", rt, 20, FontStyle.Normal, TextAnchor.MiddleLeft, UiChrome.OnAccent);
            Stretch(caption.rectTransform, new Vector2(0f, 0f), new Vector2(0.5f, 1f));
            caption.text = label;

            Text valueText = CreateText("Value", rt, 20, FontStyle.Bold, TextAnchor.MiddleCenter, UiChrome.TitleGold);
            Stretch(valueText.rectTransform, new Vector2(0.64f, 0f), new Vector2(0.88f, 1f));

            Action refresh = () => valueText.text = Mathf.RoundToInt(get() * 100f) + "%";
            _refresh += refresh;
            refresh();
            // Steps of 10% rounded to the grid, so 0.75 goes to 0.8 or 0.7, never 0.85.
            Action<int> step = d => set(Mathf.Clamp01(Mathf.Round((get() + d * VolumeStep) * 10f) / 10f));
            CreateButton("Btn_Prev", rt, "−", new Vector2(0.52f, 0.1f), new Vector2(0.62f, 0.9f), () => { step(-1); refresh(); });
            CreateButton("Btn_Next", rt, "+", new Vector2(0.9f, 0.1f), new Vector2(1f, 0.9f), () => { step(1); refresh(); });
        }

        private static void CreateButton(string name, RectTransform parent, string label, Vector2 anchorMin, Vector2 anchorMax, Action onClick)
        {
            RectTransform rt = CreateChild(name, parent);
            Stretch(rt, anchorMin, anchorMax);
            Image bg = rt.gameObject.AddComponent<Image>();
            bg.color = UiChrome.AccentDark;
            Button button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = bg;
            button.onClick.AddListener(() => onClick());

            Text text = CreateText("Label", rt, 20, FontStyle.Bold, TextAnchor.MiddleCenter, UiChrome.OnAccent);
            Stretch(text.rectTransform, Vector2.zero, Vector2.one);
            text.text = label;
        }

        private static Text CreateText(string name, RectTransform parent, int size, FontStyle style, TextAnchor anchor, Color color)
        {
            RectTransform rt = CreateChild(name, parent);
            Text text = rt.gameObject.AddComponent<Text>();
            UiFont.Apply(text, size, style, anchor, color);
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Строки идут сверху вниз с шагом RowHeight и отступом 32 px по краям окна.
        /// </summary>
        private static void Place(RectTransform rt, int row, float height)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.offsetMin = new Vector2(32f, 0f);
            rt.offsetMax = new Vector2(-32f, 0f);
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, height);
            rt.anchoredPosition = new Vector2(0f, -16f - row * RowHeight);
        }

        private static RectTransform CreateChild(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform)) { layer = UiLayer };
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        private static void Stretch(RectTransform rt, Vector2 anchorMin, Vector2 anchorMax)
        {
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
    }
}
