// The scenes and prefabs the host registers with the stand-in engine, by the names the game loads them.
using UnityEngine;

namespace GameHost
{
    public static class SceneCatalog
    {
        public const string MainMenu = "MainMenu";
        public const string LabTutorial = "LabTutorial";
        public const string Game = "TestPelneniaScene";

        public static void RegisterAll()
        {
            Prefabs.RegisterAll();
            GameScene.RegisterPrefabs();
            GameHud.RegisterPrefabs();
            GameStaff.RegisterPrefabs();
            GameOrders.RegisterPrefabs();
            EngineLoop.RegisterScene(MainMenu, MainMenuScene.Build);
            EngineLoop.RegisterScene(LabTutorial, GameScene.BuildTutorial);
            EngineLoop.RegisterScene(Game, GameScene.Build);
        }
    }
}
