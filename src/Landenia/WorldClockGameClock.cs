/*
 * Exposes WorldClock time through IGameClock. Without a clock it reports zero delta and paused, so
 * callers see stopped time rather than a null reference. Resolve logs a warning when no clock is
 * found but still returns a wrapper.
 */
using RAID.Ralvelia;
using UnityEngine;

namespace Landenia
{
    /// Игровые часы поверх WorldClock.
    public sealed class WorldClockGameClock : IGameClock
    {
        private readonly WorldClock _worldClock;

        public WorldClockGameClock(WorldClock worldClock)
        {
            _worldClock = worldClock;
        }

        public double DeltaGameSeconds => _worldClock != null ? _worldClock.DeltaGameSeconds : 0d;
        /// <summary>
        /// A missing clock counts as paused.
        /// </summary>
        public bool IsPaused => _worldClock == null || _worldClock.IsPaused;

        public static WorldClockGameClock Resolve()
        {
            var wc = WorldClock.Resolve();
            if (wc == null)
            {
                Debug.LogWarning("[Время] В сцене нет WorldClock: игровое время не идёт, производство и складская логистика стоять будут.");
            }
            return new WorldClockGameClock(wc);
        }
    }
}
