/*
 * Links room selection to the repair confirmation panel. While enabled, it listens to
 * SelectionController.SelectionChanged. When the selection is a RoomView that can be interacted
 * with, it shows the room's name and price, and enables the confirm button only when the service
 * reports the repair is possible. Confirm attempts the repair and clears the selection on success,
 * while cancel simply clears it. The panel stays hidden until Initialize supplies a
 * RoomRepairService.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Landenia
{
    public class RoomRepairController : MonoBehaviour
    {
        [SerializeField]
        private SelectionController _selectionController;

        [SerializeField]
        private RoomRepairView _roomRepairView;

        private RoomRepairService _roomRepairService;
        private Room _currentRoom;

        private void OnEnable()
        {
            // The subscription is made even without a service, so once Initialize runs, later
            // selection changes still reach OpenPanel.
            _selectionController.SelectionChanged += OpenPanel;

            if (_roomRepairService == null)
            {
                _roomRepairView.Hide();
                return;
            }

            // Re-enabling shows the panel for whatever is selected at that moment.
            OpenPanel(_selectionController.Selected);
        }

        private void OnDisable()
        {
            _selectionController.SelectionChanged -= OpenPanel;
            _currentRoom = null;
            _roomRepairView.Hide();
        }

        public void Initialize(RoomRepairService roomRepairService)
        {
            _roomRepairService = roomRepairService;
            // If the controller is active, the current selection is applied immediately. Otherwise
            // OnEnable does it later.
            if (isActiveAndEnabled)
                OpenPanel(_selectionController.Selected);
        }

        private void Awake()
        {
            // Listeners live from Awake to OnDestroy, so they survive disable. OnConfirmClicked
            // guards against a missing service or room.
            _roomRepairView.ConfirmButton.onClick.AddListener(OnConfirmClicked);
            _roomRepairView.CancelButton.onClick.AddListener(OnCancelClicked);
        }

        private void OnDestroy()
        {
            _roomRepairView.ConfirmButton.onClick.RemoveListener(OnConfirmClicked);
            _roomRepairView.CancelButton.onClick.RemoveListener(OnCancelClicked);
        }

        private void OpenPanel(IInteractable interactable)
        {
            if (_roomRepairService == null)
            {
                _currentRoom = null;
                _roomRepairView.Hide();
                return;
            }

            RoomView roomView = interactable as RoomView;
            // A selection that is not a RoomView, or a room that cannot be repaired
            // (RoomView.CanInteract requires Room.CanRepair), hides the panel.
            if (roomView is null || !roomView.CanInteract || roomView.Room == null)
            {
                _currentRoom = null;
                _roomRepairView.Hide();
                return;
            }

            _currentRoom = roomView.Room;
            _roomRepairView.Show(_currentRoom, _roomRepairService.GetRepairPrice(_currentRoom));
            // The panel still appears when the room is unaffordable, but the confirm button is
            // disabled because CanRepair compares money with the price.
            _roomRepairView.ConfirmButton.interactable = _roomRepairService.CanRepair(_currentRoom);
        }

        private void OnConfirmClicked()
        {
            if (_roomRepairService == null)
                return;

            if (_currentRoom == null)
                return;

            // If the repair fails, the selection and the panel are kept.
            if (_roomRepairService.TryRepair(_currentRoom))
                _selectionController.ClearSelection();
        }

        private void OnCancelClicked() => _selectionController.ClearSelection();
    }
}
