using System;
using System.Linq;

namespace Landenia
{
    /// <summary>
    /// Growth model of one cradle. A chosen monster grows while production is enabled; a finished
    /// one waits in the cradle until harvested, and harvesting starts the next cycle of the same
    /// monster as long as production stays enabled. Stopping pauses growth and keeps progress.
    /// </summary>
    public class Cradle
    {
        public Cradle(CradleData data)
        {
            Data = data;
        }

        public CradleData Data { get; }
        public MonsterData SelectedMonster { get; private set; }
        /// <summary>
        /// Game seconds grown in the current cycle, from 0 up to the monster's GrowthDuration.
        /// </summary>
        public double Progress { get; private set; }
        public bool IsProductionEnabled { get; private set; }

        /// <summary>
        /// Nothing is under way: no monster, or a monster chosen but neither started nor grown.
        /// </summary>
        public bool IsIdle => SelectedMonster == null || (!IsProductionEnabled && Progress <= 0);
        /// <summary>
        /// Stopped means a started cycle is paused; an idle cradle is not stopped.
        /// </summary>
        public bool IsStopped => !IsProductionEnabled && !IsIdle;
        public bool IsReady => SelectedMonster != null && SelectedMonster.GrowthDuration > 0 && Progress >= SelectedMonster.GrowthDuration;
        public bool IsGrowing => IsProductionEnabled && SelectedMonster != null && !IsReady;

        /// <summary>
        /// The monster is locked while production runs, and a ready monster must leave before
        /// another is chosen. With <paramref name="restrictToCatalog"/> the monster must be in
        /// Data.PossibleMonsters; without it any monster that can grow is accepted.
        /// </summary>
        public bool CanChooseMonster(MonsterData monster, bool restrictToCatalog)
        {
            if (monster == null || IsProductionEnabled)
            {
                return false;
            }

            // A zero duration would make every tick finish a monster at once.
            if (monster.GrowthDuration <= 0)
            {
                return false;
            }

            if (IsReady && monster != SelectedMonster)
            {
                return false;
            }

            return !restrictToCatalog || CatalogContains(monster);
        }

        /// <summary>
        /// Choosing the current monster again keeps its progress, so a stopped cycle resumes; a
        /// different monster starts from zero.
        /// </summary>
        public bool TryChooseMonster(MonsterData monster, bool restrictToCatalog)
        {
            if (!CanChooseMonster(monster, restrictToCatalog))
            {
                return false;
            }

            if (monster != SelectedMonster)
            {
                SelectedMonster = monster;
                Progress = 0;
            }

            return true;
        }

        public bool TryStart()
        {
            if (SelectedMonster == null || IsProductionEnabled)
            {
                return false;
            }

            IsProductionEnabled = true;
            return true;
        }

        public bool TryStop()
        {
            if (!IsProductionEnabled)
            {
                return false;
            }

            IsProductionEnabled = false;
            return true;
        }

        /// <summary>
        /// Progress is clamped to the growth duration, so a large step finishes the monster
        /// without overshooting; the caller spends any leftover time after harvesting.
        /// </summary>
        public void Tick(double gameSeconds)
        {
            if (!IsGrowing || gameSeconds <= 0 || double.IsNaN(gameSeconds))
            {
                return;
            }

            Progress = Math.Min(Progress + gameSeconds, SelectedMonster.GrowthDuration);
        }

        /// <summary>
        /// Takes the finished monster out and resets progress; the selection and the production
        /// flag stay, so an enabled cradle goes straight on to the next one.
        /// </summary>
        public bool TryHarvest(out MonsterData monster)
        {
            monster = null;
            if (!IsReady)
            {
                return false;
            }

            monster = SelectedMonster;
            Progress = 0;
            return true;
        }

        /// <summary>
        /// Applies saved state. No monster means idle, which carries no progress and no growth;
        /// otherwise progress must lie in 0..GrowthDuration, and a cradle with a catalog accepts
        /// only its own monsters. A rejected state changes nothing.
        /// </summary>
        public bool TryRestoreState(MonsterData monster, double progress, bool isProductionEnabled)
        {
            if (monster == null)
            {
                if (isProductionEnabled || progress != 0)
                {
                    return false;
                }

                SelectedMonster = null;
                Progress = 0;
                IsProductionEnabled = false;
                return true;
            }

            if (monster.GrowthDuration <= 0 || double.IsNaN(progress) || progress < 0 || progress > monster.GrowthDuration)
            {
                return false;
            }

            if (HasCatalog() && !CatalogContains(monster))
            {
                return false;
            }

            SelectedMonster = monster;
            Progress = progress;
            IsProductionEnabled = isProductionEnabled;
            return true;
        }

        /// <summary>
        /// Matches ProductionSystem: a null, empty or all-null catalog counts as none.
        /// </summary>
        private bool HasCatalog() => Data?.PossibleMonsters?.Any(monster => monster != null) == true;

        private bool CatalogContains(MonsterData monster) => Data?.PossibleMonsters?.Contains(monster) == true;
    }
}
