/*
 * Contract for per-monster stock that reports free counts and takes or adds units.
 */
namespace Landenia
{
    public interface IFreeMonsterStock
    {
        bool HasSpace { get; }
        int GetFreeCount(MonsterData monster);
        bool TryConsume(MonsterData monster);
        bool TryAdd(MonsterData monster);
    }
}
