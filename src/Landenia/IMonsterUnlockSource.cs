/*
 * Read-only query for whether a monster is unlocked and for listing all unlocked monsters.
 */
using System.Collections.Generic;

namespace Landenia
{
    public interface IMonsterUnlockSource
    {
        bool IsUnlocked(MonsterData monster);
        IEnumerable<MonsterData> GetUnlocked();
    }
}
