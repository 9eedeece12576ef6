// Game scene part: the selection and mutation labs (issue 7).
using static GameHost.SceneKit;

namespace GameHost
{
    internal static class GameLabs
    {
        public static void RegisterPrefabs()
        {
        }

        public static void Build(GameSceneContext ctx)
        {
        }
    }
}
