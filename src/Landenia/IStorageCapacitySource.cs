/*
 * Exposes a single integer storage capacity for consumers that need only that figure.
 */
namespace Landenia
{
    public interface IStorageCapacitySource
    {
        int Capacity { get; }
    }
}
