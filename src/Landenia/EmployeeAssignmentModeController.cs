/*
 * Runs a mode in which the player picks a room to hire an employee of a chosen role into.
 * StartAssignment checks that some room grid can take the role, locks the world so cameras hover
 * only assignment target views, and shows each grid's target view. When SelectionController
 * reports a target, hiring goes through EmployeeHiringService; success ends the mode and raises
 * EmployeeAssigned, while the cancel action ends it without hiring. Initialize must supply the
 * hiring service and grids first, since the checks return false without them. StopAssignment hides
 * the targets, clears all selections and unlocks the world, one frame later if the mode was
 * running.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Landenia
{
    public class EmployeeAssignmentModeController : MonoBehaviour
    {
        [SerializeField] private SelectionController _selectionController;
        [SerializeField] private CameraController _cameraController;
        [SerializeField] private InputActionReference _cancelAction;

        private EmployeeHiringService _employeeHiringService;
        private RoomGrid[] _roomGrids;

        private EmployeeRoleData _selectedRoleData;
        private Coroutine _unlockWorldRoutine;

        public bool IsActive { get; private set; }

        public event System.Action<bool> AssignmentActiveChanged;
        public event System.Action<Employee> EmployeeAssigned;

        private void OnValidate()
        {
            if (_selectionController == null)
                _selectionController = GetComponent<SelectionController>();

            if (_cameraController == null)
                _cameraController = GetComponent<CameraController>();
        }

        private void OnEnable()
        {
            // Assumes _selectionController is set; OnDisable removes the same handler.
            _selectionController.SelectionChanged += OnSelectionChanged;
        }

        private void OnDisable()
        {
            _selectionController.SelectionChanged -= OnSelectionChanged;
            // Ends any running mode so the world is not left locked while this component is off.
            StopAssignment();
        }

        private void Update()
        {
            if (!IsActive)
                return;

            if (_cancelAction == null || _cancelAction.action == null)
                return;

            if (_cancelAction.action.WasPressedThisFrame())
            {
                StopAssignment();
            }
        }

        public void Initialize(
            EmployeeHiringService employeeHiringService,
            RoomGrid[] roomGrids)
        {
            _employeeHiringService = employeeHiringService;
            _roomGrids = roomGrids;

            // The camera lookup falls back from this GameObject to the first one found in the
            // scene.
            if (_cameraController == null)
                _cameraController = GetComponent<CameraController>();

            if (_cameraController == null)
                _cameraController = FindFirstObjectByType<CameraController>();

            // Resets to an idle state: targets hidden, world unlocked, selections cleared.
            StopAssignment();
        }

        public bool CanStartAssignment(EmployeeRoleData roleData)
        {
            if (roleData == null)
                return false;

            if (_employeeHiringService == null)
                return false;

            if (_roomGrids == null)
                return false;

            foreach (RoomGrid roomGrid in _roomGrids)
            {
                if (roomGrid == null)
                    continue;

                // Passing true includes inactive children, so a target view that is currently
                // hidden still counts.
                var target = roomGrid.GetComponentInChildren<EmployeeAssignmentTargetView>(true);

                if (target == null)
                    continue;

                // One grid that can hire is enough; grids with no target view are skipped.
                if (_employeeHiringService.CanHireAndAssign(roleData, roomGrid))
                    return true;
            }

            return false;
        }

        public bool StartAssignment(EmployeeRoleData roleData)
        {
            if (!CanStartAssignment(roleData))
                return false;

            // Ends any earlier session first. If one was running, its unlock coroutine stays
            // scheduled, but the world is locked again below, and UnlockWorldNextFrame then sees
            // IsActive true and leaves it locked.
            StopAssignment();

            _selectedRoleData = roleData;
            IsActive = true;
            SetWorldLockedForAssignment(true);
            AssignmentActiveChanged?.Invoke(true);

            foreach (RoomGrid roomGrid in _roomGrids)
            {
                if (roomGrid == null)
                    continue;

                EmployeeAssignmentTargetView target =
                    roomGrid.GetComponentInChildren<EmployeeAssignmentTargetView>(true);

                if (target == null)
                    continue;

                bool canHire =
                    _employeeHiringService.CanHireAndAssign(_selectedRoleData, roomGrid);

                // Every target view is shown, along with whether its grid can hire the role.
                target.TryShow(canHire, 0f);
            }

            return true;
        }

        public void StopAssignment()
        {
            bool wasActive = IsActive;
            IsActive = false;
            // Any pending unlock from an earlier stop is cancelled before the unlock is decided
            // again below.
            if (_unlockWorldRoutine != null)
            {
                StopCoroutine(_unlockWorldRoutine);
                _unlockWorldRoutine = null;
            }

            if (_roomGrids != null)
            {
                foreach (RoomGrid roomGrid in _roomGrids)
                {
                    if (roomGrid == null)
                        continue;

                    EmployeeAssignmentTargetView target =
                        roomGrid.GetComponentInChildren<EmployeeAssignmentTargetView>(true);

                    if (target != null)
                        target.Hide(wasActive);
                }
            }

            _selectedRoleData = null;

            if (wasActive)
            {
                // The inactive event is raised only when a session actually ended, not on idle
                // calls such as the one in Initialize.
                AssignmentActiveChanged?.Invoke(false);
            }

            // Restore normal world interaction on the following frame so the same
            // click cannot select a worker behind this handler.
            if (wasActive && isActiveAndEnabled)
            {
                _unlockWorldRoutine = StartCoroutine(UnlockWorldNextFrame());
            }
            else
            {
                // Reached when no session ran, or when this component is not active and enabled
                // and so cannot run a coroutine.
                SetWorldLockedForAssignment(false);
            }

            // Runs on every stop, so no target stays selected.
            ClearAllSelections();
        }

        private static bool IsAssignmentTarget(IInteractable interactable)
        {
            return interactable is EmployeeAssignmentTargetView;
        }

        private void SetWorldLockedForAssignment(bool locked)
        {
            // When locked, cameras accept only EmployeeAssignmentTargetView; when unlocked, the
            // null filter accepts everything.
            System.Func<IInteractable, bool> filter =
                locked ? IsAssignmentTarget : null;

            foreach (CameraController camera in FindObjectsByType<CameraController>(
                FindObjectsInactive.Exclude,
                FindObjectsSortMode.None))
                camera?.SetInteractableFilter(filter);

            // Room views and access visuals are found including inactive ones, while cameras are
            // found only if active.
            foreach (RoomView roomView in FindObjectsByType<RoomView>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None))
                roomView?.SetWorldInteractable(!locked);

            foreach (RoomAccessVisual accessVisual in FindObjectsByType<RoomAccessVisual>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None))
                accessVisual?.SetRepairHoverAllowed(!locked);
        }

        private IEnumerator UnlockWorldNextFrame()
        {
            yield return null;
            _unlockWorldRoutine = null;

            // A new session started during the one-frame wait keeps the world locked.
            if (!IsActive)
                SetWorldLockedForAssignment(false);
        }

        private static void ClearAllSelections()
        {
            foreach (SelectionController selectionController in FindObjectsByType<SelectionController>(
                     FindObjectsInactive.Exclude,
                     FindObjectsSortMode.None))
            {
                selectionController?.ClearSelection();
            }
        }

        private void OnSelectionChanged(IInteractable interactable)
        {
            if (!IsActive)
                return;

            EmployeeAssignmentTargetView target = interactable as EmployeeAssignmentTargetView;

            // While the mode runs, any selection that is not a target view is ignored.
            if (target is null)
                return;

            RoomGrid roomGrid = target.RoomGrid;

            if (roomGrid == null)
                return;

            // A failed hire leaves the mode running, so another target can be picked.
            if (!_employeeHiringService.TryHireAndAssign(_selectedRoleData, roomGrid, out Employee employee))
                return;

            // Stopping before the event means handlers of EmployeeAssigned see IsActive false.
            StopAssignment();
            EmployeeAssigned?.Invoke(employee);
        }
    }
}
