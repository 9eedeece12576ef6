/*
 * Holds the list of hired employees and announces each addition and removal through events. An
 * employee without role data, or one already in the list, is refused. Events fire after the list
 * has changed, so handlers see the updated Count.
 */
using System;
using System.Collections.Generic;

namespace Landenia
{
    public class EmployeeRoster
    {
        private readonly List<Employee> _employees = new();

        public event Action<Employee> EmployeeAdded;
        public event Action<Employee> EmployeeRemoved;

        public IReadOnlyList<Employee> Employees => _employees;
        public int Count => _employees.Count;

        public bool CanAdd(Employee employee)
        {
            if (employee == null)
            {
                return false;
            }

            if (employee.RoleData == null)
            {
                return false;
            }

            // Duplicates are found with List.Contains, which scans the whole list on every check.
            return !_employees.Contains(employee);
        }

        public bool TryAdd(Employee employee)
        {
            if (!CanAdd(employee))
            {
                return false;
            }

            _employees.Add(employee);
            // Raised after the add, so handlers such as the registry relay see the employee in
            // Employees.
            EmployeeAdded?.Invoke(employee);
            return true;
        }

        public bool CanRemove(Employee employee)
        {
            if (employee == null)
            {
                return false;
            }

            return _employees.Contains(employee);
        }

        public bool TryRemove(Employee employee)
        {
            if (!CanRemove(employee))
            {
                return false;
            }

            // Even after the Contains check, the event is raised only if Remove actually took an
            // entry out.
            if (!_employees.Remove(employee))
            {
                return false;
            }

            EmployeeRemoved?.Invoke(employee);
            return true;
        }

        public int GetEmployeeCount(EmployeeRoleData roleData)
        {
            if (roleData == null)
            {
                return 0;
            }

            int count = 0;

            foreach (Employee employee in _employees)
            {
                // Counts employees whose role equals the given one; two sellers and one stockman
                // give 2 for the seller role.
                if (employee.RoleData == roleData)
                {
                    count++;
                }
            }

            return count;
        }
    }
}
