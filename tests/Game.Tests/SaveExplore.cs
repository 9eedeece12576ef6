using System.IO;
using System.Linq;
using Landenia;
using RAID.Ralvelia;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Game.Tests
{
    public class SaveExplore : GameTestBase
    {
        readonly ITestOutputHelper _out;
        public SaveExplore(ITestOutputHelper o) { _out = o; }
        static GameManager Manager => Object.FindFirstObjectByType<GameManager>();
        static RoomGrid Room(string name) => GameObject.Find("Rooms/" + name).GetComponent<RoomGrid>();
        static MonsterData Monster(string name) => Resources.Load<MonsterData>("Data/Monsters/" + name);
        static LabMonsterWarehouse Warehouse => Object.FindFirstObjectByType<LabMonsterWarehouse>();

        static PlacedItem Staff(string room, string item, string role, int x)
        {
            RoomGrid grid = Room(room);
            grid.Room.RestoreAccessState(RoomAccessState.Open);
            var data = Resources.Load<PlaceableData>("Data/Placeables/" + item);
            Assert.True(Manager.PlacementController.TryRestoreItem(data, grid, new Vector2Int(x, 0), data.FootprintSize,
                PlacementRotation.Degrees0, room + "." + item + x, out PlacedItem placed));
            Manager.TryRegisterProductionItem(placed);
            if (role == null) return placed;
            string seat = placed.GetComponentInChildren<EmployeeSpawnPoint>().RuntimeSaveId;
            Assert.True(Manager.TryRestoreEmployee(Resources.Load<EmployeeRoleData>("Data/Employees/" + role), grid, seat,
                role + x, out _));
            return placed;
        }
        void ClickWorld(string name, float wait)
        {
            Assert.True(Game.Point(name));
            Game.MouseButton(0);
            Game.Wait(wait);
        }
        void Fill(string colb, string row, string gene = null)
        {
            ClickWorld(colb, 0.5f);
            Assert.True(Game.Click(row));
            Game.Wait(0.5f);
            if (gene != null) Assert.True(Game.Click(gene));
        }

        [Fact]
        public void Explore()
        {
            BootToGame();
            Staff("Warehouse", "StorageTank", "Stockman", 0);
            Staff("Warehouse", "StorageTank", "Stockman", 2);
            Staff("Lab_Gothic", "Terminal", "LabTech", 0);
            PlacedItem cradle = Staff("Lab_Gothic", "Cradle", null, 2);
            Staff("Sales", "SellerTable", "Seller", 0);
            Staff("Hall", "ButlerPost", "Butler", 0);
            Room("Lab_Modern").Room.RestoreAccessState(RoomAccessState.Open);
            Manager.Prestige.Gain(150);
            Object.FindFirstObjectByType<LabMonsterUnlockRegistry>().Unlock(Monster("BurningCorpse"));
            PlacedItem capsule = Staff("Lab_Gothic", "MutationCapsule", null, 4);
            Warehouse.AddStock(Monster("Zombie"), 6);
            Warehouse.AddStock(Monster("Skeleton"), 5);
            Manager.ProductionSystem.TryStart(cradle.GetComponent<CradleView>().Cradle, Monster("Skeleton"));
            Assert.True(Manager.MutationProductionSystem.TryStart(capsule.GetComponent<MutationCradleView>().Cradle, Monster("BurningCorpse"), 2));

            ClickWorld("Lab_Selection", 1.5f);
            Fill("Colb_Left", "Monster_Zombie", "GenePicker_Left_Colb/Gene1");
            Fill("Colb_Right", "Monster_Skeleton", "GenePicker_Right_Colb/Gene2");
            Assert.True(Game.Click("StartSelectionButton"));
            Assert.True(Game.Click("ExitButtonLab"));
            Game.Wait(1f);
            ClickWorld("Lab_Mutation", 1.5f);
            Fill("Colb_Monster", "Monster_Zombie");
            ClickWorld("Colb_Victim", 0.5f);
            Assert.True(Game.Click("Employee_0"));
            UnityEngine.Random.InitState(9);
            Assert.True(Game.Click("MutationLever"));
            Game.Wait(5f);
            _out.WriteLine(Game.Show());
            Assert.True(Game.Click("ExitButtonMutation"));
            Game.Wait(1f);
            Assert.True(Game.Click("Btn_Pause"));
            Assert.True(Manager.SaveGameController.TrySave("Игра 1", out string msg), msg);
            _out.WriteLine(msg);
            _out.WriteLine(Game.Show());
            string before = File.ReadAllText(Path.Combine(DataDir, "Saves", "Игра_1.json"));

            EngineLoop.Reset();
            BootToMenu();
            Assert.True(Game.Click("Btn_Load"));
            Assert.True(Game.Click("Actions/Btn_Load"));
            Game.Wait(2.5f);
            Assert.True(Manager.SaveGameController.TrySave("Игра 2", out msg), msg);
            _out.WriteLine(msg);
            _out.WriteLine(Game.Show());
            string after = File.ReadAllText(Path.Combine(DataDir, "Saves", "Игра_2.json"));
            File.WriteAllText("/tmp/save_before.json", before);
            File.WriteAllText("/tmp/save_after.json", after);
        }
    }
}
