// Game scene part: clock and speed, resource bar, reports, day and night, tooltips, exclusive panels, the strategy camera (issue 9).
using static GameHost.SceneKit;

namespace GameHost
{
    internal static class GameHud
    {
        public static void RegisterPrefabs()
        {
        }

        public static void Build(GameSceneContext ctx)
        {
        }
    }
}
