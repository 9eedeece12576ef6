/*
 * Tracks a room's access state and the employees assigned to it. TryUnlockForRepair and TryOpen
 * move the state forward one step, from locked by progression to available for repair to open, and
 * each refuses any other starting state. RestoreAccessState sets any state directly. Employees can
 * be assigned only while the room is open. Each assignment and unassignment is mirrored on the
 * employee through TryAssignTo and TryUnassignFrom, so the room's list and the employee's own
 * record stay in agreement. HasRequiredEmployees compares per-role counts with the minimums in the
 * room data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Landenia
{
    /// <summary>
    /// Доменная сущность комнаты.
    /// </summary>
    public class Room
    {
        /// <summary>
        /// Kept in assignment order. An employee appears at most once, because CanAssignEmployee
        /// rejects duplicates and employees already assigned to another room.
        /// </summary>
        private readonly List<Employee> _assignedEmployees = new();

        private readonly RoomData _roomData;

        public Room(RoomData roomData, RoomAccessState roomState)
        {
            _roomData = roomData;
            AccessState = roomState;
        }

        public RoomData RoomData => _roomData;
        public RoomAccessState AccessState { get; private set; }

        public bool IsOpen => AccessState == RoomAccessState.Open;
        public bool CanRepair => AccessState == RoomAccessState.AvailableForRepair;

        public int AssignedEmployeeCount => _assignedEmployees.Count;

        public event Action AccessStateChanged;
        public event Action Opened;

        public bool TryUnlockForRepair()
        {
            if (AccessState != RoomAccessState.LockedByProgression)
            {
                return false;
            }

            AccessState = RoomAccessState.AvailableForRepair;
            AccessStateChanged?.Invoke();
            return true;
        }

        public bool TryOpen()
        {
            if (AccessState != RoomAccessState.AvailableForRepair)

            {
                return false;
            }

            AccessState = RoomAccessState.Open;
            // Opened fires before AccessStateChanged, and both run after the state is already
            // Open.
            Opened?.Invoke();
            AccessStateChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// No transition rule is checked and Opened is not raised, even when restoring Open.
        /// AccessStateChanged fires even if the state did not change.
        /// </summary>
        public void RestoreAccessState(RoomAccessState accessState)
        {
            AccessState = accessState;
            AccessStateChanged?.Invoke();
        }


        /// <summary>
        /// Only assignment needs an open room. Unassignment does not, so employees can still be
        /// removed after RestoreAccessState closes the room.
        /// </summary>
        public bool CanAssignEmployee(Employee employee)
        {
            if (!IsOpen)
            {
                return false;
            }

            if (employee == null)
            {
                return false;
            }

            if (employee.RoleData == null)
            {
                return false;
            }

            if (employee.IsAssigned)
            {
                return false;
            }

            if (_assignedEmployees.Contains(employee))
            {
                return false;
            }

            return true;
        }

        public bool TryAssignEmployee(Employee employee)
        {
            if (!CanAssignEmployee(employee))
            {
                return false;
            }

            // The employee records the room first. The room's list is updated only after the
            // employee accepts.
            if (!employee.TryAssignTo(this))
            {
                return false;
            }

            _assignedEmployees.Add(employee);
            return true;
        }

        public bool CanUnassignEmployee(Employee employee)
        {
            if (employee == null)
            {
                return false;
            }

            if (!_assignedEmployees.Contains(employee))
            {
                return false;
            }

            if (!ReferenceEquals(employee.AssignedRoom, this))
            {
                return false;
            }

            return true;
        }

        public bool TryUnassignEmployee(Employee employee)
        {
            if (!CanUnassignEmployee(employee))
            {
                return false;
            }

            if (!_assignedEmployees.Remove(employee))
            {
                return false;
            }

            // If the employee refuses, it is added back so the list still matches the employee's
            // AssignedRoom. It is appended at the end, so list order changes.
            if (!employee.TryUnassignFrom(this))
            {
                _assignedEmployees.Add(employee);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Matches role data by ==. A null role counts as 0.
        /// </summary>
        public int GetAssignedEmployeeCount(EmployeeRoleData employeeRoleData)
        {
            if (employeeRoleData == null)
            {
                return 0;
            }

            int count = 0;
            foreach (var employee in _assignedEmployees)
            {
                if (employee.RoleData == employeeRoleData)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Example: a requirement of two of one role with one such employee assigned gives false. A
        /// null requirement list or a null entry gives false, while an empty list gives true for an
        /// open room.
        /// </summary>
        public bool HasRequiredEmployees()
        {
            if (!IsOpen)
            {
                return false;
            }

            if (_roomData == null)
            {
                return false;
            }

            IReadOnlyList<RoomEmployeeData> roomEmployeeDatas = _roomData.RoomEmployeeDatas;
            if (roomEmployeeDatas == null)
            {
                return false;
            }

            foreach (var roomEmployeeData in roomEmployeeDatas)
            {
                if (roomEmployeeData == null)
                {
                    return false;
                }

                if (roomEmployeeData.EmployeeRoleData == null)
                {
                    return false;
                }

                if (GetAssignedEmployeeCount(roomEmployeeData.EmployeeRoleData) < roomEmployeeData.MinimalEmployeeCount)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
