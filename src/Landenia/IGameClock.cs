/*
 * Exposes the latest game-time delta in seconds and whether game time is paused.
 */
namespace Landenia
{
    public interface IGameClock
    {
        double DeltaGameSeconds { get; }
        bool IsPaused { get; }
    }
}
