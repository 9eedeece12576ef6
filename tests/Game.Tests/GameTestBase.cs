// Starts the game the way the host does, in a data folder of the test's own.
using System;
using System.IO;
using GameHost;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    public abstract class GameTestBase : IDisposable
    {
        protected readonly string DataDir;
        protected GameSession Game;

        protected GameTestBase()
        {
            DataDir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            Environment.SetEnvironmentVariable("GAME_DATA_DIR", DataDir);
        }

        protected GameSession Boot() => Game = GameSession.Start();

        /// <summary>Boots and skips the splash, leaving the main menu ready for clicks.</summary>
        protected GameSession BootToMenu()
        {
            Boot();
            Game.Wait(0.5f);
            Game.Key("Space");
            Game.Wait(3f);
            return Game;
        }

        protected GameSession BootToGame()
        {
            BootToMenu();
            Assert.True(Game.Click("Btn_NewGame"));
            Assert.True(Game.Click("Btn_Skip"));
            Game.Wait(2f);
            Assert.Equal(SceneCatalog.Game, Game.ActiveScene);
            return Game;
        }

        /// <summary>Marks the day-2 hint and the day-3 intro as seen, as a loaded save would, so they do not pause the clock.</summary>
        protected static void StorySeen()
        {
            UnityEngine.Object.FindFirstObjectByType<RAID.Ralvelia.AssistantDayHintService>().ApplySaveState(new RAID.Ralvelia.AssistantDayHintSaveSnapshot { Shown = true });
            UnityEngine.Object.FindFirstObjectByType<RAID.Ralvelia.CultistEventService>().ApplySaveState(new RAID.Ralvelia.CultistSaveSnapshot { FiredEventIds = new[] { 0 } });
        }

        public void Dispose()
        {
            EngineLoop.Reset();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
