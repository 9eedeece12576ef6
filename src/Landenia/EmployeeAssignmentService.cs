/*
 * Decides whether an employee may be placed in or taken out of the room behind a grid, and carries
 * out the move by handing it to that room. Each Try method first runs its matching Can check and
 * calls the room only after it passes, so a missing grid, room or role data gives false instead of
 * a null dereference. The role-only overload lets callers test a room before any employee object
 * exists.
 */
using UnityEngine;

namespace Landenia
{
    public class EmployeeAssignmentService
    {
        public bool CanAssign(Employee employee, RoomGrid roomGrid)
        {
            if (employee == null)
            {
                return false;
            }

            if (employee.IsAssigned)
            {
                return false;
            }

            // The role overload also rejects a null grid or room, so the direct roomGrid.Room call
            // below is reached only after both are known to exist.
            if (!CanAssign(employee.RoleData, roomGrid))
            {
                return false;
            }

            return roomGrid.Room.CanAssignEmployee(employee);
        }

        public bool CanAssign(EmployeeRoleData roleData, RoomGrid roomGrid)
        {
            if (roleData == null)
            {
                return false;
            }

            if (roomGrid == null)
            {
                return false;
            }

            Room room = roomGrid.Room;

            if (room == null)
            {
                return false;
            }

            if (!room.IsOpen)
            {
                return false;
            }

            if (room.RoomData == null)
            {
                return false;
            }

            // The room's data must list this role; the matched entry itself is discarded.
            if (!room.RoomData.TryGetEmployeeData(roleData, out _))
            {
                return false;
            }

            // The room is full once its assigned count reaches the grid's workplace count; with 3
            // workplaces, 3 assigned fails and 2 assigned passes.
            if (roomGrid.GetWorkplaceCount() <= room.AssignedEmployeeCount)
            {
                return false;
            }

            return true;
        }

        public bool TryAssign(Employee employee, RoomGrid roomGrid)
        {
            if (!CanAssign(employee, roomGrid))
            {
                return false;
            }

            // CanAssign has already checked the grid and room for null, so this dereference is
            // reached only when both exist.
            return roomGrid.Room.TryAssignEmployee(employee);
        }

        public bool CanUnassign(Employee employee, RoomGrid roomGrid)
        {
            if (employee == null)
            {
                return false;
            }

            if (roomGrid == null)
            {
                return false;
            }

            Room room = roomGrid.Room;

            if (room == null)
            {
                return false;
            }

            return room.CanUnassignEmployee(employee);
        }

        public bool TryUnassign(Employee employee, RoomGrid roomGrid)
        {
            if (!CanUnassign(employee, roomGrid))
            {
                return false;
            }

            return roomGrid.Room.TryUnassignEmployee(employee);
        }
    }
}
