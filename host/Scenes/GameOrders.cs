// Game scene part: contracts, basic sales orders and special orders with their panels (issues 5-6).
using static GameHost.SceneKit;

namespace GameHost
{
    internal static class GameOrders
    {
        public static void RegisterPrefabs()
        {
        }

        public static void Build(GameSceneContext ctx)
        {
        }
    }
}
