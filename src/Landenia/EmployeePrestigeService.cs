/*
 * Keeps the prestige total in step with the workforce by listening to the registry's add and
 * dismissal events. Each event looks up the role's prestige effect; a positive point value is
 * gained on add and lost on dismissal. The constructor subscribes, so Dispose must be called to
 * detach the handlers.
 */
using System;
using UnityEngine;

namespace Landenia
{
    public class EmployeePrestigeService : IDisposable
    {
        private readonly Prestige _prestige;
        private readonly EmployeeRegistry _employeeRegistry;

        public EmployeePrestigeService(Prestige prestige, EmployeeRegistry employeeRegistry)
        {
            _prestige = prestige;
            _employeeRegistry = employeeRegistry;

            // With no registry there is nothing to subscribe to, and Dispose skips on the same
            // condition.
            if (_employeeRegistry == null)
            {
                return;
            }

            _employeeRegistry.EmployeeAdded += OnEmployeeAdded;
            _employeeRegistry.EmployeeDismissed += OnEmployeeDismissed;
        }

        public void Dispose()
        {
            if (_employeeRegistry == null)
            {
                return;
            }

            _employeeRegistry.EmployeeAdded -= OnEmployeeAdded;
            _employeeRegistry.EmployeeDismissed -= OnEmployeeDismissed;
        }

        private void OnEmployeeAdded(Employee employee)
        {
            // A restored employee's prestige is already part of the loaded total.
            if (employee?.IsRestored == true || !TryGetPrestigePoints(employee, out int points))
            {
                return;
            }

            _prestige.Gain(points);
        }

        private void OnEmployeeDismissed(Employee employee)
        {
            if (!TryGetPrestigePoints(employee, out int points))
            {
                return;
            }

            // Restored employees also lose their points on dismissal, since those points are
            // already in the loaded total.
            _prestige.Lose(points);
        }

        private bool TryGetPrestigePoints(Employee employee, out int points)
        {
            points = 0;

            if (_prestige == null || employee?.RoleData == null)
            {
                return false;
            }

            if (!employee.RoleData.TryGetEffect(out EmployeePrestigeEffectData effect))
            {
                return false;
            }

            // Zero or negative points are ignored, so Gain and Lose only ever receive positive
            // amounts.
            if (effect.Points <= 0)
            {
                return false;
            }

            points = effect.Points;
            return true;
        }
    }
}
