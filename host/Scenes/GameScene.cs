// Scenes "LabTutorial" and the game scene: what a scene file holds for the game's jobs to run.
using UnityEngine;
using static GameHost.SceneKit;

namespace GameHost
{
    internal static class GameScene
    {
        public static void Build()
        {
            MainCamera(new Vector3(0f, 12f, -10f), new Vector3(50f, 0f, 0f));
            EventSystem();
        }

        public static void BuildTutorial()
        {
            MainCamera(new Vector3(0f, 12f, -10f), new Vector3(50f, 0f, 0f));
            EventSystem();
        }
    }
}
