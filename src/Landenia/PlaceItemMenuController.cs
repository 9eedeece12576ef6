/*
 * Shows a context menu for a placed item on right click and carries out its sell and move actions.
 * CameraController events open the menu at the cursor or close it on any left click, and
 * PlacementController closes it when placement becomes active. Sell swaps the menu for a
 * confirmation panel; confirming asks the sale service to sell CurrentItem and destroys its object
 * on success. Move hands CurrentItem to the placement controller. Until Initialize supplies the
 * sale service, the Sell button stays disabled.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Landenia
{
    public class PlaceItemMenuController : MonoBehaviour
    {
        [SerializeField] private CameraController _cameraController;
        [SerializeField] private SelectionController _selectionController;
        [SerializeField] private PlacementController _placementController;
        [SerializeField] private GameObject  _placedItemMenuPanel;
        [SerializeField] private Button _sellButton;
        [SerializeField] private Button _moveButton;
        [SerializeField] private GameObject _saleConfirmationPanel;
        [SerializeField] private Button _confirmButton;
        [SerializeField] private Button _cancelButton;
        /// <summary>
        /// Offset from the cursor point to the menu position, in the parent's local units.
        /// </summary>
        [SerializeField] private Vector2 _menuOffset = new(12f, -12f);
        /// <summary>
        /// Minimum gap kept between the menu and the edges of its parent.
        /// </summary>
        [SerializeField, Min(0f)] private float _screenPadding = 8f;
        private PlacedItemSaleService _placedItemSaleService;
        private RectTransform _menuRect;
        private RectTransform _menuBoundsRect;
        /// <summary>
        /// Item the menu acts on; set on right click and reset to null by ClearCurrentItem.
        /// </summary>
        public PlacedItem CurrentItem { get; private set; }

        private void OnValidate()
        {
            if (_cameraController == null)
                _cameraController = GetComponent<CameraController>();

            if (_selectionController == null)
                _selectionController = GetComponent<SelectionController>();
        }

        /// <summary>
        /// Subscribing here and unsubscribing in OnDisable means a disabled controller ignores
        /// clicks, and each switch closes any open menu.
        /// </summary>
        private void OnEnable()
        {
            _cameraController.PlacedItemRightClicked += OnRightClicked;
            _cameraController.Clicked += OnLeftClicked;
            _placementController.PlacementActiveChanged += OnPlacementChanged;
            ClearCurrentItem();
        }

        private void OnDisable()
        {
            _cameraController.PlacedItemRightClicked -= OnRightClicked;
            _cameraController.Clicked -= OnLeftClicked;
            _placementController.PlacementActiveChanged -= OnPlacementChanged;
            ClearCurrentItem();
        }

        /// <summary>
        /// Button listeners are added in Awake and removed here, so they follow the object's
        /// lifetime rather than its enabled state.
        /// </summary>
        private void OnDestroy()
        {
            _sellButton.onClick.RemoveListener(OnSellButtonClicked);
            _moveButton.onClick.RemoveListener(OnMoveButtonClicked);
            _confirmButton.onClick.RemoveListener(OnConfirmSaleClicked);
            _cancelButton.onClick.RemoveListener(OnCancelSaleClicked);
        }

        private void Awake()
        {
            // The menu's parent rect is the area the menu is kept inside.
            _menuRect = (RectTransform)_placedItemMenuPanel.transform;
            _menuBoundsRect = (RectTransform)_menuRect.parent;
            _sellButton.onClick.AddListener(OnSellButtonClicked);
            _moveButton.onClick.AddListener(OnMoveButtonClicked);
            _confirmButton.onClick.AddListener(OnConfirmSaleClicked);
            _cancelButton.onClick.AddListener(OnCancelSaleClicked);
        }

        public void Initialize(PlacedItemSaleService placedItemSaleService)
        {
            _placedItemSaleService = placedItemSaleService;
        }

        /// <summary>
        /// Clears the selection and closes any pending sale confirmation before showing the menu; a
        /// null item only hides it.
        /// </summary>
        private void OnRightClicked(PlacedItem item, Vector2 screenPosition)
        {
            _selectionController.ClearSelection();
            _saleConfirmationPanel.SetActive(false);
            CurrentItem = item;
            if (CurrentItem == null)
            {
                _placedItemMenuPanel.SetActive(false);
                return;
            }

            SetMenuPosition(screenPosition);
            // Sell follows the service's CanSell and Move follows the item's interaction lock.
            _sellButton.interactable = _placedItemSaleService != null && _placedItemSaleService.CanSell(CurrentItem);
            _moveButton.interactable = !CurrentItem.AreInteractionsLocked;
            _placedItemMenuPanel.SetActive(true);
        }

        /// <summary>
        /// Converts the cursor to the parent's local space, adds the offset, then clamps so the
        /// menu's rect stays inside the padded bounds. The limits subtract the menu rect's min and
        /// max, which are measured from its pivot: with bounds x from -500 to 500, padding 8 and a
        /// menu spanning 0 to 200, x is held between -492 and 292.
        /// </summary>
        private void SetMenuPosition(Vector2 screenPosition)
        {
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _menuBoundsRect,
                    screenPosition,
                    null,
                    out Vector2 localPosition))
            {
                // If the point cannot be mapped, the menu keeps its previous position.
                return;
            }

            localPosition += _menuOffset;

            Rect bounds = _menuBoundsRect.rect;
            Rect menuRect = _menuRect.rect;
            float minX = bounds.xMin + _screenPadding - menuRect.xMin;
            float maxX = bounds.xMax - _screenPadding - menuRect.xMax;
            float minY = bounds.yMin + _screenPadding - menuRect.yMin;
            float maxY = bounds.yMax - _screenPadding - menuRect.yMax;

            localPosition.x = Mathf.Clamp(localPosition.x, minX, maxX);
            localPosition.y = Mathf.Clamp(localPosition.y, minY, maxY);
            _menuRect.anchoredPosition = localPosition;
        }

        /// <summary>
        /// Any left click closes the menu, whatever was clicked.
        /// </summary>
        private void OnLeftClicked(IInteractable interactable)
        {
            ClearCurrentItem();
        }

        private void ClearCurrentItem()
        {
            CurrentItem = null;
            _placedItemMenuPanel.SetActive(false);
            _saleConfirmationPanel.SetActive(false);
        }

        /// <summary>
        /// Only the start of placement closes the menu; the end of placement changes nothing here.
        /// </summary>
        private void OnPlacementChanged(bool state)
        {
            if (state)
                ClearCurrentItem();
        }

        /// <summary>
        /// Selling needs a confirmation step; CurrentItem is kept for the confirm handler.
        /// </summary>
        private void OnSellButtonClicked()
        {
            _placedItemMenuPanel.SetActive(false);
            _saleConfirmationPanel.SetActive(true);
        }

        private void OnConfirmSaleClicked()
        {
            // The item is captured first because ClearCurrentItem resets CurrentItem before the
            // object is destroyed.
            PlacedItem itemToSell = CurrentItem;
            if (!_placedItemSaleService.TrySell(itemToSell))
                return;

            ClearCurrentItem();
            // The GameObject is destroyed only after TrySell succeeds, by which point its grid
            // cells are released and the money is paid.
            Destroy(itemToSell.gameObject);
        }
        
        private void OnMoveButtonClicked()
        {
            _placementController.StartMove(CurrentItem);
        }
        
        private void OnCancelSaleClicked()
        {
            ClearCurrentItem();
        }
    }
}
