using Landenia;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Терминал лаборатории (размещаемый предмет): подсвечивается при наведении, а клик по
    /// установленному терминалу открывает TerminalMenuView с колбами его комнаты.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TerminalView : MonoBehaviour, IInteractable
    {
        [SerializeField] private Landenia.OutlineHighlighter _outliner;

        private PlacedItem _placedItem;
        private SelectionController _selection;
        private EmployeeAssignmentModeController _assignmentMode;

        /// <summary>
        /// Only a terminal standing in a room reacts; the placement ghost does not.
        /// </summary>
        public bool CanInteract => RoomGrid != null;

        /// <summary>Комната, в которой стоит терминал; null, пока он не установлен.</summary>
        public RoomGrid RoomGrid
        {
            get
            {
                // Looked up while missing, since placement may add PlacedItem after Awake.
                if (_placedItem == null)
                    _placedItem = GetComponentInParent<PlacedItem>();
                return _placedItem != null ? _placedItem.RoomGrid : null;
            }
        }

        private void Awake()
        {
            if (_outliner == null)
                _outliner = GetComponentInChildren<Landenia.OutlineHighlighter>(true);
        }

        private void OnEnable()
        {
            BindSelection();
        }

        private void Start()
        {
            // The selection controller may wake after a terminal that was in the scene from the
            // start, so binding is tried again here.
            BindSelection();
        }

        private void OnDisable()
        {
            if (_selection != null)
                _selection.SelectionChanged -= OnSelectionChanged;
            _selection = null;
            OnHoverExit();
        }

        public void OnHoverEnter()
        {
            if (_outliner != null)
                _outliner.SetHighlighted(true);
        }

        public void OnHoverExit()
        {
            if (_outliner != null)
                _outliner.SetHighlighted(false);
        }

        private void BindSelection()
        {
            if (_selection != null)
                return;
            _selection = FindFirstObjectByType<SelectionController>();
            if (_selection != null)
                _selection.SelectionChanged += OnSelectionChanged;
        }

        private void OnSelectionChanged(IInteractable selected)
        {
            if (!ReferenceEquals(selected, this) || !CanInteract)
                return;

            // While staff are being assigned, a click on the terminal picks a workplace instead.
            if (_assignmentMode == null)
                _assignmentMode = FindFirstObjectByType<EmployeeAssignmentModeController>();
            if (_assignmentMode != null && _assignmentMode.IsActive)
                return;

            TerminalMenuView.Open(this);
        }
    }
}
