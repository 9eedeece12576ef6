/*
 * A marker in a room or on a placed item where one employee's model appears. It accepts only its
 * listed roles, refuses when already occupied, and requires that it belongs to the requested room
 * grid, found through its parent item or directly. Occupying instantiates the role's prefab as its
 * child and records the employee; releasing destroys that instance and clears both fields. Its
 * runtime save id combines its local id with the parent item's or room's instance id, so a saved
 * employee can be put back at the same point.
 */
using UnityEngine;

namespace Landenia
{
    [DisallowMultipleComponent]
    public class EmployeeSpawnPoint : MonoBehaviour
    {
        [SerializeField]
        private EmployeeRoleData _allowedRole;
        [SerializeField]
        private EmployeeRoleData[] _additionalAllowedRoles;
        /// <summary>
        /// Hidden from the inspector; RuntimeSaveId is empty whenever this is blank.
        /// </summary>
        [SerializeField, HideInInspector]
        private string _localSaveId;

        private Employee _employee;
        /// <summary>
        /// The spawned model, kept so TryRelease can destroy it.
        /// </summary>
        private GameObject _employeeView;

        public EmployeeRoleData AllowedRole => _allowedRole;
        public string LocalSaveId => _localSaveId;
        public bool HasLocalSaveId => !string.IsNullOrWhiteSpace(_localSaveId);
        public Employee Employee => _employee;
        public bool IsOccupied => _employee != null;

        public string RuntimeSaveId
        {
            get
            {
                if (!HasLocalSaveId)
                {
                    return string.Empty;
                }

                // A parent placed item takes priority over the room, so a point on furniture is
                // keyed by the item's id even when it sits inside a room.
                PlacedItem placedItem = GetComponentInParent<PlacedItem>();

                if (placedItem != null && !string.IsNullOrWhiteSpace(placedItem.SaveInstanceId))
                {
                    return BuildItemRuntimeSaveId(placedItem.SaveInstanceId, _localSaveId);
                }

                RoomGrid roomGrid = GetComponentInParent<RoomGrid>();

                if (roomGrid != null && !string.IsNullOrWhiteSpace(roomGrid.SaveInstanceId))
                {
                    return BuildRoomRuntimeSaveId(roomGrid.SaveInstanceId, _localSaveId);
                }

                // With no id from either parent, the point cannot be saved or found on restore.
                return string.Empty;
            }
        }

        /// <summary>
        /// The prefix keeps an item id from matching a room id with the same text; item id a1 with
        /// local id p1 gives item:a1:p1, and a room gives room:a1:p1.
        /// </summary>
        public static string BuildItemRuntimeSaveId(string itemInstanceId, string localSaveId)
        {
            return $"item:{itemInstanceId}:{localSaveId}";
        }

        public static string BuildRoomRuntimeSaveId(string roomInstanceId, string localSaveId)
        {
            return $"room:{roomInstanceId}:{localSaveId}";
        }

        public bool CanAccept(EmployeeRoleData roleData, RoomGrid targetRoomGrid)
        {
            // Inactive or disabled points are refused, even though the scene searches include
            // inactive objects.
            if (!isActiveAndEnabled)
            {
                return false;
            }

            if (IsOccupied)
            {
                return false;
            }

            if (!AcceptsRole(roleData))
            {
                return false;
            }

            // Without a prefab, TryOccupy would have nothing to instantiate.
            if (roleData.WorldPrefab == null)
            {
                return false;
            }

            // A point matches only the grid it resolves to, whether that grid comes from its
            // parent item or its parent room.
            return ResolveRoomGrid() == targetRoomGrid;
        }

        public bool AcceptsRole(EmployeeRoleData roleData)
        {
            if (roleData == null)
            {
                return false;
            }

            // The primary role is tested first; the extra list may be null, and is then ignored.
            if (roleData == _allowedRole)
            {
                return true;
            }

            if (_additionalAllowedRoles == null)
            {
                return false;
            }

            for (int i = 0; i < _additionalAllowedRoles.Length; i++)
            {
                if (_additionalAllowedRoles[i] == roleData)
                {
                    return true;
                }
            }

            return false;
        }

        internal bool TryOccupy(Employee employee, RoomGrid targetRoomGrid)
        {
            if (employee == null || !CanAccept(employee.RoleData, targetRoomGrid))
            {
                return false;
            }

            // The model is created as a child with worldPositionStays false, so it follows the
            // point's transform.
            _employeeView = Instantiate(
                employee.RoleData.WorldPrefab,
                transform,
                false);

            if (_employeeView == null)
            {
                return false;
            }

            // Resets the local pose so the model sits exactly on the point and faces its forward
            // direction.
            _employeeView.transform.SetLocalPositionAndRotation(
                Vector3.zero,
                Quaternion.identity);

            // The employee is recorded only after the model exists, so IsOccupied stays false if
            // instantiation fails.
            _employee = employee;
            return true;
        }

        internal bool TryRelease(Employee employee)
        {
            // Only the current occupant can release the point.
            if (employee == null || _employee != employee)
            {
                return false;
            }

            if (_employeeView != null)
            {
                Destroy(_employeeView);
            }

            _employeeView = null;
            _employee = null;
            return true;
        }

        private RoomGrid ResolveRoomGrid()
        {
            PlacedItem placedItem = GetComponentInParent<PlacedItem>();

            if (placedItem != null)
            {
                // An item without data gives no grid, so CanAccept refuses points on it.
                if (placedItem.Data == null)
                {
                    return null;
                }

                return placedItem.RoomGrid;
            }

            return GetComponentInParent<RoomGrid>();
        }

        private void OnDrawGizmos()
        {
            // Red marks an occupied point and green a free one; the line shows the point's forward
            // direction.
            Gizmos.color = IsOccupied ? Color.red : Color.green;
            Gizmos.DrawWireSphere(transform.position, 0.2f);
            Gizmos.DrawLine(
                transform.position,
                transform.position + transform.forward * 0.6f);
        }
    }
}
