/*
 * A scene component that exposes a roster to the rest of the game and relays the roster's add and
 * remove events as EmployeeAdded and EmployeeDismissed. Until Initialize supplies a roster, reads
 * return empty or zero and every operation returns false. Dismiss unassigns the employee from its
 * room before removing it from the roster, and reassigns it if the removal fails.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Landenia
{
    [DisallowMultipleComponent]
    public class EmployeeRegistry : MonoBehaviour
    {
        private static readonly IReadOnlyList<Employee> EmptyEmployees = Array.Empty<Employee>();

        private EmployeeRoster _employeeRoster;

        public event Action<Employee> EmployeeAdded;
        public event Action<Employee> EmployeeDismissed;

        /// <summary>
        /// A shared empty array stands in for a missing roster, so callers never receive null.
        /// </summary>
        public IReadOnlyList<Employee> Employees => _employeeRoster?.Employees ?? EmptyEmployees;
        public int Count => _employeeRoster?.Count ?? 0;
        public bool IsInitialized => _employeeRoster != null;

        public void Initialize(EmployeeRoster employeeRoster)
        {
            // Initializing again with the same roster does nothing, which avoids subscribing the
            // handlers twice.
            if (ReferenceEquals(_employeeRoster, employeeRoster))
            {
                return;
            }

            // Handlers come off the old roster first, so it stops raising this registry's events.
            UnsubscribeFromRoster();
            _employeeRoster = employeeRoster;
            SubscribeToRoster();
        }

        public bool Contains(Employee employee)
        {
            // Membership is answered by the roster's CanRemove, which is true exactly when a
            // non-null employee is in its list.
            return _employeeRoster != null && _employeeRoster.CanRemove(employee);
        }

        public int GetEmployeeCount(EmployeeRoleData roleData)
        {
            return _employeeRoster?.GetEmployeeCount(roleData) ?? 0;
        }

        public bool CanRemove(Employee employee)
        {
            if (!Contains(employee))
            {
                return false;
            }

            Room assignedRoom = employee.AssignedRoom;
            // An employee with no room can always be removed; otherwise the room must agree to
            // release it.
            return assignedRoom == null || assignedRoom.CanUnassignEmployee(employee);
        }

        public bool Dismiss(Employee employee)
        {
            if (!CanRemove(employee))
            {
                return false;
            }

            Room assignedRoom = employee.AssignedRoom;

            if (assignedRoom != null && !assignedRoom.TryUnassignEmployee(employee))
            {
                return false;
            }

            if (_employeeRoster.TryRemove(employee))
            {
                return true;
            }

            // Put the employee back in its room so a failed removal leaves it where it was.
            if (assignedRoom != null)
            {
                assignedRoom.TryAssignEmployee(employee);
            }

            return false;
        }

        private void OnDestroy()
        {
            // Detaches from the roster when the component is destroyed, because the roster is a
            // plain object that can outlive it.
            UnsubscribeFromRoster();
        }

        private void SubscribeToRoster()
        {
            if (_employeeRoster == null)
            {
                return;
            }

            _employeeRoster.EmployeeAdded += OnEmployeeAdded;
            _employeeRoster.EmployeeRemoved += OnEmployeeRemoved;
        }

        private void UnsubscribeFromRoster()
        {
            if (_employeeRoster == null)
            {
                return;
            }

            _employeeRoster.EmployeeAdded -= OnEmployeeAdded;
            _employeeRoster.EmployeeRemoved -= OnEmployeeRemoved;
        }

        private void OnEmployeeAdded(Employee employee)
        {
            EmployeeAdded?.Invoke(employee);
        }

        private void OnEmployeeRemoved(Employee employee)
        {
            EmployeeDismissed?.Invoke(employee);
        }
    }
}
