/*
 * Keeps the game's UI panels mutually exclusive and routes the Escape key. Callers announce an
 * opening through NotifyOpening, or its static wrapper, and the hub hides every other known panel;
 * HideAll hides them all. Panel references come from the inspector or, when missing, from a scene
 * search that includes inactive objects, repeated before each hide or Escape pass. One Escape
 * press closes at most one panel, in a fixed priority, and records the frame so other scripts can
 * check WasEscapeConsumedThisFrame and skip their own Escape handling.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Landenia;
using RAID.Ralvelia.Tweening;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Order -50 makes this Update run before default-order scripts, so the Escape flag is already
    /// set when they read it in the same frame.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-50)]
    public sealed class UiExclusiveHub : MonoBehaviour
    {
        [SerializeField] private LabSelectionController _lab;
        [SerializeField] private LabMutationController _mutationLab;
        [SerializeField] private TerminalMenuView _cradle;
        [SerializeField] private SpecialOrdersPanel _specialOrders;
        [SerializeField] private BasicOrdersPanel _basicOrders;
        [SerializeField] private BuildCatalogPanel _build;
        [SerializeField] private ReportsArchivePanel _reports;
        [SerializeField] private CultistDialogueModal _cultist;
        /// <summary>
        /// Static and -1 by default; Time.frameCount is never negative, so -1 means no frame has
        /// consumed Escape.
        /// </summary>
        private static int _escapeConsumedFrame = -1;
        /// <summary>
        /// Re-entry guard: while a hide pass runs, nested NotifyOpening or HideAll calls, such as
        /// ones raised by a closing panel, return at once.
        /// </summary>
        private bool _busy;

        public static UiExclusiveHub Instance { get; private set; }
        /// <summary>
        /// If set during frame 120, this reads true for the rest of frame 120 and false from frame
        /// 121.
        /// </summary>
        public static bool WasEscapeConsumedThisFrame => _escapeConsumedFrame == Time.frameCount;

        private void Awake()
        {
            // The most recently awakened hub becomes the one the static wrappers use.
            Instance = this;
            // The static value outlives this component, so a new hub clears any frame left by an
            // earlier one.
            _escapeConsumedFrame = -1;
        }

        private void Update()
        {
            // Keyboard.current is null when no keyboard is present.
            if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                if (TryCloseEscapablePanel())
                {
                    _escapeConsumedFrame = Time.frameCount;
                }
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public static void NotifyOpeningStatic(UiExclusiveKind kind)
        {
            // Does nothing when no hub exists.
            Instance?.NotifyOpening(kind);
        }

        public static void HideAllStatic()
        {
            Instance?.HideAll();
        }

        public void NotifyOpening(UiExclusiveKind kind)
        {
            if (_busy)
            {
                return;
            }

            _busy = true;
            try
            {
                HideAllExcept(kind);
            }
            finally
            {
                // Clearing in finally keeps one throwing Close from leaving every later call
                // ignored.
                _busy = false;
            }
        }

        public void HideAll()
        {
            if (_busy)
            {
                return;
            }

            _busy = true;
            try
            {
                HideAllExcept(UiExclusiveKind.None);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Passing UiExclusiveKind.None hides everything. Unlike NotifyOpening and HideAll, this
        /// public method is not guarded by _busy. The cradle and build panels are hidden without an
        /// open check; the others are hidden only if shown.
        /// </summary>
        public void HideAllExcept(UiExclusiveKind keep)
        {
            EnsurePanelRefs();

            // Runs on every pass, whatever keep is, including when an orders panel is kept.
            OrdersPanelDismissBackdrop.ForceHide();

            if (keep != UiExclusiveKind.Lab && _lab != null && _lab.IsOpen)
            {
                _lab.Close();
            }
            if (keep != UiExclusiveKind.MutationLab && _mutationLab != null && _mutationLab.IsOpen)
            {
                _mutationLab.Close();
            }
            if (keep != UiExclusiveKind.Cradle && _cradle != null)
            {
                _cradle.HidePanel();
            }
            if (keep != UiExclusiveKind.SpecialOrders && _specialOrders != null && _specialOrders.IsShown)
            {
                _specialOrders.HideImmediate();
            }
            if (keep != UiExclusiveKind.BasicOrders && _basicOrders != null && _basicOrders.IsShown)
            {
                _basicOrders.HideImmediate();
            }
            if (keep != UiExclusiveKind.Build && _build != null)
            {
                _build.HideImmediate();
            }
            if (keep != UiExclusiveKind.Reports && _reports != null && _reports.IsShown)
            {
                _reports.HideImmediate();
            }
            if (keep != UiExclusiveKind.Employees && EmployeeCatalogController.Instance != null && EmployeeCatalogController.Instance.IsShown)
            {
                EmployeeCatalogController.Instance.HideImmediate();
            }
            if (keep != UiExclusiveKind.Warehouse && WarehousePanelController.Instance != null && WarehousePanelController.Instance.IsShown)
            {
                WarehousePanelController.Instance.HideImmediate();
            }
            if (keep != UiExclusiveKind.Cultist && _cultist != null && _cultist.IsShown)
            {
                _cultist.HideImmediate();
            }
        }

        /// <summary>
        /// Closes the first shown panel in order: employees, special orders, build, reports,
        /// warehouse, using the animated Hide. Lab, mutation lab, cradle, basic orders and cultist
        /// panels are not handled here. Returns false when none is shown, leaving Escape
        /// unconsumed.
        /// </summary>
        private bool TryCloseEscapablePanel()
        {
            EnsurePanelRefs();

            if (EmployeeCatalogController.Instance != null && EmployeeCatalogController.Instance.IsShown)
            {
                EmployeeCatalogController.Instance.Hide();
                return true;
            }
            if (_specialOrders != null && _specialOrders.IsShown)
            {
                _specialOrders.Hide();
                return true;
            }
            if (_build != null && _build.IsShown)
            {
                _build.Hide();
                return true;
            }
            if (_reports != null && _reports.IsShown)
            {
                _reports.Hide();
                return true;
            }
            if (WarehousePanelController.Instance != null && WarehousePanelController.Instance.IsShown)
            {
                WarehousePanelController.Instance.Hide();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Searches only for null references; a destroyed Unity object compares equal to null, so
        /// it is looked up again. A type with no scene instance stays null, and every use checks
        /// for that. Employees and warehouse come from their own Instance properties.
        /// </summary>
        private void EnsurePanelRefs()
        {
            if (_cradle == null)
            {
                _cradle = FindFirstObjectByType<TerminalMenuView>(FindObjectsInactive.Include);
            }
            if (_specialOrders == null)
            {
                _specialOrders = FindFirstObjectByType<SpecialOrdersPanel>(FindObjectsInactive.Include);
            }
            if (_basicOrders == null)
            {
                _basicOrders = FindFirstObjectByType<BasicOrdersPanel>(FindObjectsInactive.Include);
            }
            if (_lab == null)
            {
                _lab = FindFirstObjectByType<LabSelectionController>(FindObjectsInactive.Include);
            }
            if (_mutationLab == null)
            {
                _mutationLab = FindFirstObjectByType<LabMutationController>(FindObjectsInactive.Include);
            }
            if (_build == null)
            {
                _build = FindFirstObjectByType<BuildCatalogPanel>(FindObjectsInactive.Include);
            }
            if (_reports == null)
            {
                _reports = FindFirstObjectByType<ReportsArchivePanel>(FindObjectsInactive.Include);
            }
            if (_cultist == null)
            {
                _cultist = FindFirstObjectByType<CultistDialogueModal>(FindObjectsInactive.Include);
            }
        }
    }
}
