/*
 * Hires a new employee for a role into a room, or rebuilds one from saved ids, by chaining the
 * economy, assignment service, visual service and roster. Both paths run the same three steps in
 * order: assign to the room, spawn a model at a spawn point, then add to the roster. When a step
 * fails, the earlier steps are undone in reverse. Money is taken only after all three steps
 * succeed, so a failed hire costs nothing, and restoring never charges.
 */
using UnityEngine;

namespace Landenia
{
    public class EmployeeHiringService
    {
        private readonly Economy _economy;
        private readonly EmployeeRoster _employeeRoster;
        private readonly EmployeeAssignmentService _employeeAssignmentService;
        private readonly EmployeeVisualService _employeeVisualService;

        public EmployeeHiringService(
            Economy economy,
            EmployeeRoster employeeRoster,
            EmployeeAssignmentService employeeAssignmentService,
            EmployeeVisualService employeeVisualService)
        {
            _economy = economy;
            _employeeRoster = employeeRoster;
            _employeeAssignmentService = employeeAssignmentService;
            _employeeVisualService = employeeVisualService;
        }

        public bool CanHireAndAssign(EmployeeRoleData roleData, RoomGrid roomGrid)
        {
            if (roleData == null)
            {
                return false;
            }

            if (_economy == null)
            {
                return false;
            }

            if (_employeeRoster == null)
            {
                return false;
            }

            if (_employeeAssignmentService == null)
            {
                return false;
            }

            if (_employeeVisualService == null)
            {
                return false;
            }

            double hireCost = roleData.HireCost;

            // Every comparison with NaN is false, so a NaN cost would slip past the checks below;
            // non-finite costs are therefore rejected first.
            if (double.IsNaN(hireCost) || double.IsInfinity(hireCost))
            {
                return false;
            }

            if (hireCost < 0.0)
            {
                return false;
            }

            // Money must cover the full cost; with 100 money, a cost of 100 passes and a cost of
            // 100.5 fails.
            if (_economy.Money < hireCost)
            {
                return false;
            }

            if (!_employeeAssignmentService.CanAssign(roleData, roomGrid))
            {
                return false;
            }

            return _employeeVisualService.CanSpawn(roleData, roomGrid);
        }

        /// <summary>
        /// employee stays null on every failure path, so callers receive an employee only when true
        /// is returned.
        /// </summary>
        public bool TryHireAndAssign(EmployeeRoleData roleData, RoomGrid roomGrid, out Employee employee)
        {
            employee = null;

            if (!CanHireAndAssign(roleData, roomGrid))
            {
                return false;
            }

            double hireCost = roleData.HireCost;
            // The object is created only after the checks pass, but TryAssign and TrySpawn repeat
            // their own checks and can still fail.
            Employee hiredEmployee = new Employee(roleData);

            if (!_employeeAssignmentService.TryAssign(hiredEmployee, roomGrid))
            {
                return false;
            }

            if (!_employeeVisualService.TrySpawn(hiredEmployee, roomGrid))
            {
                // Undo the room assignment so the room does not count an employee who has no
                // model.
                _employeeAssignmentService.TryUnassign(hiredEmployee, roomGrid);
                return false;
            }

            if (!_employeeRoster.TryAdd(hiredEmployee))
            {
                // Undo in reverse order: remove the model first, then the room assignment.
                _employeeVisualService.TryDespawn(hiredEmployee);
                _employeeAssignmentService.TryUnassign(hiredEmployee, roomGrid);
                return false;
            }

            // Payment comes last, after the roster add, so no rollback ever has to refund money.
            _economy.Pay(hireCost);

            employee = hiredEmployee;
            return true;
        }

        /// <summary>
        /// spawnPointId is matched against a spawn point's runtime save id, so the employee returns
        /// to the saved spot instead of the first free one.
        /// </summary>
        public bool TryRestoreAndAssign(EmployeeRoleData roleData, RoomGrid roomGrid, string spawnPointId, string employeeInstanceId, out Employee employee)
        {
            employee = null;

            // Unlike hiring, no cost or economy check applies; only the role, grid, ids and
            // collaborators must be present.
            if (roleData == null || roomGrid == null || string.IsNullOrWhiteSpace(spawnPointId) || string.IsNullOrWhiteSpace(employeeInstanceId))
            {
                return false;
            }

            if (_employeeRoster == null || _employeeAssignmentService == null || _employeeVisualService == null)
            {
                return false;
            }

            // IsRestored tells the prestige listener to skip this employee when the roster add
            // fires.
            Employee restoredEmployee = new Employee(roleData, employeeInstanceId) { IsRestored = true };

            if (!_employeeAssignmentService.TryAssign(restoredEmployee, roomGrid))
            {
                return false;
            }

            if (!_employeeVisualService.TrySpawnAt(restoredEmployee, roomGrid, spawnPointId))
            {
                _employeeAssignmentService.TryUnassign(restoredEmployee, roomGrid);
                return false;
            }

            if (!_employeeRoster.TryAdd(restoredEmployee))
            {
                _employeeVisualService.TryDespawn(restoredEmployee);
                _employeeAssignmentService.TryUnassign(restoredEmployee, roomGrid);
                return false;
            }

            employee = restoredEmployee;
            return true;
        }
    }
}
