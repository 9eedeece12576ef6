/*
 * Builds the main-menu settings window on the first Show, then lets the player step through audio,
 * screen and control values row by row. Show records a SettingsSnapshot before the window appears,
 * and Hide closes it in one of two ways: it applies the graphics and gameplay settings, or it
 * restores the snapshot if the current values differ from it. Each row supplies a getter that
 * formats its value and an action that steps it by −1 or +1. The row's refresh delegate is chained
 * into _refresh, so Show can update every value label in one call.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Панель настроек главного меню: громкость, экран и управление. Каждое изменение сразу
    /// пишется в настройки; «Применить» применяет графику и фиксирует снимок, «Отмена» и любое
    /// закрытие без применения откатывает к снимку, снятому при открытии.
    /// Иерархия строится в коде, если её нет в сцене.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SettingsMenuPanel : MonoBehaviour
    {
        /// <summary>
        /// Every object built here is put on this layer.
        /// </summary>
        private const int UiLayer = 5;
        private const float RowHeight = 52f;

        [SerializeField] private RectTransform _root;

        /// <summary>
        /// Non-null only while the window is open. If Hide runs without a matching Show, it only
        /// deactivates the root and leaves all settings as they are.
        /// </summary>
        private SettingsSnapshot _snapshot;
        /// <summary>
        /// Multicast of one refresh per built row. It stays null when the root already existed
        /// under the name "SettingsRoot", because in that case no rows are built here.
        /// </summary>
        private Action _refresh;

        public void Show()
        {
            EnsureBuilt();
            // The snapshot is taken on every open, so Cancel rolls back only what changed since
            // this Show and not since the first one.
            _snapshot = SettingsSnapshot.Capture();
            _root.gameObject.SetActive(true);
            // Moves the panel to the end of its siblings so it draws above them.
            transform.SetAsLastSibling();
            // Values may have changed while the window was closed, for example after a restore or
            // elsewhere in the game, so the labels are re-read on each open.
            _refresh?.Invoke();
        }

        /// <param name="applyChanges">
        /// false откатывает всё, что изменили после открытия и не применили.
        /// </param>
        public void Hide(bool applyChanges)
        {
            if (_snapshot != null)
            {
                if (applyChanges)
                {
                    GraphicsSettings.Apply();
                    GameplaySettings.Apply();
                }
                else if (!_snapshot.MatchesCurrent())
                {
                    _snapshot.Restore();
                }
            }

            _snapshot = null;
            if (_root != null)
                _root.gameObject.SetActive(false);
        }

        private void EnsureBuilt()
        {
            // A root found in the scene is treated as already built, and the method returns before
            // creating any rows.
            if (_root == null)
                _root = transform.Find("SettingsRoot") as RectTransform;
            if (_root != null)
                return;

            _root = CreateChild("SettingsRoot", transform);
            StretchFull(_root);
            _root.gameObject.AddComponent<Image>().color = MenuUiTheme.DimBackdrop;

            RectTransform window = CreateChild("Window", _root);
            window.sizeDelta = new Vector2(760f, 760f);
            window.gameObject.AddComponent<Image>().color = MenuUiTheme.PanelBg;

            Text title = CreateText("Title", window, 34, FontStyle.Bold, TextAnchor.MiddleCenter, MenuUiTheme.AccentGold);
            Place(title.rectTransform, 0, 64f);
            title.text = "Настройки";

            // Row 0 holds the title, so setting rows start at 1. With Place, row 1 sits at y −68
            // (−16 − 1·52).
            int row = 1;
            foreach (AudioVolumeSettings.Bus bus in AudioVolumeSettings.Buses)
            {
                // Each iteration gets its own bus variable in C#, so each lambda reads and writes
                // its own bus.
                AddRow(window, row++, bus.RowName, bus.Label,
                    () => AudioVolumeSettings.PercentLabel(bus.Get()),
                    d => bus.Set(AudioVolumeSettings.Step(bus.Get(), d)));
            }

            // The mode is cycled by its integer value, so this relies on the enum values running
            // from 0 to count−1.
            int modeCount = Enum.GetValues(typeof(GraphicsSettings.ScreenModeOption)).Length;
            AddRow(window, row++, "Row_ScreenMode", "Режим экрана",
                () => GraphicsSettings.ScreenModeLabel(GraphicsSettings.ScreenMode),
                d => GraphicsSettings.ScreenMode = (GraphicsSettings.ScreenModeOption)Wrap((int)GraphicsSettings.ScreenMode + d, modeCount));
            AddRow(window, row++, "Row_Resolution", "Разрешение",
                () => GraphicsSettings.ResolutionLabel(GraphicsSettings.ResolutionIndex),
                d => GraphicsSettings.ResolutionIndex = Wrap(GraphicsSettings.ResolutionIndex + d, Screen.resolutions.Length));
            AddRow(window, row++, "Row_VSync", "Вертикальная синхронизация",
                () => GraphicsSettings.EnabledLabel(GraphicsSettings.VSync),
                d => GraphicsSettings.VSync = !GraphicsSettings.VSync);
            AddRow(window, row++, "Row_MaxFps", "Лимит кадров",
                () => GraphicsSettings.MaxFpsLabel(GraphicsSettings.MaxFps),
                d => GraphicsSettings.MaxFps = GraphicsSettings.MaxFpsOptions[Wrap(Array.IndexOf(GraphicsSettings.MaxFpsOptions, GraphicsSettings.MaxFps) + d, GraphicsSettings.MaxFpsOptions.Length)]);
            AddRow(window, row++, "Row_Quality", "Качество",
                () => GraphicsSettings.QualityLabel(GraphicsSettings.QualityLevel),
                d => GraphicsSettings.QualityLevel = Wrap(GraphicsSettings.QualityLevel + d, QualitySettings.names.Length));
            AddRow(window, row++, "Row_LockCursor", "Держать курсор в окне",
                () => GraphicsSettings.EnabledLabel(GameplaySettings.LockCursorInWindow),
                d => GameplaySettings.LockCursorInWindow = !GameplaySettings.LockCursorInWindow);

            RectTransform footer = CreateChild("Footer", window);
            // The footer is placed one empty row after the last setting row.
            Place(footer, row + 1, 64f);
            CreateButton("Btn_Apply", footer, "Применить", new Vector2(0.1f, 0f), new Vector2(0.45f, 1f), () => Hide(true));
            CreateButton("Btn_Cancel", footer, "Отмена", new Vector2(0.55f, 0f), new Vector2(0.9f, 1f), () => Hide(false));

            // Built hidden. Show activates it after taking the snapshot.
            _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Columns across the row: caption 0–50%, ‹ at 52–60%, value at 62–90%, › at 92–100%.
        /// </summary>
        private void AddRow(RectTransform window, int row, string name, string label, Func<string> value, Action<int> step)
        {
            RectTransform rt = CreateChild(name, window);
            Place(rt, row, RowHeight);

            Text caption = CreateText("Label", rt, 22, FontStyle.Normal, TextAnchor.MiddleLeft, MenuUiTheme.LabelWhite);
            Stretch(caption.rectTransform, new Vector2(0f, 0f), new Vector2(0.5f, 1f));
            caption.text = label;

            Text valueText = CreateText("Value", rt, 22, FontStyle.Bold, TextAnchor.MiddleCenter, MenuUiTheme.AccentGold);
            Stretch(valueText.rectTransform, new Vector2(0.62f, 0f), new Vector2(0.9f, 1f));

            Action refresh = () => valueText.text = value();
            _refresh += refresh;
            // The arrow steps the value, then refreshes only this row's label.
            CreateButton("Btn_Prev", rt, "‹", new Vector2(0.52f, 0.1f), new Vector2(0.6f, 0.9f), () => { step(-1); refresh(); });
            CreateButton("Btn_Next", rt, "›", new Vector2(0.92f, 0.1f), new Vector2(1f, 0.9f), () => { step(1); refresh(); });
        }

        /// <summary>
        /// Keeps a result in 0..count−1 even for negative input: Wrap(−1, 5) = ((−1 % 5) + 5) % 5 =
        /// 4. A count of 0 or less yields 0.
        /// </summary>
        private static int Wrap(int value, int count)
        {
            if (count <= 0)
                return 0;
            return ((value % count) + count) % count;
        }

        private static void CreateButton(string name, RectTransform parent, string label, Vector2 anchorMin, Vector2 anchorMax, Action onClick)
        {
            RectTransform rt = CreateChild(name, parent);
            Stretch(rt, anchorMin, anchorMax);
            Image bg = rt.gameObject.AddComponent<Image>();
            bg.color = MenuUiTheme.ButtonColor;
            Button button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = bg;
            button.onClick.AddListener(() => onClick());

            Text text = CreateText("Label", rt, 22, FontStyle.Normal, TextAnchor.MiddleCenter, MenuUiTheme.LabelWhite);
            StretchFull(text.rectTransform);
            text.text = label;
        }

        private static Text CreateText(string name, RectTransform parent, int size, FontStyle style, TextAnchor anchor, Color color)
        {
            RectTransform rt = CreateChild(name, parent);
            Text text = rt.gameObject.AddComponent<Text>();
            UiFont.Apply(text, size, style, anchor, color);
            return text;
        }

        /// <summary>
        /// Строки идут сверху вниз с шагом RowHeight и отступом 24 px по краям окна.
        /// </summary>
        private static void Place(RectTransform rt, int row, float height)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // The horizontal anchors stretch, so these offsets keep a 24 px inset on each side of
            // the window.
            rt.offsetMin = new Vector2(24f, 0f);
            rt.offsetMax = new Vector2(-24f, 0f);
            // Sets only the height and keeps the horizontal inset that was just set.
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, height);
            // Row 2 at a height of 52 ends up at y −120 (−16 − 2·52) from the window's top edge.
            rt.anchoredPosition = new Vector2(0f, -16f - row * RowHeight);
        }

        private static RectTransform CreateChild(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform)) { layer = UiLayer };
            // Passing false keeps the new rect's local values instead of preserving its world
            // position.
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

        private static void StretchFull(RectTransform rt)
        {
            Stretch(rt, Vector2.zero, Vector2.one);
        }
    }
}
