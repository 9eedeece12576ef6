/*
 * Moves and rotates this object as the follow target of a Cinemachine camera, which sits at an
 * offset built from a unit direction times a distance. Each Update reads the Input System: Q/E and
 * horizontal right-drag turn the yaw, vertical right-drag changes the tilt, and middle-drag,
 * WASD/arrows and the screen edges pan within XZ bounds. Scrolling zooms, and zoom and tilt both
 * end in ApplyZoom writing FollowOffset. A right press that ends before passing the drag threshold
 * counts as a click: it cancels an active placement, or it calls the item menu's private handler
 * through reflection, because the menu is disabled for the length of the hold. Focus methods tween
 * position, yaw, distance and direction while input is locked, and CaptureState/RestoreState save
 * and reapply those same four values.
 */
using System.Reflection;
using Landenia;
using RAID.Ralvelia.Tweening;
using Unity.Cinemachine;
using Unity.Cinemachine.TargetTracking;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.EventSystems;

namespace RAID.Ralvelia
{
    /// <summary>
    /// RTS / строительная камера.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(100)]
    public sealed class StrategyCameraController : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances and looked up on first use in InvokePlaceItemRightClicked; if
        /// the method isn't found it stays null and the invoke becomes a no-op.
        /// </summary>
        private static MethodInfo _placeItemRightClickedMethod;

        [Header("Cinemachine")]
        [SerializeField] private CinemachineCamera _virtualCamera;
        /// <summary>
        /// EnsureCinemachineSetup pushes this into CinemachineFollow. SyncOffsetFromFollow turns
        /// its direction into the default orbit direction and its length, clamped, into the
        /// starting distance. OnValidate restores it when it is set to zero.
        /// </summary>
        [SerializeField]
        private Vector3 _followOffset = new Vector3(-0.6651847f, 19.218035f, -14.785682f);
        [Header("Start Pose")]
        [Tooltip("В Awake ставит CameraTarget и follow offset на стартовый ракурс.")]
        [SerializeField] private bool _applyStartPose = true;
        [SerializeField] private Vector3 _startTargetWorldPosition = new Vector3(-2.86f, 0f, -41.78f);
        [SerializeField] private float _startYawDegrees = -1.1033763f;
        /// <summary>
        /// ApplyStartPose copies this into _followOffset unless its squared length is 0.0001 or
        /// less, so a zero vector keeps the serialized follow offset.
        /// </summary>
        [SerializeField]
        private Vector3 _startFollowOffset = new Vector3(-0.6651847f, 19.218035f, -14.785682f);
        [Tooltip("Для RTS лучше 0: damping + HardLookAt даёт подёргивание.")]
        [SerializeField] private float _positionDamping = 0f;

        [Header("Pan")]
        [SerializeField] private float _panSpeed = 20f;
        [Tooltip("Чувствительность перетаскивания карты СКМ (мир. ед. на пиксель).")]
        [SerializeField] private float _mousePanSpeed = 0.045f;
        /// <summary>
        /// Width of the band along each screen side that triggers edge scrolling; OnValidate keeps
        /// it at 1 or more.
        /// </summary>
        [SerializeField] private float _edgeSizePixels = 25f;
        [SerializeField] private bool _enableEdgeScroll = true;

        [Header("Zoom")]
        [SerializeField] private float _zoomSpeed = 24f;
        /// <summary>
        /// Clamp range for every distance the code sets directly. OnValidate keeps the minimum at
        /// 0.5 or more and the maximum no lower than the minimum.
        /// </summary>
        [SerializeField] private float _minDistance = 6f;
        [SerializeField] private float _maxDistance = 40f;

        [Header("Rotate")]
        [SerializeField] private float _keyboardRotateSpeed = 90f;
        /// <summary>
        /// Degrees of yaw per pixel of horizontal mouse delta during an orbit. It is not scaled by
        /// frame time because the mouse delta is already a per-frame movement.
        /// </summary>
        [SerializeField] private float _mouseRotateSpeed = 0.2f;

        [Header("Tilt (RMB)")]
        [SerializeField] private float _mouseTiltSpeed = 0.15f;
        [Tooltip("Угол возвышения камеры над горизонтом (градусы).")]
        [SerializeField] private float _minTiltAngle = 20f;
        [SerializeField] private float _maxTiltAngle = 80f;
        [SerializeField] private bool _invertMouseRotate;
        [SerializeField] private bool _invertMouseTilt;
        [Tooltip("Сдвиг мыши (px), после которого ПКМ считается orbit, а не кликом по предмету.")]
        [SerializeField] private float _orbitDragThresholdPixels = 6f;
        [SerializeField] private bool _hideCursorWhileOrbiting = true;

        [Header("Placement")]
        [Tooltip("Контроллер стройки Олега. Если пусто — ищется в сцене.")]
        [SerializeField] private PlacementController _placementController;

        [Header("World interactions (Landenia)")]
        [Tooltip("Меню продажи/перемещения. Если пусто — ищется в сцене.")]
        [SerializeField] private PlaceItemMenuController _placeItemMenu;
        /// <summary>
        /// Used to raycast for items and aligned to the Cinemachine pose in SnapStartupCamera; it
        /// falls back to Camera.main.
        /// </summary>
        [SerializeField] private Camera _raycastCamera;
        /// <summary>
        /// An empty mask (value 0) is replaced with the "Clickable" layer in Awake, in OnValidate
        /// and before each raycast.
        /// </summary>
        [SerializeField] private LayerMask _clickableMask;

        [Header("Bounds (XZ)")]
        [Tooltip("Если задан — зона берётся из world bounds коллайдера (например MapBoundaries).")]
        [SerializeField] private Collider _boundsCollider;
        [SerializeField] private bool _useManualBounds;
        /// <summary>
        /// Here x limits world X and y limits world Z. These limits apply only when no collider is
        /// set and _useManualBounds is true.
        /// </summary>
        [SerializeField] private Vector2 _boundsMin = new Vector2(-50f, -50f);
        [SerializeField] private Vector2 _boundsMax = new Vector2(50f, 50f);

        [Header("Focus")]
        [SerializeField] private Ease _focusEase = Ease.InOutSine;
        [Tooltip("Смещение камеры относительно CameraTarget в режиме Lab (низкий ракурс как на референсе).")]
        [SerializeField] private Vector3 _labFocusOffset = new Vector3(0f, 3.1f, -7.2f);

        public bool IsInputLocked => _inputLocked;
        public bool IsMouseOrbiting => _rmbOrbitActive;
        public Vector3 TargetPosition => transform.position;
        public float CurrentDistance => _distance;
        public float CurrentYaw => transform.eulerAngles.y;

        /// <summary>
        /// The only place the computed offset is written. It stays null until
        /// EnsureCinemachineSetup finds or adds it, and ApplyZoom does nothing while it is null.
        /// </summary>
        private CinemachineFollow _follow;
        /// <summary>
        /// Distance from target to camera. Direct writes clamp it, and focus tweens end on a
        /// clamped value.
        /// </summary>
        private float _distance;
        /// <summary>
        /// Unit direction from target to camera. With LockToTargetWithWorldUp it turns with the
        /// target's yaw, so yaw lives on the transform and pitch lives here.
        /// </summary>
        private Vector3 _offsetDir;
        /// <summary>
        /// Startup orbit direction. ExitFocusPullBack returns to it, and RestoreState falls back to
        /// it.
        /// </summary>
        private Vector3 _defaultOffsetDir;
        private bool _inputLocked;
        private bool _placementActive;
        /// <summary>
        /// True from the right press until release or cancellation. _rmbOrbitActive becomes true
        /// once the cursor passes the drag threshold, and after that the release no longer counts
        /// as a click.
        /// </summary>
        private bool _rmbHoldActive;
        private bool _rmbOrbitActive;
        private bool _cursorHiddenForOrbit;
        /// <summary>
        /// Marks that this component disabled the item menu, so only a menu this component disabled
        /// is re-enabled, and only then can a click open it.
        /// </summary>
        private bool _placeItemMenuSuppressed;
        /// <summary>
        /// Captured at press time. The item is cleared when an orbit starts, so the menu only
        /// receives an item for a click.
        /// </summary>
        private Vector2 _rmbPressScreenPos;
        private PlacedItem _rmbPressItem;

        /// <summary>
        /// Position keeps its Y, and rotation is stored as yaw only, which is all the target ever
        /// carries.
        /// </summary>
        public CameraSaveSnapshot CaptureState()
        {
            return new CameraSaveSnapshot
            {
                Position = transform.position,
                Yaw = transform.eulerAngles.y,
                Distance = _distance,
                OffsetDir = _offsetDir
            };
        }

        /// <summary>
        /// A null snapshot is ignored. The result is applied at once and the camera is snapped to
        /// it, with no blend.
        /// </summary>
        public void RestoreState(CameraSaveSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            // Completing the running tween first applies its end values and runs its callbacks.
            // Input is unlocked afterwards, so the tween's lock doesn't survive the restore.
            DOTween.Kill(transform, true);
            _inputLocked = false;
            EnsureCinemachineSetup();

            var pos = snapshot.Position;
            // Clamped against the current bounds, so a snapshot saved with other bounds still
            // lands inside them.
            pos = ClampToBounds(pos);
            transform.position = pos;
            transform.rotation = Quaternion.Euler(0f, snapshot.Yaw, 0f);
            _distance = Mathf.Clamp(snapshot.Distance, _minDistance, _maxDistance);

            var dir = snapshot.OffsetDir;
            // A zero direction falls back to the startup direction, then to the follow offset, and
            // SafeDir's 45° vector covers the case where both are zero.
            if (dir.sqrMagnitude < 0.0001f)
            {
                dir = _defaultOffsetDir.sqrMagnitude > 0.0001f ? _defaultOffsetDir : _followOffset;
            }

            _offsetDir = SafeDir(dir, new Vector3(0f, 0.7f, -0.7f));
            ApplyZoom();
            // Forces the final pose immediately; otherwise Cinemachine would be left to catch up
            // from wherever the camera was before the restore.
            SnapStartupCamera();
        }

        private void Awake()
        {
            // Runs here so _follow exists before Start and any caller reach ApplyZoom.
            EnsureCinemachineSetup();

            if (_raycastCamera == null)
            {
                _raycastCamera = Camera.main;
            }

            if (_clickableMask.value == 0)
            {
                _clickableMask = LayerMask.GetMask("Clickable");
            }
        }

        private void Start()
        {
            if (!_applyStartPose)
            {
                SyncOffsetFromFollow();
                return;
            }

            ApplyStartupPoseImmediate();
        }

        private void ApplyStartupPoseImmediate()
        {
            // Order matters: the start pose may replace _followOffset, which SyncOffsetFromFollow
            // then splits into direction and distance, and only then is the camera snapped.
            ApplyStartPose();
            SyncOffsetFromFollow();
            SnapStartupCamera();
        }

        private void SyncOffsetFromFollow()
        {
            // With the default offset, the length is about 24.26, inside the 6..40 range, so the
            // distance starts at 24.26 and the direction is the offset divided by that length.
            _defaultOffsetDir = SafeDir(_followOffset, new Vector3(0f, 0.7f, -0.7f));
            _offsetDir = _defaultOffsetDir;
            _distance = Mathf.Clamp(_followOffset.magnitude, _minDistance, _maxDistance);
            ApplyZoom();
        }

        private void ApplyStartPose()
        {
            transform.SetPositionAndRotation(
                _startTargetWorldPosition,
                Quaternion.Euler(0f, _startYawDegrees, 0f));

            // The 0.0001 threshold on squared length means any vector shorter than 0.01 is treated
            // as unset.
            if (_startFollowOffset.sqrMagnitude > 0.0001f)
            {
                _followOffset = _startFollowOffset;
            }
        }

        private void SnapStartupCamera()
        {
            if (_virtualCamera == null)
            {
                return;
            }

            // A negative deltaTime tells Cinemachine to skip damping, so the computed state is the
            // settled pose rather than a damped step.
            _virtualCamera.InternalUpdateCameraState(Vector3.up, -1f);
            var position = _virtualCamera.State.GetFinalPosition();
            var rotation = _virtualCamera.State.GetFinalOrientation();
            // Pins the virtual camera to that pose so the next Cinemachine update starts from it
            // instead of blending in.
            _virtualCamera.ForceCameraPosition(position, rotation);

            // Мировая камера — тот же pose, что у Cinemachine (важно для raycast и выделения).
            var cam = _raycastCamera != null ? _raycastCamera : Camera.main;
            if (cam != null)
            {
                cam.transform.SetPositionAndRotation(position, rotation);
            }
        }

        private void OnEnable()
        {
            // Runs on every enable; the unsubscribe inside the bind keeps this from adding a
            // second handler.
            BindPlacementController();
            if (_placeItemMenu == null)
            {
                _placeItemMenu = FindFirstObjectByType<PlaceItemMenuController>();
            }

            if (_raycastCamera == null)
            {
                _raycastCamera = Camera.main;
            }

            // Scene brains can appear after Awake, so the time-scale setting is applied again
            // here.
            EnsureBrainIgnoresTimeScale();
        }

        private void OnDisable()
        {
            // Drops any hold without acting on it, which restores the cursor and re-enables the
            // item menu if it was suppressed.
            UnbindPlacementController();
            CancelRightMouseHold(false);
            // Kill with complete=false stops a focus tween where it is without running its
            // callbacks.
            DOTween.Kill(transform, false);
            _inputLocked = false;
            _placementActive = false;
        }

        private void BindPlacementController()
        {
            if (_placementController == null)
            {
                // Also reached from Update each frame while no controller has been found.
                _placementController = FindFirstObjectByType<PlacementController>();
            }

            if (_placementController == null)
            {
                return;
            }

            // Removing before adding keeps exactly one subscription when this runs repeatedly.
            _placementController.PlacementActiveChanged -= OnPlacementActiveChanged;
            _placementController.PlacementActiveChanged += OnPlacementActiveChanged;
            // The event only reports changes, so the current state is read once here.
            _placementActive = _placementController.IsPlacementActive;
        }

        private void UnbindPlacementController()
        {
            if (_placementController == null)
            {
                return;
            }

            _placementController.PlacementActiveChanged -= OnPlacementActiveChanged;
        }

        /// <summary>
        /// Блокировка ввода (анимации фокуса, диалог и т.п.).
        /// </summary>
        public void SetInputLocked(bool locked)
        {
            // Locking in the middle of a drag ends the hold without a click action, which restores
            // the cursor and the menu.
            _inputLocked = locked;
            if (locked)
            {
                CancelRightMouseHold(false);
            }
        }

        private void OnPlacementActiveChanged(bool isPlacementActive)
        {
            // A hold that spans a placement toggle is dropped, so its release can't cancel or open
            // anything.
            _placementActive = isPlacementActive;
            CancelRightMouseHold(false);
        }

        /// <summary>
        /// Низкий ракурс перед лабораторией: точка LookPoint, поворот по FrontDirection.
        /// </summary>
        public void FocusOnLabFront(LabInteractable lab, float distance, float duration, System.Action onComplete = null)
        {
            if (lab == null)
            {
                return;
            }

            // The Y of the look point is kept, because ClampToBounds only limits X and Z.
            var lookPoint = lab.LookPoint;
            var front = lab.FrontDirection;
            // Only the horizontal part of the front is used; a vertical or zero front falls back
            // to world forward.
            front.y = 0f;
            if (front.sqrMagnitude < 0.0001f)
            {
                front = Vector3.forward;
            }

            front.Normalize();

            // The target faces against the lab's front. With a lab offset whose z is negative, as
            // in the default, the camera then sits on the front side looking back at the lab.
            var targetYaw = Quaternion.LookRotation(-front, Vector3.up);
            var targetPos = ClampToBounds(lookPoint);
            // The (0, 0.4, -0.9) fallback only applies when the lab offset is zero.
            var dir = SafeDir(_labFocusOffset, new Vector3(0f, 0.4f, -0.9f));
            var configuredDist = _labFocusOffset.magnitude;
            // The distance argument only matters when the lab offset is shorter than 0.5. The
            // default offset has length about 7.84, which clamps to 7.84 in 6..40.
            if (configuredDist < 0.5f)
            {
                configuredDist = distance;
            }

            var targetDist = Mathf.Clamp(configuredDist > 0.5f ? configuredDist : distance, _minDistance, _maxDistance);

            AnimateFocus(targetPos, targetYaw, targetDist, dir, duration, onComplete);
        }

        /// <summary>
        /// Перелёт камеры к произвольной точке (курсор, лаборатория) со своим ракурсом.
        /// </summary>
        public void FocusOnPoint(Vector3 lookPoint, Vector3 frontDirection, float distance, float duration, System.Action onComplete = null)
        {
            var front = frontDirection;
            front.y = 0f;
            if (front.sqrMagnitude < 0.0001f)
            {
                front = Vector3.forward;
            }

            front.Normalize();

            var targetYaw = Quaternion.LookRotation(-front, Vector3.up);
            var targetPos = ClampToBounds(lookPoint);
            var dir = SafeDir(_labFocusOffset, new Vector3(0f, 0.4f, -0.9f));
            var configuredDist = _labFocusOffset.magnitude;
            if (configuredDist < 0.5f)
            {
                configuredDist = distance;
            }

            var targetDist = Mathf.Clamp(configuredDist > 0.5f ? configuredDist : distance, _minDistance, _maxDistance);
            AnimateFocus(targetPos, targetYaw, targetDist, dir, duration, onComplete);
        }

        /// <summary>
        /// Плавный сдвиг центра к точке без смены ракурса (курсор при открытом меню).
        /// </summary>
        public void FocusKeepingView(Vector3 lookPoint, float duration, System.Action onComplete = null)
        {
            // The target's Y is kept, so only XZ moves; the rotation, distance and direction
            // passed in are the current ones.
            var targetPos = ClampToBounds(lookPoint);
            targetPos.y = transform.position.y;
            AnimateFocus(targetPos, transform.rotation, _distance, _offsetDir, duration, onComplete);
        }

        /// <summary>
        /// A null lab invokes the callback immediately without a tween. Position and distance stay
        /// as they are; only yaw and orbit direction change.
        /// </summary>
        public void AlignToLabFront(LabInteractable lab, float duration = 0.35f, System.Action onComplete = null)
        {
            if (lab == null)
            {
                onComplete?.Invoke();
                return;
            }

            var front = lab.FrontDirection;
            front.y = 0f;
            if (front.sqrMagnitude < 0.0001f)
            {
                front = Vector3.forward;
            }

            front.Normalize();

            var targetYaw = Quaternion.LookRotation(-front, Vector3.up);

            // Falls back to the current direction when the lab offset is zero.
            var targetDir = SafeDir(_labFocusOffset, _offsetDir);

            AnimateFocus(
                transform.position,
                targetYaw,
                _distance,
                targetDir,
                duration,
                onComplete);
        }

        public void ExitFocusPullBack(float duration, System.Action onComplete = null)
        {
            // After Start, _defaultOffsetDir has unit length, so the follow offset length is used
            // (about 24.26 with defaults); otherwise the distance grows by 12. The result is
            // clamped either way.
            var dist = Mathf.Clamp(
                (_defaultOffsetDir.magnitude > 0.1f ? _followOffset.magnitude : (_distance + 12f)),
                _minDistance,
                _maxDistance);

            // Raising the target by 2.5 units lifts the view as it pulls back; the result is then
            // clamped to the XZ bounds.
            var targetPos = ClampToBounds(transform.position + Vector3.up * 2.5f);
            var targetRot = transform.rotation;

            // AnimateFocus locks input and never unlocks it, so this wrapper is what hands control
            // back after the pull-back.
            AnimateFocus(targetPos, targetRot, dist, _defaultOffsetDir, duration, () =>
            {
                _inputLocked = false;
                onComplete?.Invoke();
            });
        }

        private void AnimateFocus(
            Vector3 targetPos,
            Quaternion targetYaw,
            float targetDistance,
            Vector3 targetOffsetDir,
            float duration,
            System.Action onComplete)
        {
            // Completing the previous tween applies its final values before the start values below
            // are read, so the new tween starts from a settled state.
            DOTween.Kill(transform, true);
            // Update ignores input until something unlocks: SetInputLocked, RestoreState,
            // OnDisable or ExitFocusPullBack's completion.
            _inputLocked = true;

            var startPos = transform.position;
            var startRot = transform.rotation;
            var startDistance = _distance;
            var startDir = _offsetDir;
            var clampedDistance = Mathf.Clamp(targetDistance, _minDistance, _maxDistance);
            // A zero target direction keeps the current direction.
            var endDir = SafeDir(targetOffsetDir, startDir);

            // The tween is tied to the transform so Kill(transform) finds it. The unclamped lerps
            // let easing curves that overshoot carry the motion past the target and back.
            // Durations below 0.05 s are raised to 0.05.
            DOTween.To(t =>
            {
                transform.position = Vector3.LerpUnclamped(startPos, targetPos, t);
                transform.rotation = Quaternion.SlerpUnclamped(startRot, targetYaw, t);
                _distance = Mathf.LerpUnclamped(startDistance, clampedDistance, t);
                // Slerping between unit vectors and normalizing keeps the direction at unit
                // length, which ApplyZoom assumes.
                _offsetDir = Vector3.SlerpUnclamped(startDir, endDir, t).normalized;
                ApplyZoom();
            }, Mathf.Max(0.05f, duration), _focusEase, transform)
            .OnComplete(() =>
            {
                // Writing the exact end values removes any residue from the last eased frame.
                _distance = clampedDistance;
                _offsetDir = endDir;
                ApplyZoom();
                onComplete?.Invoke();
            });
        }

        private void OnValidate()
        {
            // Keeps limits consistent for editor edits, e.g. a max distance typed below the min is
            // raised to the min.
            _minDistance = Mathf.Max(0.5f, _minDistance);
            _maxDistance = Mathf.Max(_minDistance, _maxDistance);
            _edgeSizePixels = Mathf.Max(1f, _edgeSizePixels);
            _minTiltAngle = Mathf.Clamp(_minTiltAngle, 5f, 85f);
            _maxTiltAngle = Mathf.Clamp(Mathf.Max(_minTiltAngle, _maxTiltAngle), 5f, 89f);
            _orbitDragThresholdPixels = Mathf.Max(1f, _orbitDragThresholdPixels);

            if (_raycastCamera == null)
            {
                _raycastCamera = Camera.main;
            }

            if (_clickableMask.value == 0)
            {
                _clickableMask = LayerMask.GetMask("Clickable");
            }

            if (_followOffset.sqrMagnitude < 0.0001f)
            {
                _followOffset = new Vector3(-0.6651847f, 19.218035f, -14.785682f);
            }

            if (_labFocusOffset.sqrMagnitude < 0.0001f)
            {
                _labFocusOffset = new Vector3(0f, 3.1f, -7.2f);
            }
        }

        private void Update()
        {
            // While locked no input is read. Any hold is dropped so the cursor and the item menu
            // don't stay changed for the length of the lock.
            if (_inputLocked)
            {
                if (_rmbHoldActive || _placeItemMenuSuppressed)
                {
                    CancelRightMouseHold(false);
                }

                return;
            }

            // Nothing below handles a missing keyboard or mouse, so the frame is skipped.
            if (Keyboard.current == null || Mouse.current == null)
            {
                return;
            }

            if (_placementController == null)
            {
                // A lazy rebind picks up a placement controller that appears after enable.
                BindPlacementController();
            }

            // Rotation runs before panning so the pan directions use this frame's yaw.
            ApplyRotation();
            ApplyMousePan();

            var pan = ReadKeyboardPan() + ReadEdgePan();
            // Keyboard and edge input are summed, then capped at unit length. For example, W plus
            // the top edge gives (0, 2), which becomes (0, 1), so stacking sources doesn't speed
            // up the pan.
            if (pan.sqrMagnitude > 1f)
            {
                pan.Normalize();
            }

            if (pan.sqrMagnitude > 0.0001f)
            {
                ApplyPan(pan);
            }

            var scroll = Mouse.current.scroll.ReadValue().y;
            if (Mathf.Abs(scroll) > 0.01f)
            {
                // Scrolling up gives positive y and shortens the distance.
                var zoomDelta = scroll / 120f;
                _distance = Mathf.Clamp(_distance - zoomDelta * _zoomSpeed, _minDistance, _maxDistance);
                ApplyZoom();
            }
        }

        private void ApplyRotation()
        {
            var yawInput = 0f;

            var keyboard = Keyboard.current;
            if (keyboard.qKey.isPressed)
            {
                // Opposite keys cancel to zero.
                yawInput += 1f;
            }

            if (keyboard.eKey.isPressed)
            {
                yawInput -= 1f;
            }

            if (Mathf.Abs(yawInput) > 0.01f)
            {
                // Converts key input to degrees for this frame before the mouse yaw, which is
                // already in degrees, is added.
                yawInput *= _keyboardRotateSpeed * Time.unscaledDeltaTime;
            }

            UpdateRightMouseOrbit(ref yawInput);

            if (Mathf.Abs(yawInput) > 0.0001f)
            {
                // Rotates around world up, so the target stays level whatever the follow offset's
                // pitch is.
                transform.Rotate(0f, yawInput, 0f, Space.World);
            }
        }

        private void UpdateRightMouseOrbit(ref float yawInput)
        {
            var mouse = Mouse.current;
            if (mouse == null)
            {
                // Without a mouse, any hold in progress is ended without a click action.
                if (_rmbHoldActive || _rmbOrbitActive || _placeItemMenuSuppressed)
                {
                    CancelRightMouseHold(false);
                }

                return;
            }

            if (mouse.rightButton.wasPressedThisFrame)
            {
                BeginRightMouseHold(mouse);
            }

            if (!_rmbHoldActive)
            {
                return;
            }

            // A missing isPressed also ends the hold, in case the release event was not seen.
            if (mouse.rightButton.wasReleasedThisFrame || !mouse.rightButton.isPressed)
            {
                // A hold that never became an orbit is a click; an orbit's release does nothing
                // more.
                var openMenuOnClick = !_rmbOrbitActive;
                CancelRightMouseHold(openMenuOnClick);
                return;
            }

            if (!_rmbOrbitActive)
            {
                var dragPixels = (mouse.position.ReadValue() - _rmbPressScreenPos).magnitude;
                // Below the threshold the press still counts as a click, and the camera doesn't
                // move.
                if (dragPixels < _orbitDragThresholdPixels)
                {
                    return;
                }

                // Once the threshold is passed, this frame's delta is applied at once; earlier
                // deltas of the hold are not replayed.
                BeginMouseOrbit();
            }

            var delta = mouse.delta.ReadValue();
            var yawDelta = delta.x * _mouseRotateSpeed;
            var tiltDelta = delta.y * _mouseTiltSpeed;

            if (_invertMouseRotate)
            {
                yawDelta = -yawDelta;
            }

            yawInput += yawDelta;

            if (_invertMouseTilt)
            {
                tiltDelta = -tiltDelta;
            }

            if (Mathf.Abs(tiltDelta) > 0.0001f)
            {
                // Мышь вниз — больше угол возвышения (обратно той же дельте RMB).
                ApplyTilt(-tiltDelta);
            }
        }

        private void BeginRightMouseHold(Mouse mouse)
        {
            // State is reset before the UI check, so a press over UI can still orbit. It picks no
            // item and doesn't suppress the menu, so releasing it can cancel placement but can't
            // open the menu.
            _rmbHoldActive = true;
            _rmbOrbitActive = false;
            _rmbPressScreenPos = mouse.position.ReadValue();
            _rmbPressItem = null;

            if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
            {
                return;
            }

            if (_placeItemMenu == null)
            {
                _placeItemMenu = FindFirstObjectByType<PlaceItemMenuController>();
            }

            // A menu that was already disabled is left alone and not marked as suppressed.
            if (_placeItemMenu != null && _placeItemMenu.enabled)
            {
                _placeItemMenu.enabled = false;
                _placeItemMenuSuppressed = true;
            }

            _rmbPressItem = RaycastPlacedItem(_rmbPressScreenPos);
        }

        private void BeginMouseOrbit()
        {
            if (_rmbOrbitActive)
            {
                return;
            }

            _rmbOrbitActive = true;
            // Clearing the item means a later release can't pass a stale item to the menu.
            _rmbPressItem = null;

            if (_hideCursorWhileOrbiting)
            {
                Cursor.visible = false;
                _cursorHiddenForOrbit = true;
            }
        }

        private void CancelRightMouseHold(bool openMenuIfClick)
        {
            // Both the cached flag and the live controller state count, in case the event was
            // missed.
            var placementForCancel = _placementActive
                || (_placementController != null && _placementController.IsPlacementActive);

            // Both flags are decided before state is cleared below. Cancelling placement wins over
            // opening the menu, and neither happens unless the hold ended as a click.
            var shouldCancelPlacement = openMenuIfClick && placementForCancel;
            var shouldOpenItemMenu =
                openMenuIfClick && !shouldCancelPlacement && _placeItemMenuSuppressed;

            // Copied first because the fields are reset before they are used.
            var item = _rmbPressItem;
            var screen = _rmbPressScreenPos;

            if (_cursorHiddenForOrbit)
            {
                Cursor.visible = true;
                _cursorHiddenForOrbit = false;
            }

            _rmbOrbitActive = false;
            _rmbHoldActive = false;
            _rmbPressItem = null;

            // The menu is re-enabled before the handler call, which requires the menu to be active
            // and enabled.
            RestorePlaceItemMenuController();

            if (shouldCancelPlacement)
            {
                if (_placementController == null)
                {
                    _placementController = FindFirstObjectByType<PlacementController>();
                }

                if (_placementController != null && _placementController.IsPlacementActive)
                {
                    _placementController.RequestCancel();
                }

                return;
            }

            if (shouldOpenItemMenu)
            {
                // The item may be null when the click hit no placed item; the handler receives it
                // as is.
                InvokePlaceItemRightClicked(item, screen);
            }
        }

        private void RestorePlaceItemMenuController()
        {
            if (!_placeItemMenuSuppressed)
            {
                return;
            }

            _placeItemMenuSuppressed = false;
            if (_placeItemMenu != null)
            {
                _placeItemMenu.enabled = true;
            }
        }

        private void InvokePlaceItemRightClicked(PlacedItem item, Vector2 screenPosition)
        {
            if (_placeItemMenu == null)
            {
                _placeItemMenu = FindFirstObjectByType<PlaceItemMenuController>();
            }

            if (_placeItemMenu == null || !_placeItemMenu.isActiveAndEnabled)
            {
                return;
            }

            // Публичного метода вызова меню нет — вызов через reflection.
            if (_placeItemRightClickedMethod == null)
            {
                // Looked up by name among non-public instance methods and cached in the static
                // field for later calls.
                _placeItemRightClickedMethod = typeof(PlaceItemMenuController).GetMethod(
                    "OnRightClicked",
                    BindingFlags.Instance | BindingFlags.NonPublic);
            }

            // Arguments are passed in the order item, then screen position.
            _placeItemRightClickedMethod?.Invoke(_placeItemMenu, new object[] { item, screenPosition });
        }

        private PlacedItem RaycastPlacedItem(Vector2 screenPosition)
        {
            if (_raycastCamera == null)
            {
                _raycastCamera = Camera.main;
            }

            if (_raycastCamera == null)
            {
                return null;
            }

            if (_clickableMask.value == 0)
            {
                _clickableMask = LayerMask.GetMask("Clickable");
            }

            var ray = _raycastCamera.ScreenPointToRay(screenPosition);
            // Unlimited range, restricted to the clickable mask; a miss returns null.
            if (!Physics.Raycast(ray, out var hit, float.PositiveInfinity, _clickableMask))
            {
                return null;
            }

            // Looks on the hit collider and its parents, so a child collider of an item still
            // resolves to that item.
            return hit.collider.GetComponentInParent<PlacedItem>();
        }

        private void ApplyMousePan()
        {
            var mouse = Mouse.current;
            if (!mouse.middleButton.isPressed)
            {
                return;
            }

            var delta = mouse.delta.ReadValue();
            if (delta.sqrMagnitude < 0.0001f)
            {
                return;
            }

            // Перетаскивание карты: захватил точку — тянешь её; скорость зависит от zoom (_distance).
            var worldDelta = new Vector2(-delta.x, -delta.y) * (_mousePanSpeed * Mathf.Max(1f, _distance * 0.12f));
            ApplyWorldPan(worldDelta);
        }

        private void ApplyTilt(float deltaDegrees)
        {
            // The pitch is read back from the direction's height. The default direction has y
            // about 0.79, which gives about 52.4°.
            var currentPitch = Mathf.Asin(Mathf.Clamp(_offsetDir.y, -1f, 1f)) * Mathf.Rad2Deg;
            var targetPitch = Mathf.Clamp(currentPitch + deltaDegrees, _minTiltAngle, _maxTiltAngle);

            var horizontal = new Vector3(_offsetDir.x, 0f, _offsetDir.z);
            if (horizontal.sqrMagnitude < 0.0001f)
            {
                // A straight-up direction has no heading, so it falls back to world back.
                horizontal = Vector3.back;
            }

            horizontal.Normalize();

            var pitchRad = targetPitch * Mathf.Deg2Rad;
            // Rebuilds a unit vector on the same heading at the clamped pitch; only the elevation
            // changes.
            _offsetDir = (horizontal * Mathf.Cos(pitchRad) + Vector3.up * Mathf.Sin(pitchRad)).normalized;
            ApplyZoom();
        }

        private Vector2 ReadKeyboardPan()
        {
            var input = Vector2.zero;
            var keyboard = Keyboard.current;

            if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed)
            {
                input.y += 1f;
            }

            if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed)
            {
                input.y -= 1f;
            }

            if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed)
            {
                input.x -= 1f;
            }

            if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed)
            {
                input.x += 1f;
            }

            return input;
        }

        private Vector2 ReadEdgePan()
        {
            if (!_enableEdgeScroll)
            {
                return Vector2.zero;
            }

            var mouse = Mouse.current;
            // Off while middle or right dragging, so dragging to the edge doesn't also scroll.
            if (mouse.middleButton.isPressed || mouse.rightButton.isPressed)
            {
                return Vector2.zero;
            }

            var mousePosition = mouse.position.ReadValue();
            // A cursor outside the window doesn't trigger edge scrolling.
            if (mousePosition.x < 0f || mousePosition.y < 0f
                || mousePosition.x > Screen.width || mousePosition.y > Screen.height)
            {
                return Vector2.zero;
            }

            var pan = Vector2.zero;
            // A corner sets both axes; Update then caps the diagonal at unit length.
            if (mousePosition.x <= _edgeSizePixels)
            {
                pan.x -= 1f;
            }

            if (mousePosition.x >= Screen.width - _edgeSizePixels)
            {
                pan.x += 1f;
            }

            if (mousePosition.y <= _edgeSizePixels)
            {
                pan.y -= 1f;
            }

            if (mousePosition.y >= Screen.height - _edgeSizePixels)
            {
                pan.y += 1f;
            }

            return pan;
        }

        private void ApplyPan(Vector2 input)
        {
            // Input of unit length moves _panSpeed units per second in unscaled time.
            var worldDelta = input * (_panSpeed * Time.unscaledDeltaTime);
            ApplyWorldPan(worldDelta);
        }

        /// <summary>
        /// worldDelta: x вправо, y вперёд относительно поворота камеры. Длина — смещение в мировых единицах.
        /// </summary>
        private void ApplyWorldPan(Vector2 worldDelta)
        {
            // Only yaw is used, so pitch never tilts the pan direction and Y is unchanged before
            // clamping.
            var yaw = transform.eulerAngles.y;
            var yawRot = Quaternion.Euler(0f, yaw, 0f);
            var forward = yawRot * Vector3.forward;
            var right = yawRot * Vector3.right;

            var worldMove = forward * worldDelta.y + right * worldDelta.x;
            transform.position = ClampToBounds(transform.position + worldMove);
        }

        /// <summary>
        /// The collider is checked first and the manual bounds second; with neither, the position
        /// is returned unchanged.
        /// </summary>
        private Vector3 ClampToBounds(Vector3 pos)
        {
            if (_boundsCollider != null)
            {
                var b = _boundsCollider.bounds;
                pos.x = Mathf.Clamp(pos.x, b.min.x, b.max.x);
                pos.z = Mathf.Clamp(pos.z, b.min.z, b.max.z);
                return pos;
            }

            if (_useManualBounds)
            {
                pos.x = Mathf.Clamp(pos.x, _boundsMin.x, _boundsMax.x);
                pos.z = Mathf.Clamp(pos.z, _boundsMin.y, _boundsMax.y);
            }

            return pos;
        }

        private void ApplyZoom()
        {
            if (_follow == null)
            {
                return;
            }

            // Fallback chain: current direction, then the follow offset's direction, then a 45°
            // up-and-back vector.
            var dir = SafeDir(_offsetDir, SafeDir(_followOffset, new Vector3(0f, 0.7f, -0.7f)));
            _follow.FollowOffset = dir * _distance;
        }

        private static Vector3 SafeDir(Vector3 value, Vector3 fallback)
        {
            // Below a length of 0.01 the fallback is used; a zero fallback gives a zero vector.
            if (value.sqrMagnitude < 0.0001f)
            {
                return fallback.normalized;
            }

            return value.normalized;
        }

        /// <summary>
        /// Also runs from the component's context menu in the editor. It is safe to repeat because
        /// components are only added when missing.
        /// </summary>
        [ContextMenu("Ensure Cinemachine Setup")]
        public void EnsureCinemachineSetup()
        {
            if (_virtualCamera == null)
            {
                _virtualCamera = FindFirstObjectByType<CinemachineCamera>();
            }

            if (_virtualCamera == null)
            {
                Debug.LogWarning("StrategyCameraController: CinemachineCamera не найден.", this);
                return;
            }

            // This transform becomes the follow target, so moving and rotating it is what moves
            // the camera.
            _virtualCamera.Follow = transform;

            _follow = _virtualCamera.GetComponent<CinemachineFollow>();
            if (_follow == null)
            {
                _follow = _virtualCamera.gameObject.AddComponent<CinemachineFollow>();
            }

            // Overwritten by ApplyZoom once direction and distance are known.
            _follow.FollowOffset = _followOffset;

            var settings = _follow.TrackerSettings;
            // The offset rotates with the target's yaw but stays upright in world space, which is
            // why yaw lives on the transform and pitch lives in _offsetDir.
            settings.BindingMode = BindingMode.LockToTargetWithWorldUp;
            settings.PositionDamping = Vector3.one * _positionDamping;
            _follow.TrackerSettings = settings;

            // Added only when missing, so an existing aim component keeps its settings.
            if (_virtualCamera.GetComponent<CinemachineHardLookAt>() == null)
            {
                _virtualCamera.gameObject.AddComponent<CinemachineHardLookAt>();
            }

            EnsureBrainIgnoresTimeScale();
        }

        private static void EnsureBrainIgnoresTimeScale()
        {
            // Every brain in the scene is updated, including inactive-sorted ones returned in no
            // particular order.
            var brains = FindObjectsByType<CinemachineBrain>(FindObjectsSortMode.None);
            for (var i = 0; i < brains.Length; i++)
            {
                if (brains[i] != null)
                {
                    // Keeps camera updates running at time scale zero, to match the unscaled input
                    // and pan timing.
                    brains[i].IgnoreTimeScale = true;
                }
            }
        }
    }
}
