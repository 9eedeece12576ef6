using System;

namespace Landenia
{
    /// <summary>
    /// A hired employee: its role and the one room it works in. The link is set and cleared by
    /// Room, which updates this side first so both sides stay in step.
    /// </summary>
    public class Employee
    {
        public Employee(EmployeeRoleData roleData)
            : this(roleData, Guid.NewGuid().ToString("N"))
        {
        }

        /// <summary>
        /// Used when restoring a save, so the employee keeps the instance id it was saved with.
        /// </summary>
        public Employee(EmployeeRoleData roleData, string instanceId)
        {
            RoleData = roleData;
            InstanceId = instanceId;
        }

        public EmployeeRoleData RoleData { get; }
        public string InstanceId { get; }
        /// <summary>
        /// True for an employee brought back from a save, whose prestige the saved total already holds.
        /// </summary>
        public bool IsRestored { get; init; }
        public Room AssignedRoom { get; private set; }
        public bool IsAssigned => AssignedRoom != null;

        /// <summary>
        /// Refused when there is no room or the employee already works somewhere, the same room
        /// included.
        /// </summary>
        public bool TryAssignTo(Room room)
        {
            if (room == null || IsAssigned)
            {
                return false;
            }

            AssignedRoom = room;
            return true;
        }

        /// <summary>
        /// Only the room the employee is assigned to can release it.
        /// </summary>
        public bool TryUnassignFrom(Room room)
        {
            if (room == null || !ReferenceEquals(AssignedRoom, room))
            {
                return false;
            }

            AssignedRoom = null;
            return true;
        }
    }
}
