/*
 * Each frame this casts a ray from the mouse through the camera against a layer mask, hovers the
 * nearest interactable it hits and raises events for left and right clicks. Hover state lives in
 * one field and changes only through SetHovered, which calls OnHoverExit on the old object before
 * OnHoverEnter on the new one. Other code turns interaction off and on with SetInteractionState
 * and narrows what can be hovered with SetInteractableFilter; both clear the hover so a later
 * Update picks again. While the pointer is over UI, hover is cleared and no click events are
 * raised.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Landenia
{
    public class CameraController : MonoBehaviour
    {
        [SerializeField] private InputActionReference _leftMouseButton;
        [SerializeField] private InputActionReference _rightMouseButton;
        [SerializeField] private Camera _camera;
        [SerializeField] private LayerMask _layerMask;

        public event Action<IInteractable> Clicked;
        public event Action<PlacedItem, Vector2> PlacedItemRightClicked;

        private IInteractable _currentInteractable;
        private bool _canInteractWithObjects = true;
        /// <summary>
        /// Both raycasts in a frame share this buffer, and RaycastNonAlloc fills at most 64
        /// entries, so any hits past that are dropped. FindInteractable reads the buffer fully
        /// before FindPlacedItem overwrites it.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[64];
        /// <summary>
        /// Left clicks are dropped while Time.frameCount is at or below this value; -1 lets clicks
        /// through from the start.
        /// </summary>
        private int _ignoreClickUntilFrame = -1;
        private Func<IInteractable, bool> _interactableFilter;

        private void OnValidate()
        {
            if (_camera == null)
                _camera = Camera.main;
        }

        private void Awake()
        {
            // An empty mask (Nothing) falls back to the layer named Clickable.
            if (_layerMask.value == 0)
                _layerMask = LayerMask.GetMask("Clickable");
        }

        private void OnDisable()
        {
            // Clears hover so the last hovered object gets its OnHoverExit.
            SetHovered(null);
        }

        private void Update()
        {
            if (!_canInteractWithObjects)
                return;

            if (_camera == null || Mouse.current == null)
                return;
            
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem != null && eventSystem.IsPointerOverGameObject())
            {
                SetHovered(null);
                return;
            }

            Vector2 mousePosition = Mouse.current.position.ReadValue();
            Ray ray = _camera.ScreenPointToRay(mousePosition);
            IInteractable nextInteractable = FindInteractable(ray);
            PlacedItem placedItem = FindPlacedItem(ray);

            SetHovered(nextInteractable);

            // nextInteractable may be null, so a click on empty space still raises Clicked with
            // null.
            if (_leftMouseButton.action.WasPressedThisFrame() &&
                Time.frameCount > _ignoreClickUntilFrame)
                Clicked?.Invoke(nextInteractable);

            // Right clicks skip the frame guard and may pass a null item.
            if (_rightMouseButton.action.WasPressedThisFrame())
                PlacedItemRightClicked?.Invoke(placedItem, mousePosition);
        }

        public void SetInteractionState(bool state)
        {
            // Repeated calls with the same state return here, so enabling twice does not push the
            // guard frame forward.
            if (_canInteractWithObjects == state)
                return;

            // Example: enabling on frame 100 sets the guard to 101, so left clicks on frames 100
            // and 101 are dropped and frame 102 is the first to count.
            _canInteractWithObjects = state;

            if (!_canInteractWithObjects)
            {
                SetHovered(null);
                return;
            }

            // Skip one frame so the click that re-enabled interaction does not reach the world.
            _ignoreClickUntilFrame = Time.frameCount + 1;
        }

        public void SetInteractableFilter(Func<IInteractable, bool> filter)
        {
            _interactableFilter = filter;
            // Clearing hover makes the next Update pick again under the new filter; a null filter
            // accepts every interactable.
            SetHovered(null);
        }

        private IInteractable FindFilteredInteractable(Ray ray)
        {
            return FindInteractable(ray);
        }

        private IInteractable FindInteractable(Ray ray)
        {
            // RaycastNonAlloc returns hits in no set order, so the loop below tracks the nearest
            // accepted hit itself.
            int hitCount = Physics.RaycastNonAlloc(ray, _hits, float.PositiveInfinity, _layerMask);

            if (hitCount <= 0)
                return null;

            IInteractable closestInteractable = null;
            float closestDistance = float.MaxValue;

            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = _hits[i];
                
                if (hit.collider == null)
                    continue;

                // Skip hits that are farther than what we already found.
                if (hit.distance >= closestDistance)
                    continue;

                // Only hits nearer than the current best reach this lookup. A rejected hit does
                // not lower closestDistance, so a farther valid hit behind it can still win, and
                // at equal distance the first accepted hit stays.
                IInteractable item = hit.collider.GetComponentInParent<IInteractable>();
                
                if (item == null)
                    continue;

                // Skip non-interactable items.
                if (!item.CanInteract)
                    continue;

                if (_interactableFilter != null && !_interactableFilter(item))
                    continue;

                closestInteractable = item;
                closestDistance = hit.distance;
            }

            return closestInteractable;
        }

        private PlacedItem FindPlacedItem(Ray ray)
        {
            // Same search as FindInteractable but for PlacedItem, with no CanInteract check and no
            // filter.
            int hitCount = Physics.RaycastNonAlloc(ray, _hits, float.PositiveInfinity, _layerMask);

            if (hitCount <= 0)
                return null;

            PlacedItem closestPlacedItem = null;
            float closestDistance = float.MaxValue;

            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = _hits[i];

                if (hit.collider == null)
                    continue;

                if (hit.distance >= closestDistance)
                    continue;

                PlacedItem placedItem = hit.collider.GetComponentInParent<PlacedItem>();

                if (placedItem == null)
                    continue;

                closestPlacedItem = placedItem;
                closestDistance = hit.distance;
            }

            return closestPlacedItem;
        }

        private void SetHovered(IInteractable nextInteractable)
        {
            // Passing the same object again does nothing, so hover callbacks fire only on a
            // change.
            if (_currentInteractable == nextInteractable)
                return;

            _currentInteractable?.OnHoverExit();
            _currentInteractable = nextInteractable;
            _currentInteractable?.OnHoverEnter();
        }
    }
}
