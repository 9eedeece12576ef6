// Starts the game the way the host does, in a data folder of the test's own.
using System;
using System.IO;
using System.Linq;
using GameHost;
using Landenia;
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

        protected static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();
        protected static GameManager Manager => Find<GameManager>();
        protected static RoomGrid Room(string name) => GameObject.Find("Rooms/" + name).GetComponent<RoomGrid>();
        protected static MonsterData Monster(string name) => Resources.Load<MonsterData>("Data/Monsters/" + name);

        /// <summary>The text a named label shows (the last such label, as the user reads it).</summary>
        protected string Shown(string name) =>
            Game.Show().Split('\n').Select(l => l.TrimEnd('\r')).LastOrDefault(l => l.StartsWith(name + ": "))?.Substring(name.Length + 2);

        protected void Repair(string room)
        {
            Assert.True(Game.Point(room + "/Hitbox"));
            Game.MouseButton(0);
            Assert.True(Game.Click("Btn_ConfirmRepair"));
            Game.Wait(0.5f);
        }

        /// <summary>Points at a world object (a lab, a flask) and clicks it.</summary>
        protected void ClickWorld(string name, float wait = 1.5f)
        {
            Assert.True(Game.Point(name));
            Game.MouseButton(0);
            Game.Wait(wait);
        }

        /// <summary>Clicks a lab's flask, picks the monster from the list and, in the selection lab, the gene.</summary>
        protected void Fill(string colb, string row, string gene = null)
        {
            ClickWorld(colb, 0.5f);
            Assert.True(Game.Click(row));
            Game.Wait(0.5f);
            if (gene != null) Assert.True(Game.Click(gene));
        }

        /// <summary>An item in an open room and, with a role, its worker, put in as the save loader does.</summary>
        protected static PlacedItem Staff(string room, string item, string role = null, int x = 0)
        {
            RoomGrid grid = Room(room);
            grid.Room.RestoreAccessState(RoomAccessState.Open);
            var data = Resources.Load<PlaceableData>("Data/Placeables/" + item);
            Assert.True(Manager.PlacementController.TryRestoreItem(data, grid, new Vector2Int(x, 0), data.FootprintSize,
                PlacementRotation.Degrees0, room + "." + item + x, out PlacedItem placed));
            Manager.TryRegisterProductionItem(placed);
            if (role != null)
                Assert.True(Manager.TryRestoreEmployee(Resources.Load<EmployeeRoleData>("Data/Employees/" + role), grid,
                    placed.GetComponentInChildren<EmployeeSpawnPoint>().RuntimeSaveId, role + x, out _));
            return placed;
        }

        /// <summary>Marks the day-2 hint and the day-3 intro as seen, as a loaded save would, so they do not pause the clock.</summary>
        protected static void StorySeen()
        {
            Find<RAID.Ralvelia.AssistantDayHintService>().ApplySaveState(new RAID.Ralvelia.AssistantDayHintSaveSnapshot { Shown = true });
            Find<RAID.Ralvelia.CultistEventService>().ApplySaveState(new RAID.Ralvelia.CultistSaveSnapshot { FiredEventIds = new[] { 0 } });
        }

        public void Dispose()
        {
            EngineLoop.Reset();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
