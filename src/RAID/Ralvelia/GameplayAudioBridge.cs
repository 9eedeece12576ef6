/*
 * Plays gameplay sounds by watching placement, room-repair and item-menu objects it finds in the
 * scene, instead of being called by them. Each frame, Update re-finds missing references, keeps
 * ItemPurchased bound to the current PlacementController, hooks confirm buttons and checks a place
 * press for the move sound. LateUpdate checks the same press for the error sound. It reads
 * PlacementController's private fields by reflection to get the place input action and the ghost
 * materials. PlacementAudioContext stamps the frame of a successful placement, so error, move and
 * UI-click sounds are suppressed for that frame.
 */
using System.Reflection;
using Landenia;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-50)]
    public sealed class GameplayAudioBridge : MonoBehaviour
    {
        [SerializeField] private PlacementController _placement;
        [SerializeField] private RoomRepairView _roomRepairView;
        [SerializeField] private PlaceItemMenuController _placeItemMenu;

        /// <summary>
        /// Resolved once in Awake and may be null outside play mode; every play call goes through
        /// ?. for that reason.
        /// </summary>
        private FmodAudioService _audio;
        private GameManager _gameManager;
        private Button _sellConfirmButton;
        /// <summary>
        /// Set once the first confirm button is hooked; after that, TryHookSellButton returns
        /// immediately.
        /// </summary>
        private bool _sellHooked;
        /// <summary>
        /// The controller that currently carries the ItemPurchased handler, kept so the handler can
        /// be removed when the controller changes.
        /// </summary>
        private PlacementController _boundPlacement;

        /// <summary>
        /// The reflection handles are static and shared, and filled once by
        /// EnsurePlacementReflection. A field name that is not found yields null, and the ?. reads
        /// then fall back.
        /// </summary>
        private static FieldInfo _ghostField;
        private static FieldInfo _ghostValidMatField;
        private static FieldInfo _ghostInvalidMatField;
        private static FieldInfo _placeActionField;
        private static GameplayAudioBridge _instance;

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                // Only this duplicate component is destroyed; its GameObject survives.
                Destroy(this);
                return;
            }
            _instance = this;

            _audio = FmodAudioService.Resolve();
            ResolveRefs();
        }

        private void OnEnable()
        {
            ResolveRefs();
            BindAll();
        }

        private void Start()
        {
            ResolveRefs();
            BindAll();
        }

        private void OnDisable()
        {
            UnbindAll();
        }

        /// <summary>
        /// Rebinding every frame picks up scene objects that appear after Start, such as a
        /// PlacementController created later.
        /// </summary>
        private void Update()
        {
            ResolveRefs();
            BindAll();
            TryHookSellButton();
            TryPlayMoveObject();
        }

        private void LateUpdate()
        {
            TryPlayPlacementError();
        }

        /// <summary>
        /// The GameManager's controller always wins over a cached or searched one. A controller
        /// found by search is kept only while the GameManager exposes none.
        /// </summary>
        private void ResolveRefs()
        {
            if (_gameManager == null)
                _gameManager = FindFirstObjectByType<GameManager>();

            if (_gameManager != null && _gameManager.PlacementController != null)
                _placement = _gameManager.PlacementController;
            else if (_placement == null)
                _placement = FindFirstObjectByType<PlacementController>();

            if (_roomRepairView == null)
                _roomRepairView = FindFirstObjectByType<RoomRepairView>();

            if (_placeItemMenu == null)
                _placeItemMenu = FindFirstObjectByType<PlaceItemMenuController>();
        }

        /// <summary>
        /// The placement handler is rebound only when the controller instance changes. The button
        /// listener is removed before it is added, so running this every frame still leaves exactly
        /// one listener.
        /// </summary>
        private void BindAll()
        {
            if (_placement != _boundPlacement)
            {
                UnbindPlacement();
                if (_placement != null)
                {
                    _placement.ItemPurchased += OnItemPurchased;
                    _boundPlacement = _placement;
                }
            }

            if (_roomRepairView != null && _roomRepairView.ConfirmButton != null)
            {
                _roomRepairView.ConfirmButton.onClick.RemoveListener(OnRoomRepairConfirmed);
                _roomRepairView.ConfirmButton.onClick.AddListener(OnRoomRepairConfirmed);
            }
        }

        private void UnbindPlacement()
        {
            if (_boundPlacement == null)
                return;
            _boundPlacement.ItemPurchased -= OnItemPurchased;
            _boundPlacement = null;
        }

        private void UnbindAll()
        {
            UnbindPlacement();
            if (_roomRepairView != null && _roomRepairView.ConfirmButton != null)
                _roomRepairView.ConfirmButton.onClick.RemoveListener(OnRoomRepairConfirmed);
            if (_sellConfirmButton != null)
                _sellConfirmButton.onClick.RemoveListener(OnSellConfirmed);
        }

        /// <summary>
        /// Stamps the frame as a successful placement, so this frame's move, error and UI-click
        /// checks stay silent behind the buy sound.
        /// </summary>
        private void OnItemPurchased(PlacedItem _)
        {
            PlacementAudioContext.NotifySuccessfulPlacement();
            _audio?.PlayBuyItem();
        }

        private void OnRoomRepairConfirmed()
        {
            _audio?.PlayOpenRoom();
        }

        private void OnSellConfirmed()
        {
            _audio?.PlaySellItem();
        }

        /// <summary>
        /// Searches inactive children too and takes the first button whose name contains "confirm"
        /// in any case; for example, "ConfirmSell" or "btn_CONFIRM" would match.
        /// </summary>
        private void TryHookSellButton()
        {
            if (_sellHooked)
                return;
            if (_placeItemMenu == null)
                _placeItemMenu = FindFirstObjectByType<PlaceItemMenuController>();
            if (_placeItemMenu == null)
                return;

            var buttons = _placeItemMenu.GetComponentsInChildren<Button>(true);
            foreach (var b in buttons)
            {
                if (b == null)
                    continue;
                var n = b.name;
                if (n.IndexOf("confirm", System.StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                _sellConfirmButton = b;
                _sellConfirmButton.onClick.AddListener(OnSellConfirmed);
                _sellHooked = true;
                return;
            }
        }

        /// <summary>
        /// Plays the move sound only while an existing item is being moved, place was pressed this
        /// frame and the spot is valid. It then stamps the frame, so LateUpdate's error check skips
        /// it.
        /// </summary>
        private void TryPlayMoveObject()
        {
            if (PlacementAudioContext.WasSuccessfulPlacementThisFrame)
                return;
            if (_placement == null || !_placement.IsPlacementActive || _placement.CurrentMovedItem == null)
                return;
            if (!WasPlacePressedThisFrame())
                return;
            if (!IsCurrentMovePlacementValid())
                return;

            PlacementAudioContext.NotifySuccessfulPlacement();
            _audio?.PlayMoveObject();
        }

        /// <summary>
        /// Runs in LateUpdate so that successes stamped earlier in the same frame by Update or
        /// ItemPurchased take priority over the error sound.
        /// </summary>
        private void TryPlayPlacementError()
        {
            if (PlacementAudioContext.WasSuccessfulPlacementThisFrame)
                return;
            if (_placement == null || !_placement.IsPlacementActive)
                return;
            if (!WasPlacePressedThisFrame())
                return;
            if (!IsCurrentPlacementInvalid())
                return;

            _audio?.PlayPlacementError();
        }

        /// <summary>
        /// Uses the controller's own place action when reflection finds one and it is assigned.
        /// Otherwise it falls back to the left mouse button, and returns false when there is no
        /// mouse.
        /// </summary>
        private bool WasPlacePressedThisFrame()
        {
            if (_placement == null)
                return false;

            EnsurePlacementReflection();
            var actionRef = _placeActionField?.GetValue(_placement) as InputActionReference;
            if (actionRef is not null && actionRef.action is not null)
                return actionRef.action.WasPressedThisFrame();

            return Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame;
        }

        /// <summary>
        /// The footprint preview's canPlace answer is preferred; without a preview it falls back to
        /// the inverse of the ghost check.
        /// </summary>
        private bool IsCurrentMovePlacementValid()
        {
            if (_placement == null || !_placement.IsPlacementActive)
                return false;

            if (_placement.TryGetFootprintPreview(out _, out _, out _, out var canPlace))
                return canPlace;

            return !IsCurrentPlacementInvalid();
        }

        private bool IsCurrentPlacementInvalid()
        {
            if (_placement == null || !_placement.IsPlacementActive)
                return false;

            // None and NoBuildSurface do not count as invalid here; any other reason is reported
            // as invalid right away.
            var reason = _placement.PlacementInvalidReason;
            if (reason != PlacementInvalidReasons.None &&
                reason != PlacementInvalidReasons.NoBuildSurface)
                return true;

            EnsurePlacementReflection();
            var ghost = _ghostField?.GetValue(_placement) as GameObject;
            if (ghost is null || !ghost.activeInHierarchy)
                return false;

            var validMat = _ghostValidMatField?.GetValue(_placement) as Material;
            var invalidMat = _ghostInvalidMatField?.GetValue(_placement) as Material;
            if (validMat == null && invalidMat == null)
                return false;

            // A renderer showing the invalid material, or anything other than the valid material
            // when that is known, marks the spot invalid. For example, with validMat set, a
            // renderer using a third material returns true. The object casts compare references
            // directly.
            foreach (var r in ghost.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                    continue;
                var mat = r.sharedMaterial;
                if (invalidMat != null && (object)mat == invalidMat)
                    return true;
                if (validMat != null && (object)mat != validMat)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// _ghostField doubles as the "already looked up" flag, so the four lookups happen on the
        /// first call that finds it.
        /// </summary>
        private static void EnsurePlacementReflection()
        {
            if (_ghostField != null)
                return;
            var type = typeof(PlacementController);
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            _ghostField = type.GetField("_ghost", flags);
            _ghostValidMatField = type.GetField("_ghostValid", flags);
            _ghostInvalidMatField = type.GetField("_ghostInvalid", flags);
            _placeActionField = type.GetField("_placeAction", flags);
        }
    }

    /// <summary>
    /// Shares a per-frame "placement succeeded" stamp between the bridge and UiClickSound. It
    /// starts at -1 so no frame matches before the first notification. A notify at frame 120 reads
    /// true only while Time.frameCount is 120.
    /// </summary>
    public static class PlacementAudioContext
    {
        public static void NotifySuccessfulPlacement()
        {
            _successfulPlacementFrame = Time.frameCount;
        }

        public static bool WasSuccessfulPlacementThisFrame =>
            _successfulPlacementFrame == Time.frameCount;

        private static int _successfulPlacementFrame = -1;
    }
}
