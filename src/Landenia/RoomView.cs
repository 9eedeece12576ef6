/*
 * Scene component for a room. It holds the serialized room data and initial access state, creates
 * the Room model lazily, and binds RoomAccessVisual to it in Awake. As an IInteractable it passes
 * hover to the visual, and it allows interaction only while world interaction is enabled and
 * Room.CanRepair is true.
 */
using UnityEngine;

namespace Landenia
{
    public class RoomView : MonoBehaviour, IInteractable
    {
        [SerializeField]
        private RoomData _roomData;

        [SerializeField]
        private RoomAccessState _initialAccessState;

        [SerializeField]
        private RoomAccessVisual _accessVisual;

        /// <summary>
        /// HasSaveInstanceId treats an empty or whitespace-only id as missing.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private string _saveInstanceId;

        private bool _worldInteractable = true;
        private Room _room;

        public RoomData RoomData => _roomData;
        /// <summary>
        /// Built on first read from serialized data, so RoomGrid and this view share one Room
        /// whichever of them is used first.
        /// </summary>
        public Room Room => _room ??= new Room(_roomData, _initialAccessState);
        public string SaveInstanceId => _saveInstanceId;
        public bool HasSaveInstanceId => !string.IsNullOrWhiteSpace(_saveInstanceId);
        public bool CanInteract => _worldInteractable && Room != null && Room.CanRepair;

        public void SetWorldInteractable(bool enabled)
        {
            _worldInteractable = enabled;
            // Disabling clears hover and then hides the overlay at once. Enabling re-allows hover
            // and refreshes the overlay.
            if (!enabled)
                _accessVisual?.SetHovered(false);
            _accessVisual?.SetRepairHoverAllowed(enabled);
        }

        private void OnValidate()
        {
            // In the editor, a RoomAccessVisual on the same object is assigned automatically.
            if (_accessVisual == null)
                _accessVisual = GetComponent<RoomAccessVisual>();
        }

        private void Awake()
        {
            if (_accessVisual == null)
                TryGetComponent(out _accessVisual);

            // Reading Room here creates the model if nothing has yet, so the visuals match the
            // initial access state from the start.
            _accessVisual?.Bind(Room);
        }

        public void OnHoverEnter() => _accessVisual?.SetHovered(true);
        public void OnHoverExit() => _accessVisual?.SetHovered(false);
    }
}
