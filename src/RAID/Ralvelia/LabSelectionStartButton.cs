/*
 * Controls the lab's start-selection button and the black status panel. It decides whether the
 * button is shown and can be pressed, and which message the panel displays. These choices come
 * from the two donor flasks, LabSelectionController and LabProductionController. Refreshes arrive
 * from warehouse stock events, from external RefreshVisibility calls, and from LateUpdate while
 * production waits on donors or a warehouse slot, and then only when a watched value changes.
 * References left empty in the inspector are found in the scene by type, and the flasks by
 * "Left"/"Right" in their object names, skipping mutation flasks. A click re-checks readiness and
 * calls StartProduction; the panel's cancel button calls TryCancelDelivery.
 */
using Landenia;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    [DisallowMultipleComponent]
    public sealed class LabSelectionStartButton : MonoBehaviour
    {
        [SerializeField] private ColbSelectable _leftColb;
        [SerializeField] private ColbSelectable _rightColb;
        [SerializeField] private LabSelectionController _selection;
        [SerializeField] private RectTransform _root;
        [SerializeField] private Button _button;
        [SerializeField] private Text _label;
        [Tooltip("Чёрная панель статуса селекции (DOTween).")]
        [SerializeField] private LabAlreadyOpenedPanel _alreadyOpenedPanel;
        [SerializeField] private LabMonsterWarehouse _warehouse;
        [SerializeField] private LabProductionController _production;

        /// <summary>
        /// Also counts as visible while the root is this object and is hidden only through the
        /// CanvasGroup, as long as its alpha is above 0.01.
        /// </summary>
        public bool IsVisible => _root != null && (_root.gameObject.activeSelf || (_selfHideGroup != null && _selfHideGroup.alpha > 0.01f));

        /// <summary>
        /// Used when the button root is this object itself: deactivating it would also disable this
        /// component, its LateUpdate and its stock subscription.
        /// </summary>
        private CanvasGroup _selfHideGroup;
        /// <summary>
        /// When false, the next waiting frame in LateUpdate refreshes unconditionally. It is
        /// cleared whenever the lab UI is inactive or nothing is being waited on, so each new wait
        /// starts with a refresh.
        /// </summary>
        private bool _liveSyncArmed;
        private int _lastFreeSlots = int.MinValue;
        private int _lastDeliveredTotal = int.MinValue;
        private bool _lastCanCancel;
        private bool _lastWaitingDonors;
        private bool _lastWaitingWarehouseSlot;
        private string _lastWaitMessage;

        /// <summary>
        /// In the editor, fills empty references. Flask names are matched case-sensitively here and
        /// regardless of whether the flask is active.
        /// </summary>
        private void OnValidate()
        {
            if (_leftColb == null || _rightColb == null)
            {
                ColbSelectable[] colbs = FindObjectsByType<ColbSelectable>(FindObjectsSortMode.None);
                for (int i = 0; i < colbs.Length; i++)
                {
                    // Mutation flasks also carry ColbSelectable and must not be taken as donor
                    // flasks.
                    if (colbs[i] == null || colbs[i].GetComponent<LabMutationColb>() != null)
                        continue;

                    string name = colbs[i].gameObject.name;
                    if (_leftColb == null && name.Contains("Left"))
                        _leftColb = colbs[i];
                    if (_rightColb == null && name.Contains("Right"))
                        _rightColb = colbs[i];
                }
            }

            if (_selection == null)
                _selection = FindFirstObjectByType<LabSelectionController>();
            if (_warehouse == null)
                _warehouse = FindFirstObjectByType<LabMonsterWarehouse>();
            if (_production == null)
                _production = FindFirstObjectByType<LabProductionController>();

            if (_root != null)
            {
                if (_button == null)
                    _button = _root.GetComponent<Button>();
                if (_label == null)
                {
                    Transform labelTr = _root.Find("Label");
                    if (labelTr != null)
                        _label = labelTr.GetComponent<Text>();
                }
            }
        }

        private void Awake()
        {
            if (_selection == null)
                _selection = FindFirstObjectByType<LabSelectionController>();
            if (_warehouse == null)
                _warehouse = FindFirstObjectByType<LabMonsterWarehouse>();
            if (_production == null)
                _production = FindFirstObjectByType<LabProductionController>();

            // Binds flasks and the canvas button at runtime for references the inspector left
            // empty.
            TryBindActiveColbs();
            TryBindCanvasRoot();

            if (_root != null && _button == null)
                _button = _root.GetComponent<Button>();

            if (_button != null)
            {
                // Clears runtime listeners first so OnStartClicked is registered only once.
                _button.onClick.RemoveAllListeners();
                _button.onClick.AddListener(OnStartClicked);
            }

            if (_label != null && string.IsNullOrWhiteSpace(_label.text))
                _label.text = "Запустить селекцию";

            // The button starts hidden and the panel is closed until the first refresh decides
            // otherwise.
            ForceHide();
        }

        /// <summary>
        /// Keeps the current flasks if both are active. Otherwise, only a missing or inactive side
        /// is replaced, by the first active non-mutation flask in the unsorted scene search whose
        /// name contains Left or Right, ignoring case. Once a side is filled with an active flask,
        /// later matches leave it alone.
        /// </summary>
        private void TryBindActiveColbs()
        {
            if (_leftColb != null && _leftColb.isActiveAndEnabled
                && _rightColb != null && _rightColb.isActiveAndEnabled)
            {
                return;
            }

            ColbSelectable[] colbs = FindObjectsByType<ColbSelectable>(FindObjectsSortMode.None);
            for (int i = 0; i < colbs.Length; i++)
            {
                ColbSelectable colb = colbs[i];
                if (colb == null || !colb.isActiveAndEnabled || colb.GetComponent<LabMutationColb>() != null)
                    continue;

                string name = colb.gameObject.name;
                if ((_leftColb == null || !_leftColb.isActiveAndEnabled)
                    && name.IndexOf("Left", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _leftColb = colb;
                }
                if ((_rightColb == null || !_rightColb.isActiveAndEnabled)
                    && name.IndexOf("Right", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _rightColb = colb;
                }
            }
        }

        private void TryBindCanvasRoot()
        {
            if (_root != null)
                return;

            // Transform.Find with a plain name looks only at each canvas's direct children.
            Transform found = FindCanvasChild("StartSelectionButton");
            if (found == null)
                return;

            // The as-cast yields null if the found object has no RectTransform.
            _root = found as RectTransform;
            if (_button == null)
                _button = found.GetComponent<Button>();
            // A label set in the inspector is kept.
            if (_label != null)
                return;

            Transform labelTr = found.Find("Label");
            if (labelTr != null)
                _label = labelTr.GetComponent<Text>();
        }

        private static Transform FindCanvasChild(string childName)
        {
            Canvas[] canvases = FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            for (int i = 0; i < canvases.Length; i++)
            {
                if (canvases[i] == null)
                    continue;
                Transform found = canvases[i].transform.Find(childName);
                if (found != null)
                    return found;
            }

            return null;
        }

        private void OnEnable()
        {
            if (_warehouse == null)
                _warehouse = FindFirstObjectByType<LabMonsterWarehouse>();
            // Paired with the unsubscribe in OnDisable so the handler is not added twice across
            // enable cycles.
            if (_warehouse != null)
                _warehouse.StockChanged += OnWarehouseStockChanged;
        }

        private void OnDisable()
        {
            if (_warehouse != null)
                _warehouse.StockChanged -= OnWarehouseStockChanged;
        }

        private void OnDestroy()
        {
            if (_button != null)
                _button.onClick.RemoveListener(OnStartClicked);
        }

        private void OnWarehouseStockChanged()
        {
            RefreshVisibility();
        }

        /// <summary>
        /// Polls only during the donor-delivery and pending-warehouse phases, whose wait text and
        /// cancel state can change without a stock event. A snapshot of the watched values
        /// suppresses refreshes while nothing has changed.
        /// </summary>
        private void LateUpdate()
        {
            if (_selection == null || !_selection.IsLabUiActive)
            {
                _liveSyncArmed = false;
                return;
            }

            if (_production == null)
                _production = FindFirstObjectByType<LabProductionController>();
            if (_production == null)
                return;

            bool waitingDonors = _production.Phase == LabProductionPhase.DeliveringDonors;
            bool waitingWarehouseSlot = _production.HasPendingWarehouseDelivery
                || _production.Phase == LabProductionPhase.PendingWarehouseDelivery;

            if (!waitingDonors && !waitingWarehouseSlot)
            {
                _liveSyncArmed = false;
                return;
            }

            if (_warehouse == null)
                _warehouse = FindFirstObjectByType<LabMonsterWarehouse>();

            // -1 stands in for a missing warehouse so the comparison below still works.
            int freeSlots = _warehouse != null ? _warehouse.FreeSlots : -1;
            int deliveredTotal = _production.DeliveredSource + _production.DeliveredAntipode;
            bool canCancel = _production.CanCancelDelivery;
            string waitMessage = waitingWarehouseSlot
                ? _production.GetPendingWarehouseWaitMessage()
                : _production.GetDeliveryWaitMessage();

            if (_liveSyncArmed
                && canCancel == _lastCanCancel
                && waitingDonors == _lastWaitingDonors
                && waitingWarehouseSlot == _lastWaitingWarehouseSlot
                && freeSlots == _lastFreeSlots
                && deliveredTotal == _lastDeliveredTotal
                && string.Equals(waitMessage, _lastWaitMessage, System.StringComparison.Ordinal))
            {
                return;
            }

            _liveSyncArmed = true;
            _lastCanCancel = canCancel;
            _lastWaitingDonors = waitingDonors;
            _lastWaitingWarehouseSlot = waitingWarehouseSlot;
            _lastFreeSlots = freeSlots;
            _lastDeliveredTotal = deliveredTotal;
            _lastWaitMessage = waitMessage;

            RefreshVisibility();
        }

        public void RefreshVisibility()
        {
            TryBindActiveColbs();

            // Prefers the controller's current flasks, but adopts them only if they are active,
            // keeping the previous ones otherwise.
            ColbSelectable left = _selection != null ? _selection.LeftColb : _leftColb;
            ColbSelectable right = _selection != null ? _selection.RightColb : _rightColb;

            if (left != null && left.isActiveAndEnabled)
                _leftColb = left;
            if (right != null && right.isActiveAndEnabled)
                _rightColb = right;

            if (_production == null)
                _production = FindFirstObjectByType<LabProductionController>();

            bool labUiActive = _selection != null && _selection.IsLabUiActive;
            bool geneEditLocked = _selection != null && _selection.IsGeneEditLocked;
            bool bothReady = _leftColb != null
                             && _rightColb != null
                             && _leftColb.IsReadyForSelection
                             && _rightColb.IsReadyForSelection;

            bool resultReady = _selection != null && _selection.IsResultReady;
            bool alreadyOpened = _selection != null && _selection.IsPredictedResultAlreadyOpened;
            bool hasStockman = _selection != null && _selection.HasAvailableStockman();
            string donorShortage = _selection != null ? _selection.GetDonorShortageMessage() : string.Empty;

            bool waitingDonors = _production != null && _production.Phase == LabProductionPhase.DeliveringDonors;
            bool waitingWarehouseSlot = _production != null
                && (_production.Phase == LabProductionPhase.PendingWarehouseDelivery
                    || _production.HasPendingWarehouseDelivery);

            // The start button needs the lab UI, unlocked gene editing, both flasks ready and a
            // predicted result. The panel can also show during waits while the button is hidden.
            // Because && binds tighter than ||, the last condition reads as (!geneEditLocked &&
            // bothReady).
            bool showStart = labUiActive && !geneEditLocked && bothReady && resultReady;
            bool showStatusPanel = labUiActive
                && (waitingWarehouseSlot
                    || waitingDonors
                    || !geneEditLocked && bothReady);

            if (_root != null)
                SetStartButtonVisible(showStart);

            if (_button != null)
            {
                // The button can be visible yet not pressable; the status panel then gives the
                // reason (already studied, or no stockman).
                bool canPress = showStart && !alreadyOpened && hasStockman;
                _button.interactable = canPress;
            }

            RefreshStatusMessage(
                showStatusPanel,
                waitingDonors,
                waitingWarehouseSlot,
                resultReady,
                alreadyOpened,
                hasStockman,
                donorShortage);
        }

        public void ForceHide()
        {
            SetStartButtonVisible(false);
            if (_button != null)
                _button.interactable = false;
            // Closes the panel without its tween.
            _alreadyOpenedPanel?.ForceHideImmediate();
        }

        private void SetStartButtonVisible(bool visible)
        {
            if (_root == null)
                return;

            // Hides through a CanvasGroup instead of SetActive(false) when the root is this
            // object, so this component keeps running.
            if (_root.gameObject == gameObject)
            {
                EnsureSelfHideCanvasGroup();
                _selfHideGroup.alpha = visible ? 1f : 0f;
                _selfHideGroup.blocksRaycasts = visible;
                _selfHideGroup.interactable = visible;
                return;
            }

            // Calls SetActive only on a real change, avoiding repeated enable/disable callbacks on
            // the root.
            if (_root.gameObject.activeSelf != visible)
                _root.gameObject.SetActive(visible);
        }

        private void EnsureSelfHideCanvasGroup()
        {
            if (_selfHideGroup != null)
                return;

            _selfHideGroup = GetComponent<CanvasGroup>();
            if (_selfHideGroup == null)
                _selfHideGroup = gameObject.AddComponent<CanvasGroup>();
        }

        /// <summary>
        /// Picks one message in a fixed priority: full warehouse, then donor delivery, missing
        /// recipe, already studied, no stockman, donor shortage, and otherwise the panel is hidden.
        /// hasResult receives the controller's IsResultReady.
        /// </summary>
        private void RefreshStatusMessage(
            bool showStatusPanel,
            bool waitingDonors,
            bool waitingWarehouseSlot,
            bool hasResult,
            bool alreadyOpened,
            bool hasStockman,
            string donorShortage)
        {
            if (_alreadyOpenedPanel == null)
            {
                // Includes inactive objects because the panel may be hidden when first needed.
                _alreadyOpenedPanel = FindFirstObjectByType<LabAlreadyOpenedPanel>(FindObjectsInactive.Include);
                if (_alreadyOpenedPanel == null)
                    return;
            }

            if (!showStatusPanel || _selection == null)
            {
                _alreadyOpenedPanel.Hide();
                return;
            }

            if (waitingWarehouseSlot)
            {
                // Falls back to fixed text when the production controller gives no message or is
                // missing.
                string pendingLine = _production != null ? _production.GetPendingWarehouseWaitMessage() : string.Empty;
                _alreadyOpenedPanel.ShowWaitingNoCancel(
                    string.IsNullOrEmpty(pendingLine) ? "Склад полон — ждём место" : pendingLine);
                return;
            }

            if (waitingDonors)
            {
                string waitLine = _production != null ? _production.GetDeliveryWaitMessage() : string.Empty;
                // The cancel button appears only while the production controller reports that the
                // delivery can still be cancelled.
                bool showCancel = _production != null && _production.CanCancelDelivery;
                if (showCancel)
                {
                    _alreadyOpenedPanel.Show(
                        string.IsNullOrEmpty(waitLine) ? "Ждём доноров со склада" : waitLine,
                        true,
                        OnCancelDeliveryClicked);
                }
                else
                {
                    _alreadyOpenedPanel.ShowWaitingNoCancel(
                        string.IsNullOrEmpty(waitLine) ? "Ожидает монстров" : waitLine);
                }
                return;
            }

            if (!hasResult)
            {
                _alreadyOpenedPanel.Show("Нет рецепта для этой комбинации");
                return;
            }

            if (alreadyOpened)
            {
                _alreadyOpenedPanel.Show("Этот монстр уже изучен");
                return;
            }

            if (!hasStockman)
            {
                _alreadyOpenedPanel.Show("Нужен работающий складист: он возит доноров в колбы");
                return;
            }

            if (!string.IsNullOrEmpty(donorShortage))
            {
                _alreadyOpenedPanel.Show(donorShortage + "\nЖдём остальных со склада");
                return;
            }

            _alreadyOpenedPanel.Hide();
        }

        /// <summary>
        /// Repeats the readiness checks because the click can arrive after the state shown by the
        /// last refresh has changed.
        /// </summary>
        private void OnStartClicked()
        {
            if (_leftColb == null || _rightColb == null)
                return;

            if (!_leftColb.IsReadyForSelection || !_rightColb.IsReadyForSelection)
                return;

            if (_selection != null && _selection.IsGeneEditLocked)
                return;

            if (_selection != null && !_selection.CanStartSelection)
                return;

            Debug.Log(
                $"[Lab] Селекция: {_leftColb.AssignedMonster.DisplayName}/{_leftColb.SelectedGene} + " +
                $"{_rightColb.AssignedMonster.DisplayName}/{_rightColb.SelectedGene}",
                this);
            _selection?.StartProduction(_leftColb, _rightColb);
        }

        private void OnCancelDeliveryClicked()
        {
            if (_production == null)
                _production = FindFirstObjectByType<LabProductionController>();
            // When cancelling is no longer possible, only a refresh runs, so the panel drops the
            // stale cancel button.
            if (_production == null || !_production.CanCancelDelivery)
            {
                RefreshVisibility();
                return;
            }

            // A failed cancel leaves the UI as it is.
            if (!_production.TryCancelDelivery())
                return;

            RefreshVisibility();
        }
    }
}
