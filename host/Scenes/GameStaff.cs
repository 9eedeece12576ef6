// Game scene part: employees, cradles, mutation cradles, the warehouse panel (issue 4).
using static GameHost.SceneKit;

namespace GameHost
{
    internal static class GameStaff
    {
        public static void RegisterPrefabs()
        {
        }

        public static void Build(GameSceneContext ctx)
        {
        }
    }
}
