/*
 * Puts a Storage behind the free-monster stock interface. Counts come from the storage's Monsters
 * dictionary, and consuming and adding pass through to TryRemove and TryAdd. A null storage or
 * monster gives zero, false or no space instead of a call.
 */
namespace Landenia
{
    /// <summary>
    /// Сток из <see cref="Storage"/>.
    /// </summary>
    public sealed class StorageFreeMonsterStock : IFreeMonsterStock
    {
        private readonly Storage _storage;

        public StorageFreeMonsterStock(Storage storage)
        {
            _storage = storage;
        }

        public bool HasSpace => _storage != null && _storage.HasSpace;

        public int GetFreeCount(MonsterData monster)
        {
            if (_storage == null || monster == null)
            {
                return 0;
            }

            // TryGetValue leaves count at 0 when the monster is absent, so unknown monsters report
            // zero.
            _storage.Monsters.TryGetValue(monster, out var count);
            return count;
        }

        public bool TryConsume(MonsterData monster)
        {
            return monster != null && _storage != null && _storage.TryRemove(monster);
        }

        public bool TryAdd(MonsterData monster)
        {
            return monster != null && _storage != null && _storage.TryAdd(monster);
        }
    }
}
