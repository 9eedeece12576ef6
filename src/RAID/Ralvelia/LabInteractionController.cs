/*
 * Drives mouse interaction with labs through three modes. In world mode it raycasts for a lab
 * under the cursor and highlights it, and a click starts a camera focus on that lab's front. When
 * the focus finishes, it opens the mutation or selection UI, or falls back to its own
 * colb-selection mode. In that mode it tracks the hovered and the single selected colb and reports
 * each selection through a callback. While focusing or selecting, it disables interaction on the
 * world CameraControllers and clears world outlines, then restores them on exit unless placement
 * is active. Placement and employee-assignment events block all per-frame work while either one is
 * active.
 */
using System;
using System.Collections.Generic;
using Landenia;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    [DisallowMultipleComponent]
    public sealed class LabInteractionController : MonoBehaviour
    {
        /// <summary>
        /// World is free hover and click on labs. Focusing waits for the camera move started by a
        /// click. LabSelection routes clicks to colbs.
        /// </summary>
        private enum Mode
        {
            World,
            Focusing,
            LabSelection,
        }

        [SerializeField] private Camera _camera;
        [SerializeField] private StrategyCameraController _cameraController;
        [SerializeField] private LabSelectionController _selectionController;
        [SerializeField] private LabMutationController _mutationController;
        [Tooltip("Мир Landenia: cradle/placed items. В Lab selection отключаем.")]
        [SerializeField] private CameraController _worldCameraController;
        [SerializeField] private SelectionController _worldSelection;
        [Tooltip("Во время стройки выбор объектов отключается. Если пусто — ищется в сцене.")]
        [SerializeField] private PlacementController _placementController;
        [SerializeField] private EmployeeAssignmentModeController _assignmentMode;
        [SerializeField] private LayerMask _layerMask;
        [SerializeField] private float _focusDuration = 0.85f;
        [SerializeField] private float _focusDistance = 7.5f;

        private Mode _mode = Mode.World;
        private LabInteractable _hoveredLab;
        /// <summary>
        /// Holds the clicked lab between the click and OnFocusCompleted, which reads and clears it
        /// to choose which UI to open.
        /// </summary>
        private LabInteractable _pendingFocusLab;
        private ColbSelectable _hoveredColb;
        private ColbSelectable _selectedColb;
        /// <summary>
        /// Set by EnterLabSelectionMode. It is invoked with null on entry and on clicks that clear
        /// the selection, and with the colb on each selection.
        /// </summary>
        private Action<ColbSelectable> _onColbSelected;
        /// <summary>
        /// Recomputed from both activity flags, so ending placement does not unblock while
        /// assignment is still active, or the other way round.
        /// </summary>
        private bool _interactionsBlocked;
        private bool _worldInteractionsSuppressed;
        private bool _placementActive;
        private bool _assignmentActive;
        /// <summary>
        /// Snapshot of the cameras disabled by SuppressAllWorldCameras, so RestoreWorldCameras
        /// re-enables the same set. It is null when nothing is suppressed.
        /// </summary>
        private CameraController[] _suppressedWorldCameras;
        /// <summary>
        /// Reused buffer for UI raycasts in IsPointerOverBlockingUi, so no new list is allocated
        /// per click.
        /// </summary>
        private readonly List<UnityEngine.EventSystems.RaycastResult> _uiRaycastHits = new List<RaycastResult>(8);

        public ColbSelectable SelectedColb => _selectedColb;

        /// <summary>
        /// Fills unset references from the scene in the editor. It also clamps focus duration to at
        /// least 0.05 seconds and focus distance to at least 1 unit.
        /// </summary>
        private void OnValidate()
        {
            if (_camera == null)
                _camera = Camera.main;

            if (_cameraController == null)
                _cameraController = FindFirstObjectByType<StrategyCameraController>();

            if (_selectionController == null)
                _selectionController = FindFirstObjectByType<LabSelectionController>();

            if (_mutationController == null)
                _mutationController = FindFirstObjectByType<LabMutationController>();

            if (_worldCameraController == null)
                _worldCameraController = FindFirstObjectByType<CameraController>();

            if (_worldSelection == null)
                _worldSelection = FindFirstObjectByType<SelectionController>();

            if (_placementController == null)
                _placementController = FindFirstObjectByType<PlacementController>();

            if (_assignmentMode == null)
                _assignmentMode = FindFirstObjectByType<EmployeeAssignmentModeController>();

            // A zero mask would hit nothing, so it defaults to the Clickable layer.
            if (_layerMask.value == 0)
                _layerMask = LayerMask.GetMask("Clickable");

            _focusDuration = Mathf.Max(0.05f, _focusDuration);
            _focusDistance = Mathf.Max(1f, _focusDistance);
        }

        /// <summary>
        /// Repeats the OnValidate lookups at runtime, without the clamps.
        /// </summary>
        private void Awake()
        {
            if (_camera == null)
                _camera = Camera.main;

            if (_cameraController == null)
                _cameraController = FindFirstObjectByType<StrategyCameraController>();

            if (_selectionController == null)
                _selectionController = FindFirstObjectByType<LabSelectionController>();

            if (_mutationController == null)
                _mutationController = FindFirstObjectByType<LabMutationController>();

            if (_worldCameraController == null)
                _worldCameraController = FindFirstObjectByType<CameraController>();

            if (_worldSelection == null)
                _worldSelection = FindFirstObjectByType<SelectionController>();

            if (_placementController == null)
                _placementController = FindFirstObjectByType<PlacementController>();

            if (_assignmentMode == null)
                _assignmentMode = FindFirstObjectByType<EmployeeAssignmentModeController>();

            if (_layerMask.value == 0)
                _layerMask = LayerMask.GetMask("Clickable");
        }

        /// <summary>
        /// Subscriptions made here are removed in OnDisable, so a disabled controller stops
        /// reacting to placement and assignment changes.
        /// </summary>
        private void OnEnable()
        {
            if (_placementController == null)
                _placementController = FindFirstObjectByType<PlacementController>();

            if (_placementController != null)
                _placementController.PlacementActiveChanged += OnPlacementActiveChanged;

            if (_assignmentMode == null)
                _assignmentMode = FindFirstObjectByType<EmployeeAssignmentModeController>();

            if (_assignmentMode != null)
                _assignmentMode.AssignmentActiveChanged += OnAssignmentActiveChanged;
        }

        private void OnDisable()
        {
            if (_placementController != null)
                _placementController.PlacementActiveChanged -= OnPlacementActiveChanged;

            if (_assignmentMode != null)
                _assignmentMode.AssignmentActiveChanged -= OnAssignmentActiveChanged;

            // Undoes every side effect (hover, selection, lab hover suppression, world camera
            // suppression) and returns to world mode. This leaves the scene usable even if the
            // controller is disabled mid-focus or mid-selection.
            ClearWorldHover();
            ClearColbHover();
            ClearSelection();
            SetLabHoverEnabled(true);
            SetWorldInteractionsSuppressed(false);
            _interactionsBlocked = false;
            _assignmentActive = false;
            _mode = Mode.World;
        }

        /// <summary>
        /// Placement ending only recomputes the block. Placement starting also drops lab and colb
        /// hover, so no outline stays on while building.
        /// </summary>
        private void OnPlacementActiveChanged(bool isPlacementActive)
        {
            _placementActive = isPlacementActive;
            RefreshInteractionsBlocked();

            if (!isPlacementActive)
                return;

            ClearWorldHover();
            ClearColbHover();
        }

        /// <summary>
        /// Unlike placement, assignment starting clears only lab hover and leaves colb hover as it
        /// is.
        /// </summary>
        private void OnAssignmentActiveChanged(bool isAssignmentActive)
        {
            _assignmentActive = isAssignmentActive;
            RefreshInteractionsBlocked();

            if (!isAssignmentActive)
                return;

            ClearWorldHover();
        }

        private void RefreshInteractionsBlocked()
        {
            _interactionsBlocked = _placementActive || _assignmentActive;
        }

        private void Update()
        {
            // Nothing runs while blocked or without a camera or mouse, so hover and mode stay
            // frozen until this clears.
            if (_interactionsBlocked || _camera == null || Mouse.current == null)
                return;

            // This is true over any UI raycast target, which is why selection mode narrows it with
            // IsPointerOverBlockingUi.
            bool overUi = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();

            switch (_mode)
            {
                case Mode.World:
                    UpdateWorldMode(overUi);
                    break;
                // Hover is cleared every frame during the camera move. If the camera controller is
                // missing or no longer reports input locked, the focus is treated as aborted and
                // control returns to world mode.
                case Mode.Focusing:
                    ClearWorldHover();
                    ClearColbHover();
                    SetLabHoverEnabled(false);
                    if (_cameraController == null || !_cameraController.IsInputLocked)
                        AbortFocusToWorld();
                    break;
                case Mode.LabSelection:
                    // Suppression is reapplied every frame, so a world camera re-enabled elsewhere
                    // is switched off again.
                    EnsureWorldInteractionsSuppressed();
                    UpdateLabSelectionMode(overUi);
                    break;
            }
        }

        /// <summary>
        /// The callback is invoked once with null right away, so the caller starts from an empty
        /// selection.
        /// </summary>
        public void EnterLabSelectionMode(Action<ColbSelectable> onColbSelected)
        {
            ClearWorldHover();
            ClearColbHover();
            ForceClearAllColbOutlines();
            SetLabHoverEnabled(false);
            SetWorldInteractionsSuppressed(true);
            _onColbSelected = onColbSelected;
            _mode = Mode.LabSelection;
            _selectedColb = null;
            _onColbSelected?.Invoke(null);
        }

        /// <summary>
        /// Clears hover and selection and drops the callback without invoking it, then restores lab
        /// hover and world cameras.
        /// </summary>
        public void ExitLabSelectionMode()
        {
            ClearWorldHover();
            ClearColbHover();
            ClearSelection();
            _onColbSelected = null;
            _mode = Mode.World;
            ForceClearAllColbOutlines();
            SetLabHoverEnabled(true);
            SetWorldInteractionsSuppressed(false);
        }

        /// <summary>
        /// Searches the scene on every call, so labs created later are included.
        /// </summary>
        private static void SetLabHoverEnabled(bool enabled)
        {
            foreach (LabInteractable lab in FindObjectsByType<LabInteractable>(FindObjectsSortMode.None))
                lab?.SetHoverEnabled(enabled);
        }

        public static void ForceClearAllColbOutlines()
        {
            foreach (ColbSelectable colb in FindObjectsByType<ColbSelectable>(FindObjectsSortMode.None))
                colb?.ForceClearOutline();
        }

        private void UpdateWorldMode(bool overUi)
        {
            if (overUi)
            {
                ClearWorldHover();
                return;
            }

            LabInteractable lab = RaycastLab();
            SetHoveredLab(lab);

            // A click only starts a focus when a lab is hit and a camera controller exists;
            // otherwise it does nothing here.
            if (Mouse.current.leftButton.wasPressedThisFrame && lab != null && _cameraController != null)
            {
                _mode = Mode.Focusing;
                _pendingFocusLab = lab;
                ClearWorldHover();
                // World input is suppressed before the camera move starts, so world objects cannot
                // be clicked during it.
                SetWorldInteractionsSuppressed(true);
                _cameraController.FocusOnLabFront(lab, _focusDistance, _focusDuration, OnFocusCompleted);
            }
        }

        private void SetWorldInteractionsSuppressed(bool suppressed)
        {
            // Repeated calls with true still re-enforce suppression, while repeated calls with
            // false do nothing.
            if (_worldInteractionsSuppressed == suppressed)
            {
                if (suppressed)
                    EnsureWorldInteractionsSuppressed();
                return;
            }

            _worldInteractionsSuppressed = suppressed;

            if (suppressed)
            {
                SuppressAllWorldCameras();
                ClearAllWorldInteractableOutlines();
                _worldSelection?.ClearSelection();
            }
            else
            {
                RestoreWorldCameras();
            }
        }

        /// <summary>
        /// Re-disables the snapshot cameras and the main world camera. With no snapshot, it takes a
        /// fresh one.
        /// </summary>
        private void EnsureWorldInteractionsSuppressed()
        {
            if (!_worldInteractionsSuppressed)
                return;

            if (_suppressedWorldCameras == null || _suppressedWorldCameras.Length == 0)
            {
                SuppressAllWorldCameras();
                return;
            }

            for (int i = 0; i < _suppressedWorldCameras.Length; i++)
                _suppressedWorldCameras[i]?.SetInteractionState(false);

            _worldCameraController?.SetInteractionState(false);
        }

        private void SuppressAllWorldCameras()
        {
            if (_worldCameraController == null)
                _worldCameraController = FindFirstObjectByType<CameraController>();

            // Only active cameras are collected, so a camera activated later is not in the
            // snapshot.
            CameraController[] cameras = FindObjectsByType<CameraController>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            _suppressedWorldCameras = cameras;

            for (int i = 0; i < cameras.Length; i++)
            {
                CameraController cam = cameras[i];
                if (cam == null)
                    continue;

                cam.SetInteractionState(false);
            }

            _worldCameraController?.SetInteractionState(false);
        }

        private void RestoreWorldCameras()
        {
            CameraController[] cameras = _suppressedWorldCameras;
            if (cameras == null || cameras.Length == 0)
                cameras = FindObjectsByType<CameraController>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

            for (int i = 0; i < cameras.Length; i++)
            {
                CameraController cam = cameras[i];
                if (cam == null)
                    continue;

                // While placement is active the cameras are left disabled. The snapshot is still
                // cleared below, so this method will not re-enable them later.
                if (!_placementActive)
                    cam.SetInteractionState(true);
            }

            if (_worldCameraController == null)
                _worldCameraController = FindFirstObjectByType<CameraController>();

            if (_worldCameraController != null && !_placementActive)
                _worldCameraController.SetInteractionState(true);

            _suppressedWorldCameras = null;
        }

        /// <summary>
        /// Calls OnHoverExit on every room, placed item, cradle and assignment target, so no world
        /// outline remains while lab interaction owns the cursor.
        /// </summary>
        private static void ClearAllWorldInteractableOutlines()
        {
            foreach (RoomView room in FindObjectsByType<RoomView>(FindObjectsSortMode.None))
                room?.OnHoverExit();

            foreach (PlacedItemView item in FindObjectsByType<PlacedItemView>(FindObjectsSortMode.None))
                item?.OnHoverExit();

            foreach (CradleView cradle in FindObjectsByType<CradleView>(FindObjectsSortMode.None))
                cradle?.OnHoverExit();

            foreach (EmployeeAssignmentTargetView target in FindObjectsByType<EmployeeAssignmentTargetView>(FindObjectsSortMode.None))
                target?.OnHoverExit();
        }

        /// <summary>
        /// Acts only while focusing, so a later OnFocusCompleted finds world mode and returns
        /// early.
        /// </summary>
        private void AbortFocusToWorld()
        {
            if (_mode != Mode.Focusing)
                return;

            _pendingFocusLab = null;
            _mode = Mode.World;
            SetLabHoverEnabled(true);
            SetWorldInteractionsSuppressed(false);
        }

        /// <summary>
        /// Passed to FocusOnLabFront as its completion callback. It does nothing if the focus was
        /// already aborted.
        /// </summary>
        private void OnFocusCompleted()
        {
            if (_mode != Mode.Focusing)
                return;

            LabInteractable lab = _pendingFocusLab;
            _pendingFocusLab = null;

            // Mutation labs open the mutation controller; every other kind opens the selection
            // controller. Without the matching controller, camera input is locked and this
            // component's own selection mode is entered with no callback.
            if (lab != null && lab.LabKind == LabKind.Mutation)
            {
                if (_mutationController != null)
                    _mutationController.Open();
                else
                {
                    _cameraController?.SetInputLocked(true);
                    EnterLabSelectionMode(null);
                }
                return;
            }

            if (_selectionController != null)
                _selectionController.Open();
            else
            {
                _cameraController?.SetInputLocked(true);
                EnterLabSelectionMode(null);
            }
        }

        private void UpdateLabSelectionMode(bool overUi)
        {
            // next is the nearest active colb under the cursor this frame; currentHover is the
            // colb hovered since the previous frame.
            ColbSelectable next = RaycastColb();
            ColbSelectable currentHover = _hoveredColb;

            if (Mouse.current.leftButton.wasPressedThisFrame)
            {
                ColbSelectable target = next;
                // If the ray misses this frame but the hovered colb is a mutation colb, the click
                // goes to that colb.
                if (target == null && currentHover != null && currentHover.GetComponent<LabMutationColb>() != null)
                    target = currentHover;

                if (target != null)
                {
                    bool isMutationColb = target.GetComponent<LabMutationColb>() != null;

                    // Mutation colbs take clicks even through blocking UI. Other colbs take them
                    // unless the pointer is over UI that IsPointerOverBlockingUi counts as
                    // blocking.
                    if (isMutationColb || !overUi || !IsPointerOverBlockingUi())
                    {
                        SelectColb(target);
                        // SelectColb forgets the hover on the selected colb without calling
                        // OnHoverExit, so SetHoveredColb(next) calls OnHoverEnter on it again.
                        if (next != null)
                            SetHoveredColb(next);
                        else if (!overUi)
                            ClearColbHover();

                        return;
                    }
                }
                else if (!overUi)
                {
                    ClearSelection();
                    _onColbSelected?.Invoke(null);
                }
            }

            // Over UI with no colb hit, hover is cleared. A colb hit behind UI still gets hovered.
            if (overUi && next == null)
            {
                ClearColbHover();
                return;
            }

            ClearWorldHover();
            SetHoveredColb(next);
        }

        /// <summary>
        /// Counts as blocking any hit that is under one of the lab list or gene picker controllers,
        /// under an object whose name starts with ExitButton or contains Confirm in any case, or
        /// inside an interactable Selectable.
        /// </summary>
        private bool IsPointerOverBlockingUi()
        {
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem == null || Mouse.current == null)
                return false;

            PointerEventData ped = new PointerEventData(eventSystem) { position = Mouse.current.position.ReadValue() };
            _uiRaycastHits.Clear();
            eventSystem.RaycastAll(ped, _uiRaycastHits);

            for (int i = 0; i < _uiRaycastHits.Count; i++)
            {
                GameObject go = _uiRaycastHits[i].gameObject;
                if (go == null)
                    continue;

                if (go.GetComponentInParent<LabMutationMonsterListController>() != null)
                    return true;

                if (go.GetComponentInParent<LabMutationEmployeeListController>() != null)
                    return true;

                if (go.GetComponentInParent<LabMonsterListController>() != null)
                    return true;

                if (go.GetComponentInParent<ColbGenePicker>() != null)
                    return true;

                // Walks from the hit object up through every ancestor, so a child of a matching
                // button also blocks.
                for (Transform t = go.transform; t != null; t = t.parent)
                {
                    string name = t.name;
                    if (name.StartsWith("ExitButton", System.StringComparison.Ordinal)
                        || name.IndexOf("Confirm", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }

                Selectable selectable = go.GetComponentInParent<Selectable>();
                if (selectable != null && selectable.IsInteractable())
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null as soon as any hit belongs to a room that can interact, so such a room
        /// anywhere along the ray wins over labs. Otherwise it returns the lab of the first
        /// matching hit in array order, which RaycastAll does not sort by distance.
        /// </summary>
        private LabInteractable RaycastLab()
        {
            var ray = _camera.ScreenPointToRay(Mouse.current.position.ReadValue());
            RaycastHit[] hits = Physics.RaycastAll(ray, Mathf.Infinity, _layerMask, QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0)
                return null;

            LabInteractable firstLab = null;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i].collider;
                if (c == null)
                    continue;

                RoomView room = c.GetComponentInParent<RoomView>();
                if (room != null && room.CanInteract)
                    return null;

                if (firstLab == null)
                    firstLab = c.GetComponentInParent<LabInteractable>();
            }

            return firstLab;
        }

        /// <summary>
        /// Unlike RaycastLab, picks the nearest hit by distance and skips colbs that are inactive
        /// or disabled. On equal distances the earlier hit is kept.
        /// </summary>
        private ColbSelectable RaycastColb()
        {
            var ray = _camera.ScreenPointToRay(Mouse.current.position.ReadValue());
            RaycastHit[] hits = Physics.RaycastAll(ray, Mathf.Infinity, _layerMask, QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0)
                return null;

            ColbSelectable best = null;
            float bestDistance = float.PositiveInfinity;

            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit hit = hits[i];
                var colb = hit.collider != null ? hit.collider.GetComponentInParent<ColbSelectable>() : null;
                if (colb == null || !colb.isActiveAndEnabled)
                    continue;

                if (hit.distance >= bestDistance)
                    continue;

                bestDistance = hit.distance;
                best = colb;
            }

            return best;
        }

        /// <summary>
        /// Swaps outlines only when the target changes, so calling this every frame with the same
        /// lab has no effect.
        /// </summary>
        private void SetHoveredLab(LabInteractable next)
        {
            if (_hoveredLab == next)
                return;
            _hoveredLab?.OnHoverExit();
            _hoveredLab = next;
            _hoveredLab?.OnHoverEnter();
        }

        private void ClearWorldHover() => SetHoveredLab(null);

        private void SetHoveredColb(ColbSelectable next)
        {
            if (_hoveredColb == next)
                return;
            _hoveredColb?.OnHoverExit();
            _hoveredColb = next;
            _hoveredColb?.OnHoverEnter();
        }

        private void ClearColbHover() => SetHoveredColb(null);

        /// <summary>
        /// Public reset of hover and selection outlines that does not invoke the selection
        /// callback.
        /// </summary>
        public void ClearCurrentSelection()
        {
            ClearColbHover();
            ClearSelection();
        }

        /// <summary>
        /// Clears the old colb's outline and the new one's, then invokes the callback with the new
        /// colb, which may be null.
        /// </summary>
        private void SelectColb(ColbSelectable colb)
        {
            if (_selectedColb != null && _selectedColb != colb)
                _selectedColb.ForceClearOutline();

            _selectedColb = colb;
            _selectedColb?.ForceClearOutline();
            if (_hoveredColb == colb)
                _hoveredColb = null;
            _onColbSelected?.Invoke(_selectedColb);
        }

        /// <summary>
        /// Does not invoke the callback; callers that must notify do so themselves.
        /// </summary>
        private void ClearSelection()
        {
            if (_selectedColb != null)
            {
                _selectedColb.ForceClearOutline();
                _selectedColb = null;
            }
        }
    }
}
