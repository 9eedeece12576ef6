/*
 * Spreads the operational stockmen reported by ShipmentRateService over registered warehouse
 * processes and advances their monster transfers over game time. Per-process state (assigned
 * count, fractional progress, suppression flag) lives in a dictionary keyed by process, next to a
 * list that keeps registration order. Tick drops finished processes, rebalances stockmen, turns
 * elapsed time into transfers, then drops finished processes again and raises ProcessCompleted for
 * each. Player actions adjust one process and mostly lean on AllocateStockmen to rebalance the
 * rest. Allocation ranks processes by higher Priority first, then lower QueueIndex, then ordinal
 * Id.
 */
using System;
using System.Collections.Generic;

namespace Landenia
{
    public class WarehouseLogisticsService
    {
        public event Action Changed;
        public event Action<IWarehouseProcess> ProcessCompleted;

        public IReadOnlyList<IWarehouseProcess> Processes => _processes;
        /// <summary>
        /// Read through the rate service on every access; a missing service counts as zero.
        /// </summary>
        public int OperationalStockmanCount => GetAvailableStockmanCount();
        public int AssignedStockmanCount => GetAssignedStockmanTotal();
        /// <summary>
        /// Clamped because the assigned total can exceed the pool, for example after
        /// TryRestoreProcessState or when the service's count drops between allocations.
        /// </summary>
        public int FreeStockmanCount => Math.Max(0, OperationalStockmanCount - AssignedStockmanCount);

        private readonly List<IWarehouseProcess> _processes = new();
        /// <summary>
        /// Membership is decided by this dictionary; _processes keeps the same processes in
        /// registration order for normalization and removal.
        /// </summary>
        private readonly Dictionary<IWarehouseProcess, ProcessState> _states = new();
        /// <summary>
        /// Scratch list refilled by BuildOrderedProcessList with only incomplete, assignable
        /// processes in ranked order.
        /// </summary>
        private readonly List<IWarehouseProcess> _orderedProcesses = new();
        /// <summary>
        /// Cleared at the start of each RemoveFinishedProcesses and reused across calls.
        /// </summary>
        private readonly List<IWarehouseProcess> _completedProcesses = new();
        private readonly ShipmentRateService _shipmentRateService;

        public WarehouseLogisticsService(ShipmentRateService shipmentRateService)
        {
            _shipmentRateService = shipmentRateService;
        }

        public bool TryRegisterProcess(IWarehouseProcess process)
        {
            if (process == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(process.Id))
            {
                return false;
            }

            if (_states.ContainsKey(process))
            {
                return false;
            }

            // Duplicates are rejected by reference above and by ordinal Id here, so two distinct
            // objects sharing an Id cannot both be registered.
            for (int index = 0; index < _processes.Count; index++)
            {
                if (string.Equals(_processes[index].Id, process.Id, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            _processes.Add(process);
            // A new process starts with no stockmen, zero progress and no suppression; it only
            // gets stockmen at the next AllocateStockmen.
            _states.Add(process, new ProcessState());
            Changed?.Invoke();
            return true;
        }

        public bool TryUnregisterProcess(IWarehouseProcess process)
        {
            if (process == null)
            {
                return false;
            }

            // Success depends on the dictionary entry; dropping the state frees its stockmen and
            // no ProcessCompleted is raised.
            if (!_states.Remove(process))
            {
                return false;
            }

            _processes.Remove(process);
            Changed?.Invoke();
            return true;
        }

        public bool TryFocusProcess(IWarehouseProcess process)
        {
            if (!TryGetAssignableState(process, out ProcessState state))
            {
                return false;
            }

            // Clearing suppression lets the fill passes consider this process again, but
            // allocation does not take stockmen from others to serve it, so the result is false
            // when the pool is already used up.
            state.AutoAssignmentSuppressed = false;
            bool allocationChanged = AllocateStockmen();
            bool hasStockman = state.AssignedStockmanCount > 0;
            // AllocateStockmen raises Changed itself when any count moved, so it is raised here
            // only otherwise, keeping it to one raise for the suppression change.
            if (!allocationChanged)
            {
                Changed?.Invoke();
            }

            return hasStockman;
        }

        public bool TryToggleStockman(IWarehouseProcess process)
        {
            if (process == null || !_states.TryGetValue(process, out ProcessState state))
            {
                return false;
            }

            // A process with none gets one; otherwise only one is released, not all.
            if (state.AssignedStockmanCount <= 0)
            {
                return TryAssignOneStockman(process);
            }

            return TryReleaseOneStockman(process);
        }

        public bool TryReleaseOneStockman(IWarehouseProcess process)
        {
            if (process == null || !_states.TryGetValue(process, out ProcessState state) || state.AssignedStockmanCount <= 0)
            {
                return false;
            }

            state.AssignedStockmanCount--;
            // Suppression keeps the fill passes from handing the freed stockman straight back, so
            // the allocation that follows may give it to another process. Changed is raised here
            // even if allocation already raised it.
            state.AutoAssignmentSuppressed = true;
            AllocateStockmen();
            Changed?.Invoke();
            return true;
        }

        public bool TryAssignOneStockman(IWarehouseProcess process)
        {
            if (!TryGetAssignableState(process, out ProcessState state))
            {
                return false;
            }

            // Only a process holding none can be given one here; counts above one come only from
            // the full-stock pass in AllocateStockmen.
            if (state.AssignedStockmanCount > 0)
            {
                return false;
            }

            int sourceCount = GetAvailableStockmanCount();
            if (GetAssignedStockmanTotal() >= sourceCount)
            {
                return false;
            }

            state.AutoAssignmentSuppressed = false;
            // No reallocation follows, so the other processes keep their counts until the next
            // Tick or allocation.
            state.AssignedStockmanCount = 1;
            Changed?.Invoke();
            return true;
        }

        public int GetAssignedStockmanCount(IWarehouseProcess process)
        {
            if (process == null)
            {
                return 0;
            }

            if (!_states.TryGetValue(process, out ProcessState state))
            {
                return 0;
            }

            return state.AssignedStockmanCount;
        }

        public bool IsAutoAssignmentSuppressed(IWarehouseProcess process)
        {
            return process != null &&
                _states.TryGetValue(process, out ProcessState state) &&
                state.AutoAssignmentSuppressed;
        }

        public bool TryGetTransferProgress(IWarehouseProcess process, out double progress)
        {
            // Set before the checks so the out value is defined when false is returned.
            progress = 0;
            if (process == null || !_states.TryGetValue(process, out ProcessState state))
            {
                return false;
            }

            progress = state.TransferProgress;
            return true;
        }

        public bool TryRestoreTransferProgress(IWarehouseProcess process, double progress)
        {
            // Progress must be finite and within 0 to 1; a value of exactly 1 transfers a monster
            // on the next Tick.
            if (process == null ||
                double.IsNaN(progress) ||
                double.IsInfinity(progress) ||
                progress < 0 ||
                progress > 1 ||
                !_states.TryGetValue(process, out ProcessState state))
            {
                return false;
            }

            state.TransferProgress = progress;
            return true;
        }

        public bool TryGetProcessState(IWarehouseProcess process, out double transferProgress, out int assignedStockmanCount, out bool autoAssignmentSuppressed)
        {
            transferProgress = 0;
            assignedStockmanCount = 0;
            autoAssignmentSuppressed = false;

            if (process == null || !_states.TryGetValue(process, out ProcessState state))
            {
                return false;
            }

            transferProgress = state.TransferProgress;
            assignedStockmanCount = state.AssignedStockmanCount;
            autoAssignmentSuppressed = state.AutoAssignmentSuppressed;
            return true;
        }

        /// <summary>
        /// The stockman count is only checked for being non-negative; the next AllocateStockmen
        /// trims any excess. No Changed is raised.
        /// </summary>
        public bool TryRestoreProcessState(IWarehouseProcess process, double transferProgress, int assignedStockmanCount, bool autoAssignmentSuppressed)
        {
            if (process == null ||
                double.IsNaN(transferProgress) ||
                double.IsInfinity(transferProgress) ||
                transferProgress < 0 ||
                transferProgress > 1 ||
                assignedStockmanCount < 0 ||
                !_states.TryGetValue(process, out ProcessState state))
            {
                return false;
            }

            state.TransferProgress = transferProgress;
            state.AssignedStockmanCount = assignedStockmanCount;
            state.AutoAssignmentSuppressed = autoAssignmentSuppressed;
            return true;
        }

        public void Tick(double gameSeconds)
        {
            // Zero or negative time does nothing at all, not even removal or allocation.
            if (gameSeconds <= 0)
            {
                return;
            }

            // The first removal keeps completed processes out of allocation; the second reports
            // processes finished by this tick's transfers within the same Tick.
            RemoveFinishedProcesses();
            AllocateStockmen();
            ProcessTransfers(gameSeconds);
            RemoveFinishedProcesses();
        }

        private bool AllocateStockmen()
        {
            // Read once so every pass below works against the same pool size.
            int sourceCount = GetAvailableStockmanCount();
            BuildOrderedProcessList();

            foreach (ProcessState state in _states.Values)
            {
                // Snapshot so the final loop compares against counts from before normalization,
                // trimming and filling.
                state.AssignedStockmanCountBeforeAllocation = state.AssignedStockmanCount;
            }

            NormalizeExistingAssignments();

            int assignedTotal = GetAssignedStockmanTotal();
            // Trims over-allocation from the lowest-ranked end, taking extras above one first and
            // only then last stockmen. Example: pool 2 with A(3) ranked above B(1): A drops to 2,
            // then 1, total 2.
            while (assignedTotal > sourceCount)
            {
                IWarehouseProcess donor = FindAssignmentReductionDonor(preferExtraAssignment: true) ??
                    FindAssignmentReductionDonor(preferExtraAssignment: false);
                if (donor == null)
                {
                    break;
                }

                _states[donor].AssignedStockmanCount--;
                assignedTotal--;
            }

            // First fill: one stockman each to unsuppressed processes holding none, in rank order,
            // until the pool runs out.
            for (int index = 0; index < _orderedProcesses.Count && assignedTotal < sourceCount; index++)
            {
                IWarehouseProcess process = _orderedProcesses[index];
                ProcessState state = _states[process];
                if (state.AssignedStockmanCount <= 0 && !state.AutoAssignmentSuppressed)
                {
                    state.AssignedStockmanCount = 1;
                    assignedTotal++;
                }
            }

            // Second fill: everything left in the pool goes to the first-ranked unsuppressed
            // process with full remaining stock, which ends the loop. Example: pool 5, A and B at
            // 1 each, A full: A gets 3 more and reaches 4.
            for (int index = 0; index < _orderedProcesses.Count && assignedTotal < sourceCount; index++)
            {
                IWarehouseProcess process = _orderedProcesses[index];
                ProcessState state = _states[process];
                if (process.HasFullRemainingStock && !state.AutoAssignmentSuppressed)
                {
                    int available = sourceCount - assignedTotal;
                    state.AssignedStockmanCount += available;
                    assignedTotal += available;
                }
            }

            // Returns true, after raising Changed once, as soon as any count differs from its
            // snapshot.
            foreach (ProcessState state in _states.Values)
            {
                if (state.AssignedStockmanCount != state.AssignedStockmanCountBeforeAllocation)
                {
                    Changed?.Invoke();
                    return true;
                }
            }

            return false;
        }

        private bool TryGetAssignableState(IWarehouseProcess process, out ProcessState state)
        {
            state = null;
            return process != null &&
                _states.TryGetValue(process, out state) &&
                !process.IsComplete &&
                process.CanBeAssigned;
        }

        private int GetAvailableStockmanCount()
        {
            // A null service yields 0 and a negative count is clamped to 0.
            return Math.Max(0, _shipmentRateService?.GetOperationalStockmanCount() ?? 0);
        }

        private int GetAssignedStockmanTotal()
        {
            int total = 0;
            foreach (ProcessState state in _states.Values)
            {
                // Negative counts add nothing to the total.
                total += Math.Max(0, state.AssignedStockmanCount);
            }

            return total;
        }

        private void NormalizeExistingAssignments()
        {
            for (int index = 0; index < _processes.Count; index++)
            {
                IWarehouseProcess process = _processes[index];
                if (process == null || !_states.TryGetValue(process, out ProcessState state))
                {
                    continue;
                }

                // Complete or unassignable processes lose all stockmen, which lets the trim loop,
                // which only looks at ranked processes, reach the pool size or stop.
                if (process.IsComplete || !process.CanBeAssigned)
                {
                    state.AssignedStockmanCount = 0;
                    continue;
                }

                // Only processes with full remaining stock may keep more than one stockman.
                if (!process.HasFullRemainingStock && state.AssignedStockmanCount > 1)
                {
                    state.AssignedStockmanCount = 1;
                }
            }
        }

        private IWarehouseProcess FindAssignmentReductionDonor(bool preferExtraAssignment)
        {
            // Scans from the lowest-ranked end so higher-ranked processes keep their stockmen
            // longest.
            for (int index = _orderedProcesses.Count - 1; index >= 0; index--)
            {
                IWarehouseProcess process = _orderedProcesses[index];
                ProcessState state = _states[process];
                bool canReduce = preferExtraAssignment
                    ? state.AssignedStockmanCount > 1
                    : state.AssignedStockmanCount > 0;
                if (canReduce)
                {
                    return process;
                }
            }

            return null;
        }

        private void ProcessTransfers(double gameSeconds)
        {
            double unitsPerPointPerGameSecond = _shipmentRateService?.GetUnitsPerStockmanPerGameSecond() ?? 0;
            // With no positive rate, nothing moves and stored progress is left unchanged.
            if (unitsPerPointPerGameSecond <= 0)
            {
                return;
            }

            // Rank order also decides which process transfers first within one tick.
            BuildOrderedProcessList();

            for (int index = 0; index < _orderedProcesses.Count; index++)
            {
                IWarehouseProcess process = _orderedProcesses[index];
                ProcessState state = _states[process];
                if (state.AssignedStockmanCount <= 0)
                {
                    continue;
                }

                // Progress grows with time, rate and stockmen: 2 s × 0.25 × 3 stockmen adds 1.5.
                state.TransferProgress += gameSeconds * unitsPerPointPerGameSecond * state.AssignedStockmanCount;

                // Each whole unit moves one monster: from 0 plus 1.5, one monster moves and 0.5
                // carries over. Any leftover on a completed process is dropped with it at the next
                // removal.
                while (state.TransferProgress >= 1 && !process.IsComplete)
                {
                    if (!process.TryTransferOneMonster())
                    {
                        // A refused transfer caps stored progress at 1 so it cannot pile up while
                        // blocked; the transfer is retried next Tick.
                        state.TransferProgress = Math.Min(1, state.TransferProgress);
                        break;
                    }

                    state.TransferProgress -= 1;
                    // Raised once per monster moved.
                    Changed?.Invoke();
                }
            }
        }

        private void RemoveFinishedProcesses()
        {
            _completedProcesses.Clear();

            // Walks backward so RemoveAt does not shift unvisited entries; null entries are
            // removed too but not reported.
            for (int index = _processes.Count - 1; index >= 0; index--)
            {
                IWarehouseProcess process = _processes[index];
                if (process == null || process.IsComplete)
                {
                    _processes.RemoveAt(index);
                    if (process != null)
                    {
                        _states.Remove(process);
                        _completedProcesses.Add(process);
                    }
                }
            }

            if (_completedProcesses.Count == 0)
            {
                return;
            }

            // Collected from last to first, so walking backward raises ProcessCompleted in
            // registration order.
            for (int index = _completedProcesses.Count - 1; index >= 0; index--)
            {
                ProcessCompleted?.Invoke(_completedProcesses[index]);
            }

            // One Changed after all completions, and none when nothing finished.
            Changed?.Invoke();
        }

        private void BuildOrderedProcessList()
        {
            _orderedProcesses.Clear();
            foreach (IWarehouseProcess process in _processes)
            {
                if (process != null && !process.IsComplete && process.CanBeAssigned)
                {
                    _orderedProcesses.Add(process);
                }
            }

            _orderedProcesses.Sort(CompareProcesses);
        }

        private static int CompareProcesses(IWarehouseProcess left, IWarehouseProcess right)
        {
            // Arguments are swapped so higher Priority sorts first; ties fall to lower QueueIndex,
            // then to ordinal Id.
            int priorityComparison = right.Priority.CompareTo(left.Priority);
            if (priorityComparison != 0)
            {
                return priorityComparison;
            }

            int queueComparison = left.QueueIndex.CompareTo(right.QueueIndex);
            if (queueComparison != 0)
            {
                return queueComparison;
            }

            return string.Compare(left.Id, right.Id, StringComparison.Ordinal);
        }

        private sealed class ProcessState
        {
            public int AssignedStockmanCount;
            /// <summary>
            /// Only meaningful inside AllocateStockmen, where it drives change detection.
            /// </summary>
            public int AssignedStockmanCountBeforeAllocation;
            /// <summary>
            /// Fraction toward the next monster transfer; whole units are spent in
            /// ProcessTransfers.
            /// </summary>
            public double TransferProgress;
            /// <summary>
            /// Set when a stockman is released to keep the fill passes away from this process;
            /// cleared by TryFocusProcess and TryAssignOneStockman.
            /// </summary>
            public bool AutoAssignmentSuppressed;
        }
    }
}
