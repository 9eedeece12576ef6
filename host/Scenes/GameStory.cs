// Game scene part: story events and the ending: cultist events and dialogues, the assistant's day hint, the Cthulhu laser ritual and the ending cutscene.
using static GameHost.SceneKit;

namespace GameHost
{
    internal static class GameStory
    {
        public static void RegisterPrefabs()
        {
        }

        public static void Build(GameSceneContext ctx)
        {
        }
    }
}
