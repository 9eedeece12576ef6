/*
 * Shows each weekly report from a period stats tracker in the reports archive panel. The tracker's
 * WeeklyReportReady event calls Show, which forwards the report to the panel. References come from
 * the inspector or from Bind. Awake fills any still missing, looking for the panel first under a
 * ReportsHud parent and then across the scene. The event subscription is held only while the
 * component is enabled. Show, Hide, HideImmediate and EnsureLayout all forward to the panel, and
 * Show and EnsureLayout search the scene again if it is missing.
 */
using UnityEngine;

namespace RAID.Ralvelia
{
    [DisallowMultipleComponent]
    public sealed class WeeklyReportModal : MonoBehaviour
    {
        [SerializeField] private PeriodStatsTracker _tracker;
        [SerializeField] private ReportsArchivePanel _archivePanel;

        /// <summary>
        /// Reports the panel's own state, and is false when no panel is set.
        /// </summary>
        public bool IsShown => _archivePanel != null && _archivePanel.IsShown;

        public void Bind(PeriodStatsTracker tracker, ReportsArchivePanel archivePanel)
        {
            // Unbinding first detaches the handler from the previous tracker, so swapping trackers
            // leaves no stale subscription behind.
            Unbind();
            _tracker = tracker;
            _archivePanel = archivePanel;
            // While inactive the handler is not attached here; OnEnable attaches it once the
            // component is enabled.
            if (_tracker != null && isActiveAndEnabled)
            {
                _tracker.WeeklyReportReady += OnWeeklyReportReady;
            }
        }

        private void Awake()
        {
            if (_tracker == null)
            {
                _tracker = PeriodStatsTracker.Resolve();
            }

            if (_archivePanel == null)
            {
                _archivePanel = GetComponentInParent<ReportsHud>()?.GetComponentInChildren<ReportsArchivePanel>(true);
            }

            if (_archivePanel == null)
            {
                _archivePanel = FindFirstObjectByType<ReportsArchivePanel>();
            }
        }

        private void OnEnable()
        {
            if (_tracker != null)
            {
                // Removing before adding keeps at most one handler attached, even if Bind already
                // subscribed this same tracker.
                _tracker.WeeklyReportReady -= OnWeeklyReportReady;
                _tracker.WeeklyReportReady += OnWeeklyReportReady;
            }
        }

        private void OnDisable()
        {
            // Detaching on disable stops reports from opening the panel while this modal is
            // inactive.
            Unbind();
        }

        private void OnDestroy()
        {
            Unbind();
        }

        private void Unbind()
        {
            if (_tracker != null)
            {
                _tracker.WeeklyReportReady -= OnWeeklyReportReady;
            }
        }

        private void OnWeeklyReportReady(GamePeriodReport report)
        {
            Show(report);
        }

        public void Show(GamePeriodReport report)
        {
            if (_archivePanel == null)
            {
                _archivePanel = FindFirstObjectByType<ReportsArchivePanel>();
            }

            // With no panel found, the report is dropped and nothing is shown.
            _archivePanel?.ShowWeekly(report);
        }

        public void Hide()
        {
            _archivePanel?.Hide();
        }

        public void HideImmediate()
        {
            _archivePanel?.HideImmediate();
        }

        public void EnsureLayout()
        {
            if (_archivePanel == null)
            {
                _archivePanel = FindFirstObjectByType<ReportsArchivePanel>();
            }

            _archivePanel?.EnsureLayout();
        }
    }
}
