/*
 * Places employee models at spawn points and remembers which point each spawned employee holds.
 * New hires get the first free matching point found in the scene, while restored employees are
 * matched by a point's runtime save id. In both cases the point is recorded only after it accepts
 * the employee. Registry dismissals despawn the employee automatically, Dispose detaches that
 * handler, and the recorded point lets a save read back the id used for restoring.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Landenia
{
    public class EmployeeVisualService : IDisposable
    {
        private readonly EmployeeRegistry _employeeRegistry;
        /// <summary>
        /// One point per employee; spawning an employee that is already in this map is refused.
        /// </summary>
        private readonly Dictionary<Employee, EmployeeSpawnPoint> _pointsByEmployee = new();

        public EmployeeVisualService(EmployeeRegistry employeeRegistry)
        {
            _employeeRegistry = employeeRegistry;

            if (_employeeRegistry != null)
            {
                _employeeRegistry.EmployeeDismissed += OnEmployeeDismissed;
            }
        }

        public bool CanSpawn(EmployeeRoleData roleData, RoomGrid roomGrid)
        {
            // Runs the same search as TrySpawn, so true means a point is free now, though it could
            // be taken before the spawn.
            return TryFindAvailablePoint(roleData, roomGrid, out _);
        }

        public bool TrySpawn(Employee employee, RoomGrid roomGrid)
        {
            if (employee == null || _pointsByEmployee.ContainsKey(employee))
            {
                return false;
            }

            if (!TryFindAvailablePoint(employee.RoleData, roomGrid, out EmployeeSpawnPoint point))
            {
                return false;
            }

            if (!point.TryOccupy(employee, roomGrid))
            {
                return false;
            }

            _pointsByEmployee.Add(employee, point);
            return true;
        }

        public bool TrySpawnAt(Employee employee, RoomGrid roomGrid, string runtimeSaveId)
        {
            if (employee == null || roomGrid == null || string.IsNullOrWhiteSpace(runtimeSaveId) || _pointsByEmployee.ContainsKey(employee))
            {
                return false;
            }

            // Every spawn point in the scene, inactive ones included, is searched on each call;
            // CanAccept then rejects the inactive ones.
            EmployeeSpawnPoint[] spawnPoints = UnityEngine.Object.FindObjectsByType<EmployeeSpawnPoint>(FindObjectsInactive.Include);

            for (int i = 0; i < spawnPoints.Length; i++)
            {
                EmployeeSpawnPoint spawnPoint = spawnPoints[i];

                // Points with another id, or points that cannot take this role in this grid, are
                // skipped, so only a free point with the exact id is used.
                if (spawnPoint == null || spawnPoint.RuntimeSaveId != runtimeSaveId || !spawnPoint.CanAccept(employee.RoleData, roomGrid))
                {
                    continue;
                }

                // A matching point that fails to occupy ends the search instead of trying another
                // point.
                if (!spawnPoint.TryOccupy(employee, roomGrid))
                {
                    return false;
                }

                _pointsByEmployee.Add(employee, spawnPoint);
                return true;
            }

            return false;
        }

        public bool TryGetSpawnPointId(Employee employee, out string runtimeSaveId)
        {
            runtimeSaveId = string.Empty;

            if (employee == null || !_pointsByEmployee.TryGetValue(employee, out EmployeeSpawnPoint point) || point == null)
            {
                return false;
            }

            runtimeSaveId = point.RuntimeSaveId;
            // A point with no resolvable runtime save id gives false, so that employee cannot be
            // placed back by id on restore.
            return !string.IsNullOrWhiteSpace(runtimeSaveId);
        }

        public bool TryDespawn(Employee employee)
        {
            // Removing the map entry first means a second despawn of the same employee returns
            // false.
            if (employee == null || !_pointsByEmployee.Remove(employee, out EmployeeSpawnPoint point))
            {
                return false;
            }

            // A destroyed point compares equal to null under Unity; its entry is already gone, so
            // this counts as despawned.
            if (point == null)
            {
                return true;
            }

            return point.TryRelease(employee);
        }

        public void Dispose()
        {
            if (_employeeRegistry != null)
            {
                _employeeRegistry.EmployeeDismissed -= OnEmployeeDismissed;
            }
        }

        private static bool TryFindAvailablePoint(
            EmployeeRoleData roleData,
            RoomGrid roomGrid,
            out EmployeeSpawnPoint availablePoint)
        {
            availablePoint = null;

            if (roleData == null || roleData.WorldPrefab == null || roomGrid == null)
            {
                return false;
            }

            EmployeeSpawnPoint[] spawnPoints = UnityEngine.Object.FindObjectsByType<EmployeeSpawnPoint>(FindObjectsInactive.Include);

            for (int i = 0; i < spawnPoints.Length; i++)
            {
                EmployeeSpawnPoint spawnPoint = spawnPoints[i];

                // The first acceptable point in the returned array wins; no sorting by distance or
                // id is applied here.
                if (spawnPoint == null || !spawnPoint.CanAccept(roleData, roomGrid))
                {
                    continue;
                }

                availablePoint = spawnPoint;
                return true;
            }

            return false;
        }

        private void OnEmployeeDismissed(Employee employee)
        {
            // The result is ignored: an employee with no recorded point is simply left alone.
            TryDespawn(employee);
        }
    }
}
