/*
 * Counts how many employees of a role are assigned to rooms that can currently run processes,
 * across a fixed set of room grids. Grids that are null or cannot run are skipped, so their staff
 * are not counted.
 */
using UnityEngine;

namespace Landenia
{
    public class OperationalWorkforceService
    {
        private readonly RoomGrid[] _roomGrids;

        public OperationalWorkforceService(RoomGrid[] roomGrids)
        {
            _roomGrids = roomGrids;
        }

        public int GetOperationalEmployeeCount(EmployeeRoleData employeeRole)
        {
            if (employeeRole == null)
            {
                return 0;
            }

            if (_roomGrids == null)
            {
                return 0;
            }

            int operationalEmployeeCount = 0;

            foreach (RoomGrid roomGrid in _roomGrids)
            {
                if (roomGrid == null || !roomGrid.CanRunProcesses())
                {
                    continue;
                }

                Room room = roomGrid.Room;
                // Per-room counts are summed; two running rooms with 2 and 1 sellers give 3, while
                // a stopped room with 4 sellers adds nothing.
                operationalEmployeeCount += room.GetAssignedEmployeeCount(employeeRole);
            }

            return operationalEmployeeCount;
        }
    }
}
