/*
 * Extends the unlock query with unlocking one monster and restoring a whole unlocked set.
 */
using System.Collections.Generic;

namespace Landenia
{
    public interface IMonsterUnlockRegistry : IMonsterUnlockSource
    {
        void Unlock(MonsterData monster);
        void RestoreUnlocked(IEnumerable<MonsterData> monsters);
    }
}
