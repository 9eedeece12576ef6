using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Кнопка «ОТЧЁТЫ» слева от панели скорости: открывает и закрывает архив отчётов. Держит
    /// дочерние ReportsArchivePanel и WeeklyReportModal, который выводит в архив недельные
    /// итоги. Недостающие части строятся в коде.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ReportsHud : MonoBehaviour
    {
        private const int UiLayer = 5;

        [SerializeField] private ReportsArchivePanel _archivePanel;
        [SerializeField] private WeeklyReportModal _weeklyModal;
        [SerializeField] private Button _openButton;

        private void Awake()
        {
            // The panel is created before the modal, so the modal's Awake finds it through
            // GetComponentInParent<ReportsHud>().
            if (_archivePanel == null)
                _archivePanel = GetComponentInChildren<ReportsArchivePanel>(true);
            if (_archivePanel == null)
            {
                RectTransform panelRt = CreateChild("ReportsArchivePanel", transform);
                StretchFull(panelRt);
                _archivePanel = panelRt.gameObject.AddComponent<ReportsArchivePanel>();
            }

            _archivePanel.EnsureLayout();

            if (_weeklyModal == null)
                _weeklyModal = GetComponentInChildren<WeeklyReportModal>(true);
            if (_weeklyModal == null)
                _weeklyModal = CreateChild("WeeklyReportModal", transform).gameObject.AddComponent<WeeklyReportModal>();

            if (_openButton == null)
                _openButton = transform.Find("Btn_Reports")?.GetComponent<Button>();
            if (_openButton == null)
                _openButton = BuildOpenButton();

            // Removing before adding keeps one listener if Awake runs again on the same button.
            _openButton.onClick.RemoveListener(OnOpenClicked);
            _openButton.onClick.AddListener(OnOpenClicked);

            // The button is drawn under the panel, so the open archive covers it.
            _openButton.transform.SetAsFirstSibling();
        }

        private void OnDestroy()
        {
            if (_openButton != null)
                _openButton.onClick.RemoveListener(OnOpenClicked);
        }

        private void OnOpenClicked()
        {
            if (_archivePanel == null)
                return;

            if (_archivePanel.IsShown)
                _archivePanel.Hide();
            else
                _archivePanel.Show();
        }

        private Button BuildOpenButton()
        {
            RectTransform rt = CreateChild("Btn_Reports", transform);
            // Bottom-right, just left of the 340-wide speed panel at x -24.
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 0f);
            rt.anchoredPosition = new Vector2(-24f - 340f - 8f, 24f);
            rt.sizeDelta = new Vector2(132f, 48f);

            Image bg = rt.gameObject.AddComponent<Image>();
            bg.color = UiChrome.BarBg;
            Button button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = bg;
            rt.gameObject.AddComponent<HudNavButtonFeedback>();

            RectTransform accent = CreateChild("AccentLine", rt);
            accent.anchorMin = new Vector2(0f, 1f);
            accent.anchorMax = new Vector2(1f, 1f);
            accent.pivot = new Vector2(0.5f, 1f);
            accent.anchoredPosition = Vector2.zero;
            accent.sizeDelta = new Vector2(0f, 3f);
            Image accentImg = accent.gameObject.AddComponent<Image>();
            accentImg.color = UiChrome.Accent;
            accentImg.raycastTarget = false;

            RectTransform labelRt = CreateChild("Label", rt);
            StretchFull(labelRt);
            Text label = labelRt.gameObject.AddComponent<Text>();
            UiFont.Apply(label, 18, FontStyle.Bold, TextAnchor.MiddleCenter, UiChrome.OnAccent);
            label.raycastTarget = false;
            label.text = "ОТЧЁТЫ";
            return button;
        }

        private static RectTransform CreateChild(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform)) { layer = UiLayer };
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        private static void StretchFull(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
    }
}
