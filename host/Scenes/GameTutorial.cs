// Game scene part: the lab tutorial (scene LabTutorial: LabTutorialDirector and what it needs).
using static GameHost.SceneKit;

namespace GameHost
{
    internal static class GameTutorial
    {
        public static void RegisterPrefabs()
        {
        }

        public static void Build(GameSceneContext ctx)
        {
        }
    }
}
