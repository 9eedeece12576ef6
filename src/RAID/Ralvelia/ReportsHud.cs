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
                RectTransform panelRt = HudUi.CreateChild("ReportsArchivePanel", transform);
                HudUi.StretchFull(panelRt);
                _archivePanel = panelRt.gameObject.AddComponent<ReportsArchivePanel>();
            }

            _archivePanel.EnsureLayout();

            if (_weeklyModal == null)
                _weeklyModal = GetComponentInChildren<WeeklyReportModal>(true);
            if (_weeklyModal == null)
                _weeklyModal = HudUi.CreateChild("WeeklyReportModal", transform).gameObject.AddComponent<WeeklyReportModal>();

            if (_openButton == null)
                _openButton = transform.Find("Btn_Reports")?.GetComponent<Button>();
            if (_openButton == null)
                _openButton = BuildOpenButton();

            HudUi.Wire(_openButton, OnOpenClicked);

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
            // Bottom-right, just left of the 340-wide speed panel at x -24.
            Button button = HudUi.CreateBarButton("Btn_Reports", transform, new Vector2(-24f - 340f - 8f, 24f),
                new Vector2(132f, 48f));
            HudUi.CreateAccentLine(button.transform);
            HudUi.CreateLabel(button.transform, "ОТЧЁТЫ", 18, UiChrome.OnAccent);
            return button;
        }
    }
}
