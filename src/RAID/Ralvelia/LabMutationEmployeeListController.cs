/*
 * Shows the victim picker for a mutation flask. It fills rows from the employee registry's roster,
 * leaving out geneticists, and shows no candidates at all while no geneticist is working. A click
 * checks the employee again, then hides the list, clears the lab selection and hands the employee
 * to the mutation controller, which is then notified. Handlers on the registry's dismissed and
 * added events keep the assigned victim and the open list in step with the roster. The
 * subscription is remembered by the registry it was made on, so it is not made twice and is
 * removed from that same registry on disable.
 */
using System.Collections.Generic;
using Landenia;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Список сотрудников для колбы жертвы. Генетики в жертвы не годятся, и без работающего
    /// генетика жертву выбрать нельзя.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LabMutationEmployeeListController : LabMutationListController
    {
        [SerializeField] private GameManager _gameManager;
        [SerializeField] private EmployeeRegistry _registry;
        [Tooltip("Роль генетика: нужен хотя бы один работающий, сам в жертвы не предлагается.")]
        [SerializeField] private EmployeeRoleData _geneticistRole;

        /// <summary>
        /// The registry the handlers are attached to, kept apart from _registry so unsubscribing
        /// reaches the object actually subscribed; null while nothing is attached.
        /// </summary>
        private EmployeeRegistry _subscribedRegistry;
        private readonly List<Employee> _candidates = new List<Employee>();
        /// <summary>
        /// Running per-role counters for DescribeEmployee, cleared before each row pass so
        /// numbering restarts for every rebuild.
        /// </summary>
        private readonly Dictionary<EmployeeRoleData, int> _roleNumbers = new Dictionary<EmployeeRoleData, int>();

        protected override string CanvasName => "MutationEmployeeListCanvas";
        protected override string PanelName => "MutationEmployeeListPanel";
        protected override string Title => "ВЫБЕРИ ЖЕРТВУ";

        /// <summary>Right of the screen; the monster list opens on the left.</summary>
        protected override bool OpensOnRight => true;

        private void OnEnable()
        {
            ResolveData();
            SubscribeRegistry();
        }

        protected override void OnDisable()
        {
            UnsubscribeRegistry();
            base.OnDisable();
        }

        protected override void OnShowing()
        {
            // Subscribes again here because OnEnable may have run before the registry was found;
            // ShowFor resolves the data just before calling this.
            SubscribeRegistry();
        }

        private void OnEmployeeClicked(Employee employee)
        {
            // A null Target means the list is already hidden; under the edit lock the flask must
            // not change.
            if (Target == null || employee == null || Mutation == null || Mutation.IsEditLocked)
                return;
            // The roster may have changed since the list was built.
            if (!IsEligibleVictim(employee))
            {
                // The flask is left as it was and the list is redrawn, so the refused employee now
                // shows as busy or is gone.
                Rebuild();
                return;
            }

            ForceHide();
            Interaction?.ClearCurrentSelection();
            Mutation.AssignVictim(employee);
            // Notified only after the victim is set, so listeners see the new assignment.
            Mutation.NotifyAssignmentsChanged();
        }

        private void OnClearClicked()
        {
            if (Target == null || Mutation == null || Mutation.IsEditLocked)
                return;

            ForceHide();
            Interaction?.ClearCurrentSelection();
            Mutation.ClearVictim();
            Mutation.NotifyAssignmentsChanged();
        }

        private void OnEmployeeDismissed(Employee employee)
        {
            // A victim that left the roster some other way (fired, or consumed by the lever) no
            // longer fills the flask.
            if (Mutation != null && employee != null && Mutation.AssignedVictim == employee)
            {
                Mutation.ClearVictim();
                Mutation.NotifyAssignmentsChanged();
            }

            // Rebuild needs the built panel, and IsVisible is true only once it exists.
            if (IsVisible)
                Rebuild();
        }

        private void OnEmployeeAdded(Employee employee)
        {
            if (IsVisible)
                Rebuild();
        }

        protected override int BuildRows()
        {
            int rows = 0;
            Employee assigned = Mutation != null ? Mutation.AssignedVictim : null;
            // An assigned victim gets a clear row at the top and a check mark on its own row.
            if (assigned != null)
                LabPanelUi.CreateRow(Content, "Clear", rows++, RowHeight, "Убрать жертву", "Note", string.Empty,
                    UiChrome.InkMuted, OnClearClicked, null);

            // Without a working geneticist, only the hint follows the clear row, so no victim can
            // be picked but the current one can still be removed.
            if (!HasOperationalGeneticist())
            {
                LabPanelUi.CreateEmptyHint(Content, "Нужен работающий генетик", rows++, RowHeight);
            }
            else
            {
                CollectCandidates();
                if (_candidates.Count == 0)
                    LabPanelUi.CreateEmptyHint(Content, "Нет сотрудников для жертвы", rows++, RowHeight);

                _roleNumbers.Clear();
                for (int i = 0; i < _candidates.Count; i++)
                {
                    Employee employee = _candidates[i];
                    string label = DescribeEmployee(employee);
                    if (employee == assigned)
                        label = "✓ " + label;
                    // Only employees the registry can remove are clickable; the others show
                    // "занят" in the danger colour. With no registry, every row is disabled.
                    bool free = _registry != null && _registry.CanRemove(employee);
                    // The lambda captures the loop-local employee, so each row passes its own
                    // employee to the click handler.
                    Button button = LabPanelUi.CreateRow(Content, "Employee_" + i, rows++, RowHeight, label, "Note",
                        free ? DescribeRoom(employee) : "занят", free ? UiChrome.InkMuted : UiChrome.Danger,
                        () => OnEmployeeClicked(employee), employee.RoleData != null ? employee.RoleData.Portrait : null);
                    button.interactable = free;
                }
            }

            return rows;
        }

        private void CollectCandidates()
        {
            _candidates.Clear();
            if (_registry == null)
                return;

            IReadOnlyList<Employee> employees = _registry.Employees;
            for (int i = 0; i < employees.Count; i++)
            {
                Employee employee = employees[i];
                // Null entries are skipped and roster order is kept, which sets the role
                // numbering.
                if (employee != null && !IsGeneticist(employee))
                    _candidates.Add(employee);
            }
        }

        private bool IsEligibleVictim(Employee employee)
        {
            // Repeats at click time every check the row was built with, plus the geneticist
            // requirement.
            return employee != null
                && !IsGeneticist(employee)
                && HasOperationalGeneticist()
                && _registry != null
                && _registry.CanRemove(employee);
        }

        private bool IsGeneticist(Employee employee)
        {
            // With no role configured nobody counts as a geneticist, so the whole roster is
            // offered.
            return _geneticistRole != null && employee.RoleData == _geneticistRole;
        }

        /// <summary>
        /// Without a configured role there is nothing to require, so the check passes.
        /// </summary>
        private bool HasOperationalGeneticist()
        {
            if (_geneticistRole == null)
                return true;

            OperationalWorkforceService workforce = _gameManager != null ? _gameManager.OperationalWorkforceService : null;
            // A missing game manager or workforce service counts as no working geneticist.
            return workforce != null && workforce.GetOperationalEmployeeCount(_geneticistRole) > 0;
        }

        /// <summary>"Кладовщик №2": roles are numbered in roster order.</summary>
        private string DescribeEmployee(Employee employee)
        {
            EmployeeRoleData role = employee.RoleData;
            string roleName = role != null && !string.IsNullOrWhiteSpace(role.DisplayName) ? role.DisplayName : "Сотрудник";
            int number = 1;
            if (role != null)
            {
                // TryGetValue leaves 0 on a role's first appearance, so it becomes 1. Candidates
                // with roles A, B, A get A №1, B №1, A №2. An employee with no role is always
                // "Сотрудник №1".
                _roleNumbers.TryGetValue(role, out number);
                number++;
                _roleNumbers[role] = number;
            }

            return roleName + " №" + number;
        }

        private static string DescribeRoom(Employee employee)
        {
            Room room = employee.AssignedRoom;
            if (room == null)
                return "без комнаты";
            RoomTypeData type = room.RoomData != null ? room.RoomData.RoomType : null;
            // Falls back to "в комнате" when the room has no type or its type has no display name.
            return type != null && !string.IsNullOrWhiteSpace(type.DisplayName) ? type.DisplayName : "в комнате";
        }

        private void SubscribeRegistry()
        {
            // Returns early when there is no registry or it is already the subscribed one, so
            // handlers are never attached twice.
            if (_registry == null || _subscribedRegistry == _registry)
                return;

            UnsubscribeRegistry();
            _registry.EmployeeDismissed += OnEmployeeDismissed;
            _registry.EmployeeAdded += OnEmployeeAdded;
            _subscribedRegistry = _registry;
        }

        private void UnsubscribeRegistry()
        {
            if (_subscribedRegistry != null)
            {
                _subscribedRegistry.EmployeeDismissed -= OnEmployeeDismissed;
                _subscribedRegistry.EmployeeAdded -= OnEmployeeAdded;
            }

            _subscribedRegistry = null;
        }

        protected override void ResolveData()
        {
            base.ResolveData();
            if (_gameManager == null)
                _gameManager = FindFirstObjectByType<GameManager>();
            // The game manager's registry is preferred; otherwise any registry in the scene is
            // used.
            if (_registry == null)
                _registry = _gameManager != null && _gameManager.EmployeeRegistry != null
                    ? _gameManager.EmployeeRegistry
                    : FindFirstObjectByType<EmployeeRegistry>();
        }
    }
}
