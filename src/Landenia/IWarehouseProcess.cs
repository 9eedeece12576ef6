/*
 * Describes a warehouse job by id, name, priority and queue index, with assignability, completion
 * and full-stock flags, advanced by TryTransferOneMonster one monster per call.
 * WarehouseProcessPriority gives each kind an explicit integer value.
 */
namespace Landenia
{
    public interface IWarehouseProcess
    {
        string Id { get; }
        string DisplayName { get; }
        WarehouseProcessPriority Priority { get; }
        long QueueIndex { get; }
        bool CanBeAssigned { get; }
        bool IsComplete { get; }
        bool HasFullRemainingStock { get; }
        bool TryTransferOneMonster();
    }

    public enum WarehouseProcessPriority
    {
        BasicOrder = 0,
        Selection = 1,
        MutationCradle = 2,
        OldBasicOrder = 3,
        SpecialOrder = 4
    }
}
