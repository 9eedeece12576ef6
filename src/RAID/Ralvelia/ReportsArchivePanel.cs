/*
 * Shows a modal archive of period reports, one week at a time. Each week lists the daily reports
 * from the tracker plus that week's summary row, and the arrow buttons step to neighbouring weeks
 * that have daily reports. An "ArchiveRoot" child from the scene is used if present; otherwise
 * BuildHierarchy makes one. Show and ShowWeekly both go through Open, which sets _week and
 * _highlighted and calls Refresh to rewrite the texts and the pooled rows. BindTracker subscribes
 * to ArchiveChanged so an open panel refreshes itself. Tweens are keyed by this panel, and _shown
 * decides whether a late fade may switch the root off.
 */
using System.Collections.Generic;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Архив отчётов по неделям: итог недели и таблица дневных отчётов из PeriodStatsTracker,
    /// листание «‹ ›» между неделями, где есть дневные отчёты. ShowWeekly открывает архив на
    /// только что закрытой неделе. Иерархия строится в коде.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ReportsArchivePanel : MonoBehaviour
    {
        /// <summary>
        /// A floor for the panel's own canvas order; EnsureOverlayCanvas raises a lower order to it
        /// and never lowers a higher one.
        /// </summary>
        private const int OverlaySortingOrder = 45;
        /// <summary>
        /// Used for both the data rows and the column-title row placed under the header.
        /// </summary>
        private const float RowHeight = 34f;
        private const float AppearDuration = 0.22f;
        private const float HideDuration = 0.16f;

        /// <summary>Левые края колонок таблицы в долях ширины; последняя колонка до 1.</summary>
        private static readonly float[] ColumnStarts = { 0f, 0.2f, 0.36f, 0.52f, 0.68f, 0.84f };
        /// <summary>
        /// Index-aligned with ColumnStarts and with the six cells each row gets.
        /// </summary>
        private static readonly string[] ColumnTitles = { "Период", "Доход", "Расход", "Заказы", "Монстры", "Понты" };

        [SerializeField] private PeriodStatsTracker _tracker;
        [SerializeField] private RectTransform _root;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private RectTransform _window;
        [SerializeField] private Text _titleText;
        [SerializeField] private Text _weekText;
        [SerializeField] private Text _summaryText;
        [SerializeField] private Text _emptyText;
        [SerializeField] private RectTransform _rowsRoot;
        [SerializeField] private Button _prevButton;
        [SerializeField] private Button _nextButton;
        [SerializeField] private Button _closeButton;

        /// <summary>
        /// Reused buffer, cleared and refilled on every Refresh.
        /// </summary>
        private readonly List<GamePeriodReport> _days = new List<GamePeriodReport>();
        /// <summary>
        /// Pooled rows, each holding its six cells. Rows are only ever added; unused ones are
        /// deactivated.
        /// </summary>
        private readonly List<Text[]> _rows = new List<Text[]>();
        private PeriodStatsTracker _boundTracker;
        /// <summary>
        /// The report passed to ShowWeekly. It is cleared when the user navigates, so the title
        /// falls back to "Отчёты".
        /// </summary>
        private GamePeriodReport _highlighted;
        /// <summary>
        /// Open keeps this at 1 or more.
        /// </summary>
        private int _week = 1;
        private bool _shown;

        public bool IsShown => _shown;

        /// <summary>Открывает архив на последней неделе с дневными отчётами.</summary>
        public void Show()
        {
            ResolveTracker();
            // Without a tracker the archive opens on week 1.
            int week = _tracker != null ? _tracker.ResolveLatestDailyWeek() : 1;
            Open(week, null);
        }

        /// <summary>Открывает архив на неделе отчёта и выводит его как итог недели.</summary>
        public void ShowWeekly(GamePeriodReport report)
        {
            // A null report behaves exactly like Show.
            if (report == null)
            {
                Show();
                return;
            }

            Open(report.WeekNumber, report);
        }

        public void Hide()
        {
            // A repeated Hide does nothing, so a running fade is not restarted.
            if (!_shown)
                return;

            _shown = false;
            // Cancels an appear tween still in progress, so it cannot fight the fade.
            DOTween.Kill(this);
            if (_root == null)
                return;

            // Clicks are blocked at once, so the fading panel no longer swallows them.
            SetInteractive(false);
            // The fade starts from the current alpha: caught at 0.6 mid-appear, it runs from 0.6
            // to 0.
            float from = _canvasGroup != null ? _canvasGroup.alpha : 1f;
            DOTween.To(t =>
            {
                if (_canvasGroup != null)
                    _canvasGroup.alpha = Mathf.Lerp(from, 0f, t);
            }, HideDuration, Ease.InCubic, this).OnComplete(() =>
            {
                // The root is only switched off if nothing reopened the panel during the fade.
                if (_root != null && !_shown)
                    _root.gameObject.SetActive(false);
            });
        }

        public void HideImmediate()
        {
            // Unlike Hide, this runs even when not shown, so it can force the hidden,
            // non-interactive state right after BuildHierarchy.
            _shown = false;
            DOTween.Kill(this);
            if (_root == null)
                return;

            SetInteractive(false);
            if (_canvasGroup != null)
                _canvasGroup.alpha = 0f;
            _root.gameObject.SetActive(false);
        }

        /// <summary>Builds the hierarchy when the scene has none; repeated calls do nothing.</summary>
        public void EnsureLayout()
        {
            // A root authored in the scene and found by name is used instead of building one.
            if (_root == null)
                _root = transform.Find("ArchiveRoot") as RectTransform;
            if (_root == null)
            {
                BuildHierarchy();
                // A freshly built panel starts hidden and ignores clicks.
                HideImmediate();
            }

            // The buttons are wired on every call, including for a scene-authored hierarchy.
            HudUi.Wire(_prevButton, OnPrevClicked);
            HudUi.Wire(_nextButton, OnNextClicked);
            HudUi.Wire(_closeButton, Hide);
        }

        private void Awake()
        {
            // The canvas and layout are set up in Awake, so the panel is ready before its first
            // Show.
            EnsureOverlayCanvas();
            EnsureLayout();
        }

        private void OnEnable()
        {
            // Rebinds on every enable; BindTracker skips the work when the tracker is unchanged.
            ResolveTracker();
        }

        private void OnDestroy()
        {
            DOTween.Kill(this);
            BindTracker(null);
        }

        private void Open(int week, GamePeriodReport highlighted)
        {
            EnsureLayout();
            ResolveTracker();
            // Other exclusive panels close first, so the archive is never stacked on them.
            UiExclusiveHub.NotifyOpeningStatic(UiExclusiveKind.Reports);

            // Week 0 or a negative week becomes 1.
            _week = Mathf.Max(1, week);
            _highlighted = highlighted;
            Refresh();

            // Reopening while already shown only refreshes the content and skips the appear
            // animation.
            bool wasShown = _shown;
            _shown = true;
            _root.gameObject.SetActive(true);
            // Moves the panel last among its siblings so it draws above them.
            transform.SetAsLastSibling();
            SetInteractive(true);
            if (wasShown)
                return;

            DOTween.Kill(this);
            // Alpha is zeroed before the tween so the panel does not show at full opacity for a
            // frame.
            if (_canvasGroup != null)
                _canvasGroup.alpha = 0f;
            // Unscaled tweens let the archive open while the game is paused.
            DOTween.To(t =>
            {
                if (_canvasGroup != null)
                    _canvasGroup.alpha = Mathf.Clamp01(t);
                if (_window != null)
                    _window.localScale = Vector3.one * Mathf.LerpUnclamped(0.94f, 1f, t);
            }, AppearDuration, Ease.OutBack, this);
        }

        private void OnPrevClicked()
        {
            // With no tracker, prev is 0 and the click does nothing.
            int prev = _tracker != null ? _tracker.ResolvePreviousWeekWithDays(_week) : 0;
            // 0 means there is no earlier week with daily reports.
            if (prev <= 0)
                return;
            _week = prev;
            // Navigation drops the highlight, so the summary row then comes from FindWeekly.
            _highlighted = null;
            Refresh();
        }

        private void OnNextClicked()
        {
            // Mirrors OnPrevClicked for later weeks.
            int next = _tracker != null ? _tracker.ResolveNextWeekWithDays(_week) : 0;
            if (next <= 0)
                return;
            _week = next;
            _highlighted = null;
            Refresh();
        }

        private void OnArchiveChanged()
        {
            // A closed panel skips the work; Open refreshes anyway when it next shows.
            if (_shown)
                Refresh();
        }

        private void ResolveTracker()
        {
            // Falls back to the static lookup when no tracker was assigned.
            if (_tracker == null)
                _tracker = PeriodStatsTracker.Resolve();
            BindTracker(_tracker);
        }

        private void BindTracker(PeriodStatsTracker tracker)
        {
            // Binding the same tracker again is a no-op, so the handler is never subscribed twice.
            if (ReferenceEquals(_boundTracker, tracker))
                return;
            if (_boundTracker != null)
                _boundTracker.ArchiveChanged -= OnArchiveChanged;
            _boundTracker = tracker;
            if (_boundTracker != null)
                _boundTracker.ArchiveChanged += OnArchiveChanged;
        }

        private void Refresh()
        {
            // Without a hierarchy there is nothing to fill.
            if (_root == null)
                return;

            _days.Clear();
            // Without a tracker _days stays empty.
            _tracker?.CollectDailyReportsForWeek(_week, _days);
            // The highlighted report is used only while its own week is on screen.
            GamePeriodReport weekly = _highlighted != null && _highlighted.WeekNumber == _week
                ? _highlighted
                : FindWeekly(_week);

            if (_titleText != null)
                _titleText.text = weekly != null && weekly == _highlighted ? weekly.Title : "Отчёты";
            if (_weekText != null)
                _weekText.text = $"Неделя {_week}";

            if (_summaryText != null)
            {
                // Balance is rounded to whole units with F0.
                _summaryText.text = weekly != null
                    ? $"Итог недели:  баланс {weekly.Balance:F0}  ·  понты {weekly.PrestigeBalance}  ·  продано монстров {weekly.MonstersSold}"
                    : "Неделя ещё не закрыта — итог появится в её конце.";
            }

            // For example, 5 daily reports plus a closed week need 6 rows: days first, the weekly
            // row last.
            int needed = _days.Count + (weekly != null ? 1 : 0);
            EnsureRows(needed);
            int row = 0;
            for (int i = 0; i < _days.Count; i++)
                FillRow(_rows[row++], _days[i], $"День {_days[i].DayOfWeek}", false);
            if (weekly != null)
                FillRow(_rows[row++], weekly, "Неделя", true);
            // Surplus rows are hidden but kept for reuse. A row object is reached through its
            // first cell's parent.
            for (int i = row; i < _rows.Count; i++)
                _rows[i][0].transform.parent.gameObject.SetActive(false);

            if (_emptyText != null)
                _emptyText.gameObject.SetActive(needed == 0);

            // Each arrow is enabled only when the tracker reports a week with days in that
            // direction.
            bool hasPrev = _tracker != null && _tracker.ResolvePreviousWeekWithDays(_week) > 0;
            bool hasNext = _tracker != null && _tracker.ResolveNextWeekWithDays(_week) > 0;
            if (_prevButton != null)
                _prevButton.interactable = hasPrev;
            if (_nextButton != null)
                _nextButton.interactable = hasNext;
        }

        private GamePeriodReport FindWeekly(int week)
        {
            if (_tracker == null)
                return null;

            IReadOnlyList<GamePeriodReport> weeks = _tracker.WeeklyReports;
            // The newest entry wins if a week was somehow reported twice.
            for (int i = weeks.Count - 1; i >= 0; i--)
            {
                if (weeks[i] != null && weeks[i].WeekNumber == week)
                    return weeks[i];
            }

            return null;
        }

        /// <summary>
        /// cells must hold at least six entries, since indices 0 to 5 are written.
        /// </summary>
        private static void FillRow(Text[] cells, GamePeriodReport report, string label, bool summary)
        {
            cells[0].transform.parent.gameObject.SetActive(true);
            cells[0].text = label;
            cells[1].text = report.Income.ToString("F0");
            cells[2].text = report.Expenses.ToString("F0");
            // Completed orders first, failed after the slash.
            cells[3].text = $"{report.OrdersCompleted} / {report.OrdersFailed}";
            // Produced first, sold after the slash.
            cells[4].text = $"{report.MonstersProduced} / {report.MonstersSold}";
            // The format gives "+12" for 12, "-3" for -3 and "0" for zero.
            cells[5].text = report.PrestigeDelta.ToString("+0;-0;0");

            // The summary row is gold and bold; daily rows use the normal colour and weight.
            Color color = summary ? UiChrome.TitleGold : UiChrome.OnAccent;
            for (int i = 0; i < cells.Length; i++)
            {
                cells[i].color = color;
                cells[i].fontStyle = summary ? FontStyle.Bold : FontStyle.Normal;
            }

            // Pooled rows are recoloured too, because a row may switch between daily and summary
            // use.
            Image bg = cells[0].transform.parent.GetComponent<Image>();
            if (bg != null)
                bg.color = summary ? UiChrome.AccentDark : UiChrome.PanelHeader;
        }

        private void EnsureRows(int count)
        {
            // Only grows the pool, naming rows Row_0, Row_1 and so on in order.
            while (_rows.Count < count)
                _rows.Add(CreateRow(_rowsRoot, "Row_" + _rows.Count, UiChrome.PanelHeader, UiChrome.OnAccent));
        }

        private void SetInteractive(bool interactive)
        {
            if (_canvasGroup == null)
                return;
            // With raycasts off, clicks pass through to whatever lies behind the panel.
            _canvasGroup.blocksRaycasts = interactive;
            _canvasGroup.interactable = interactive;
        }

        private void EnsureOverlayCanvas()
        {
            // Its own sorting keeps the archive above the rest of the HUD on the same canvas.
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null)
                canvas = gameObject.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            if (canvas.sortingOrder < OverlaySortingOrder)
                canvas.sortingOrder = OverlaySortingOrder;
            // A nested canvas needs its own GraphicRaycaster for its buttons to receive clicks.
            if (GetComponent<GraphicRaycaster>() == null)
                gameObject.AddComponent<GraphicRaycaster>();
        }

        private void BuildHierarchy()
        {
            _root = HudUi.CreateChild("ArchiveRoot", transform);
            HudUi.StretchFull(_root);
            // This group drives both the fades and the interactivity switch.
            _canvasGroup = _root.gameObject.AddComponent<CanvasGroup>();

            // The dim backdrop closes the archive on a click outside the window.
            HudUi.CreateBackdrop(_root, new Color(0f, 0f, 0f, 0.45f), Hide);

            _window = HudUi.CreateChild("Window", _root);
            _window.anchorMin = new Vector2(0.5f, 0.5f);
            _window.anchorMax = new Vector2(0.5f, 0.5f);
            _window.pivot = new Vector2(0.5f, 0.5f);
            // A fixed-size window, centred on the screen.
            _window.sizeDelta = new Vector2(820f, 560f);
            _window.gameObject.AddComponent<Image>().color = UiChrome.PanelBg;

            RectTransform header = HudUi.CreateChild("Header", _window);
            HudUi.Place(header, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -60f), Vector2.zero);
            header.gameObject.AddComponent<Image>().color = UiChrome.PanelHeader;

            _titleText = HudUi.CreateText("Title", header, 24, FontStyle.Bold, TextAnchor.MiddleLeft, UiChrome.TitleGold);
            HudUi.Place(_titleText.rectTransform, Vector2.zero, Vector2.one, new Vector2(24f, 0f), new Vector2(-80f, 0f));
            _titleText.text = "Отчёты";

            _closeButton = CreateButton("Btn_Close", header, "×", new Vector2(1f, 0.5f), new Vector2(-12f, 0f), new Vector2(44f, 44f));

            RectTransform nav = HudUi.CreateChild("WeekNav", _window);
            HudUi.Place(nav, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(24f, -112f), new Vector2(-24f, -68f));
            _prevButton = CreateButton("Btn_PrevWeek", nav, "‹", new Vector2(0f, 0.5f), Vector2.zero, new Vector2(52f, 40f));
            _nextButton = CreateButton("Btn_NextWeek", nav, "›", new Vector2(1f, 0.5f), Vector2.zero, new Vector2(52f, 40f));
            _weekText = HudUi.CreateText("Week", nav, 22, FontStyle.Bold, TextAnchor.MiddleCenter, UiChrome.OnAccent);
            HudUi.Place(_weekText.rectTransform, Vector2.zero, Vector2.one, new Vector2(64f, 0f), new Vector2(-64f, 0f));
            _weekText.text = "Неделя 1";

            _summaryText = HudUi.CreateText("Summary", _window, 17, FontStyle.Normal, TextAnchor.MiddleLeft, UiChrome.Badge);
            HudUi.Place(_summaryText.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(28f, -150f), new Vector2(-28f, -116f));

            // The column titles use CreateRow too, so they line up exactly with the data columns.
            Text[] headerCells = CreateRow(_window, "ColumnTitles", UiChrome.AccentDark, UiChrome.TitleGold);
            RectTransform headerRow = (RectTransform)headerCells[0].transform.parent;
            HudUi.Place(headerRow, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(24f, -192f), new Vector2(-24f, -192f + RowHeight));
            for (int i = 0; i < headerCells.Length; i++)
            {
                headerCells[i].text = ColumnTitles[i];
                headerCells[i].fontStyle = FontStyle.Bold;
            }

            _rowsRoot = HudUi.CreateChild("Rows", _window);
            HudUi.Place(_rowsRoot, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(24f, 20f), new Vector2(-24f, -196f));
            // Rows keep their own RowHeight height; the layout sets only their width and stacks
            // them from the top.
            VerticalLayoutGroup layout = _rowsRoot.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 4f;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = false;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            _emptyText = HudUi.CreateText("Empty", _window, 18, FontStyle.Italic, TextAnchor.MiddleCenter, UiChrome.Badge);
            // Covers the same area as the rows list, so the message takes the table's place.
            HudUi.Place(_emptyText.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(24f, 20f), new Vector2(-24f, -196f));
            _emptyText.text = "Отчётов пока нет: первый появится в конце дня.";
        }

        private static Text[] CreateRow(RectTransform parent, string name, Color bg, Color textColor)
        {
            RectTransform row = HudUi.CreateChild(name, parent);
            // This height is what the row keeps, because the layout does not control child height.
            row.sizeDelta = new Vector2(0f, RowHeight);
            LayoutElement le = row.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = RowHeight;
            le.minHeight = RowHeight;
            Image rowBg = row.gameObject.AddComponent<Image>();
            rowBg.color = bg;
            // The row background does not catch pointer events.
            rowBg.raycastTarget = false;

            var cells = new Text[ColumnStarts.Length];
            for (int i = 0; i < cells.Length; i++)
            {
                // Each column ends where the next one starts, and the last ends at 1: column 2
                // spans 0.36 to 0.52 of the width.
                float end = i + 1 < ColumnStarts.Length ? ColumnStarts[i + 1] : 1f;
                cells[i] = HudUi.CreateText("Col_" + i, row, 17, FontStyle.Normal,
                    i == 0 ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter, textColor);
                // Only the first, left-aligned column gets a 12-unit left inset.
                HudUi.Place(cells[i].rectTransform, new Vector2(ColumnStarts[i], 0f), new Vector2(end, 1f),
                    new Vector2(i == 0 ? 12f : 0f, 0f), Vector2.zero);
            }

            return cells;
        }

        private static Button CreateButton(string name, RectTransform parent, string label, Vector2 anchor, Vector2 position, Vector2 size)
        {
            Button button = HudUi.CreateButton(name, parent, label, 24);
            HudUi.Pin((RectTransform)button.transform, anchor, position, size);
            return button;
        }
    }
}
