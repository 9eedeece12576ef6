/*
 * These tests check saving and loading by driving the running game through its buttons, its input
 * and its manager objects. Each test boots into the game and builds up some state. It records what
 * the screen or the managers show, then calls SaveQuitAndLoad. That helper saves with
 * SaveGameController.TrySave, resets the engine loop, boots to the menu and loads the slot from
 * the menu's list, so the test can compare the values after the load with those recorded before.
 * Values must be read while paused and before the reload, because the reload replaces the scene
 * objects they come from. SaveFiles and WarehousePanel turn the save folder and a HUD panel into
 * plain values that can be compared.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameHost;
using Landenia;
using RAID.Ralvelia;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    /// <summary>Saving in game and loading from the menu.</summary>
    public class SaveTests : GameTestBase
    {
        /// <summary>
        /// An expression-bodied property runs Find on every read, so after a reload it returns the
        /// new scene's warehouse rather than the one from before the save.
        /// </summary>
        static LabMonsterWarehouse Warehouse => Find<LabMonsterWarehouse>();
        /// <summary>
        /// Prefixes the Resources path, so Data&lt;PlaceableData&gt;("Placeables/GreenLaser") loads
        /// "Data/Placeables/GreenLaser".
        /// </summary>
        static T Data<T>(string path) where T : Object => Resources.Load<T>("Data/" + path);

        /// <summary>
        /// Returns bare file names sorted by ordinal order, so the result does not depend on the
        /// order the file system lists them in. For one slot this puts ".assistant-hint", ".camera"
        /// and ".cultist" before ".json", which is why the expected array in the first test is in
        /// that order.
        /// </summary>
        string[] SaveFiles() => Directory.GetFiles(Path.Combine(DataDir, "Saves")).Select(Path.GetFileName).OrderBy(f => f, System.StringComparer.Ordinal).ToArray();

        /// <summary>Saves as the settings HUD does, starts the program again and loads the slot from the menu's list.</summary>
        void SaveQuitAndLoad(string name = "Игра 1")
        {
            // The controller's message is passed as the assertion's user message, so a failed save
            // reports its reason.
            Assert.True(Manager.SaveGameController.TrySave(name, out string message), message);
            EngineLoop.Reset();
            BootToMenu();
            Assert.True(Game.Click("Btn_Load"));
            Assert.True(Game.Click("Actions/Btn_Load"));
            // The scene switch takes time, so the active scene is only checked after three seconds
            // of game time.
            Game.Wait(3f);
            Assert.Equal(SceneCatalog.Game, Game.ActiveScene);
        }

        /// <summary>Clicks the card (shop item or role) and then a floor cell of the room.</summary>
        void PlaceFromCatalog(string open, string card, string room, int x)
        {
            Assert.True(Game.Click(open));
            // Waits for the catalog panel to open before clicking a card in it.
            Game.Wait(1.5f);
            Assert.True(Game.Click(card));
            // The pointer target names the room and a floor cell; the row is always 0, so placed
            // items start at (x, 0).
            Assert.True(Game.Point($"{room} {x} 0"));
            Game.MouseButton(0);
            Game.Wait(0.5f);
            Game.Key("Escape");
        }

        /// <summary>What the warehouse panel shows: stock, capacity and the delivery queue.</summary>
        string WarehousePanel() => string.Join(" | ", new[] { "Capacity", "Count", "Progress", "Workers", "Status" }.Select(Shown));

        // ------------------------------------------------------------------ jobs

        [Fact]
        public void Save_FromTheSettingsHud_WritesTheNamedSlotWithItsSideFiles()
        {
            BootToGame();
            Assert.True(Game.Click("Btn_AudioSettings"));
            Assert.True(Game.Click("Btn_Save"));
            // The prompt's text shows the name dialog opened before anything is typed.
            Assert.Contains("Имя файла сохранения", Game.Show());
            Assert.True(Game.Type("Input", "Моя игра"));
            Assert.True(Game.Click("Btn_Confirm"));

            // The typed name had a space, and the status shows the slot under the name with an
            // underscore.
            Assert.Equal("Сохранено: «Моя_игра»", Shown("Status"));
            // One save writes the main JSON and three side files, all named after the slot's file
            // name.
            Assert.Equal(new[] { "Моя_игра.assistant-hint.json", "Моя_игра.camera.json", "Моя_игра.cultist.json", "Моя_игра.json" }, SaveFiles());
        }

        [Fact]
        public void Load_TheMenuListsTheSlot_AndLoadingItBringsTheGameBack()
        {
            BootToGame();
            Manager.Economy.Pay(1234);
            Manager.Prestige.Gain(35);
            // Just over a minute of play time, so the list's meta line shows 1 minute.
            Game.Wait(61f);
            Assert.True(Manager.SaveGameController.TrySave("Игра 1", out _));
            EngineLoop.Reset();
            BootToMenu();

            Assert.True(Game.Click("Btn_Load"));
            // The slot is listed by its file name, with the space turned into an underscore.
            Assert.Contains("Name: Игра_1", Game.Show());
            // Saved at, play time, and with no employees the prestige.
            Assert.StartsWith(System.DateTime.Now.ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture), Shown("Meta"));
            // The meta line ends with the play time and the prestige of 35 gained above.
            Assert.EndsWith("·  1м    ·  35", Shown("Meta"));
            Assert.True(Game.Click("Actions/Btn_Load"));
            Game.Wait(3f);
            Assert.Equal(SceneCatalog.Game, Game.ActiveScene);
            // After the load, a value the game shows is checked against a number fixed for this
            // setup.
            Assert.Contains("Value: 18766", Game.Show());
        }

        [Fact]
        public void Delete_RemovesTheSlotAndItsSideFiles()
        {
            BootToGame();
            // A name with a space: the side files take the slot's file name, so deleting finds them.
            Assert.True(Manager.SaveGameController.TrySave("Моя игра", out _));
            EngineLoop.Reset();
            BootToMenu();
            Assert.True(Game.Click("Btn_Load"));
            Assert.True(Game.Click("Actions/Btn_Delete"));
            // A short wait lets the list rebuild after the delete.
            Game.Wait(0.1f);
            Assert.Equal("Нет сохранений", Shown("Empty"));
            // An empty folder shows that the side files were deleted along with the main file.
            Assert.Empty(SaveFiles());
        }

        [Fact]
        public void LoadList_LeavesOutASaveOfAnotherVersion_WhichCouldNotBeLoaded()
        {
            BootToGame();
            Assert.True(Manager.SaveGameController.TrySave("Старая", out _));
            string path = Path.Combine(DataDir, "Saves", "Старая.json");
            // Rewrites the version in the JSON text. The replace only matches the writer's exact
            // "\"SaveVersion\": 2" spacing; if it stops matching, the file stays loadable and the
            // assertion below fails.
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"SaveVersion\": 2", "\"SaveVersion\": 1"));
            EngineLoop.Reset();
            BootToMenu();
            Assert.True(Game.Click("Btn_Load"));
            Assert.Equal("Нет сохранений", Shown("Empty"));
            // With no listed slot there is no load button to find.
            Assert.Null(Game.FindButton("Actions/Btn_Load"));
        }

        [Fact]
        public void PendingLoad_DroppedOnTheWay_IsNotAppliedToTheNextNewGame()
        {
            BootToGame();
            Manager.Economy.Pay(5000);
            Assert.True(Manager.SaveGameController.TrySave("Игра 1", out _));
            // The load is asked for, but the menu comes instead of the game scene.
            PendingSaveLoad.Request("Игра_1", SceneCatalog.Game);
            SceneManager.LoadScene(SceneCatalog.MainMenu);
            Game.Wait(3f);
            Game.Key("Space");
            Game.Wait(3f);

            Assert.True(Game.Click("Btn_NewGame"));
            Assert.True(Game.Click("Btn_Skip"));
            Game.Wait(3f);
            // The new game has a fresh balance rather than the one from the save, so the dropped
            // request was not carried into it.
            Assert.Equal(20000, Manager.Economy.Money);
        }

        // ------------------------------------------------------------------ round trips, by part

        [Fact]
        public void RoundTrip_EconomyPrestigeRoomsItemsPurchasesAndEmployees()
        {
            BootToGame();
            Repair("Hall");
            PlaceFromCatalog("BuildOpenButton", "Item_Candelabra/Btn_Buy", "Lab_Gothic", 3);
            PlaceFromCatalog("BuildOpenButton", "Item_ButlerPost/Btn_Buy", "Hall", 0);
            PlaceFromCatalog("EmployeeOpenButton", "Role_Butler/Btn_Hire", "Hall", 0);
            // Recording one purchase is enough to reach the green laser's limit, which is checked
            // after the load.
            Assert.True(Manager.PlaceablePurchaseRegistry.TryRecordPurchase(Data<PlaceableData>("Placeables/GreenLaser")));
            double money = Manager.Economy.Money;
            int prestige = Manager.Prestige.Points;
            // The total is checked before saving, so the equality after the load compares against
            // a known amount.
            Assert.Equal(60 + 10 + 20, prestige);

            SaveQuitAndLoad();
            Assert.Equal(money, Manager.Economy.Money);
            // Restored items and employees add no prestige of their own: the saved total holds it.
            Assert.Equal(prestige, Manager.Prestige.Points);
            Assert.Contains("Value: " + prestige, Game.Show());
            Assert.Equal(RoomAccessState.Open, Room("Hall").Room.AccessState);
            // The candelabra was placed at x = 3 in row 0 and comes back at the same start cell.
            Assert.Equal(new Vector2Int(3, 0), Room("Lab_Gothic").PlacedItems.Single(i => i.Data.name == "Candelabra").StartCell);
            Assert.Equal(1, Room("Hall").Room.GetAssignedEmployeeCount(Data<EmployeeRoleData>("Employees/Butler")));
            // The butler's post in the hall counts as occupied, so the restored employee is
            // attached to it again.
            Assert.True(Object.FindObjectsByType<EmployeeSpawnPoint>(FindObjectsSortMode.None).Single(s => s.GetComponentInParent<PlacedItem>().RoomGrid == Room("Hall")).IsOccupied);
            Assert.Equal(1, Manager.PlaceablePurchaseRegistry.GetPurchaseCount(Data<PlaceableData>("Placeables/Candelabra")));
            Assert.True(Manager.PlaceablePurchaseRegistry.HasReachedLimit(Data<PlaceableData>("Placeables/GreenLaser")));
        }

        [Fact]
        public void RoundTrip_StorageCradlesAndMutationCradles()
        {
            BootToGame();
            Staff("Warehouse", "StorageTank", "Stockman");
            Staff("Lab_Gothic", "Terminal", "LabTech");
            // The burning corpse must be unlocked, or the capsule's TryStart below would have
            // nothing to make.
            Find<LabMonsterUnlockRegistry>().Unlock(Monster("BurningCorpse"));
            Cradle cradle = Staff("Lab_Gothic", "Cradle", null, 2).GetComponent<CradleView>().Cradle;
            MutationCradle capsule = Staff("Lab_Gothic", "MutationCapsule", null, 4).GetComponent<MutationCradleView>().Cradle;
            Warehouse.AddStock(Monster("Zombie"), 3);
            Warehouse.AddStock(Monster("Goblin"), 2);
            Assert.True(Manager.ProductionSystem.TryStart(cradle, Monster("Skeleton")));
            Assert.True(Manager.MutationProductionSystem.TryStart(capsule, Monster("BurningCorpse"), 2));
            Assert.True(Game.Click("Btn_Speed2"));
            Game.Wait(1.5f);
            // Pausing freezes progress, so the panel and cradle texts read now can equal those
            // read after the load.
            Assert.True(Game.Click("Btn_Pause"));
            Assert.True(Game.Click("WarehouseHudButton"));
            Game.Wait(0.5f);
            string warehouse = WarehousePanel();
            Assert.Contains("Зомби 0/2", warehouse);
            Assert.True(Game.Point("Cradle(Clone)"));
            Game.MouseButton(0);
            string growing = Shown("CradleStatus");
            Assert.Contains("Скелет растет", growing);

            SaveQuitAndLoad();
            Assert.True(Game.Click("WarehouseHudButton"));
            Game.Wait(0.5f);
            Assert.Equal(warehouse, WarehousePanel());
            Assert.True(Game.Point("Cradle(Clone)"));
            Game.MouseButton(0);
            // The growing skeleton's status, with its progress, matches the text from before the
            // save.
            Assert.Equal(growing, Shown("CradleStatus"));
            Assert.True(Game.Click("Btn_Speed3"));
            Game.Wait(20f);
            // The capsule was started for two monsters. At top speed they finish and both go to
            // free stock, so the mutation run resumed with its count.
            Assert.Equal(2, Warehouse.GetFreeStock(Monster("BurningCorpse")));
        }
        [Fact]
        public void RoundTrip_BasicAndSpecialOrders_ContractsAreNotSaved()
        {
            BootToGame();
            Staff("Sales", "SellerTable", "Seller");
            Staff("Warehouse", "StorageTank", "Stockman");
            Manager.Prestige.Gain(10);
            StorySeen();
            Assert.True(Game.Click("Btn_Speed3"));
            // Two hundred seconds at top speed give the order services time to fill their lists.
            Game.Wait(200f);
            Assert.True(Game.Click("Btn_Pause"));
            Assert.True(Manager.ContractSystem.TryAccept(Manager.ContractSystem.Offers[0]));
            // Builds one string per active order, basic ones with client and required amount and
            // special ones with remaining days, so order and contents are compared together.
            string[] Orders() => Find<BasicOrdersService>().ActiveOrders.Select(o => o.Id + " " + o.ClientLabel + " " + o.Required)
                .Concat(Find<SpecialOrdersService>().ActiveOrders.Select(o => o.Id + " " + o.RemainingDays)).ToArray();
            string[] orders = Orders();
            // Four orders in all; the panel check after the load shows two of them are special.
            Assert.Equal(4, orders.Length);

            SaveQuitAndLoad();
            Assert.Equal(orders, Orders());
            Assert.True(Game.Click("SpecialOrdersButton"));
            Game.Wait(0.5f);
            Assert.Contains("АКТИВНЫХ: 2", Game.Show());
            // Contracts have no section in the save: an accepted one is not brought back.
            Assert.Empty(Manager.ContractSystem.ActiveContracts);

            // A save the special orders reject (an order definition the catalog no longer has) changes nothing.
            var special = Find<SpecialOrdersService>();
            // A restore that names a definition the catalog does not hold returns false. The next
            // line shows the running orders were left as they were.
            Assert.False(special.TryRestoreState(new List<SpecialOrderRuntime>(), 0, new[] { 1 }, new[] { "нет-такого" },
                new Dictionary<string, int>(), new string[0]));
            Assert.Equal(orders, Orders());
            var catalog = new SpecialOrderCatalogState();
            catalog.SetDefs(new[] { new SpecialOrderDef { Id = "a", CustomerId = "lm" } });
            catalog.NotifySucceeded("a");
            catalog.MarkCustomerSpawned("lm", 2);
            // The rejected runtime restore keeps the completed id and the spawn day of 2 instead
            // of the 0 it was given.
            Assert.False(catalog.TryRestoreRuntimeState(new[] { 1 }, new string[0], new Dictionary<string, int> { ["lm"] = 0 }));
            Assert.Equal(new[] { "a" }, catalog.CompletedDefIds);
            Assert.Equal(2, catalog.LastSpawnDayByCustomer["lm"]);
        }

        [Fact]
        public void RoundTrip_SelectionAndMutationResearch()
        {
            BootToGame();
            Staff("Warehouse", "StorageTank", "Stockman");
            Staff("Warehouse", "StorageTank", "Stockman", 2);
            Staff("Lab_Gothic", "Terminal", "LabTech");
            Staff("Lab_Gothic", "Cradle", null, 2);
            Room("Lab_Modern").Room.RestoreAccessState(RoomAccessState.Open);
            Warehouse.AddStock(Monster("Zombie"), 3);
            Warehouse.AddStock(Monster("Skeleton"), 3);
            // Opens the selection lab and fills the left and right flasks with different monsters
            // and genes before starting.
            ClickWorld("Lab_Selection");
            Fill("Colb_Left", "Monster_Zombie", "GenePicker_Left_Colb/Gene1");
            Fill("Colb_Right", "Monster_Skeleton", "GenePicker_Right_Colb/Gene2");
            Assert.True(Game.Click("StartSelectionButton"));
            Assert.True(Game.Click("ExitButtonLab"));
            Game.Wait(1f);
            ClickWorld("Lab_Mutation");
            Fill("Colb_Monster", "Monster_Zombie");
            ClickWorld("Colb_Victim", 0.5f);
            Assert.True(Game.Click("Employee_0"));
            // Seeds Unity's random generator so the mutation lever gives the same result on every
            // run.
            UnityEngine.Random.InitState(9);
            Assert.True(Game.Click("MutationLever"));
            Game.Wait(5f);
            Assert.True(Game.Click("ExitButtonMutation"));
            Assert.True(Game.Click("Btn_Speed3"));
            // Research runs for a while at top speed and is then paused, so the remaining seconds
            // can be compared exactly.
            Game.Wait(10f);
            Assert.True(Game.Click("Btn_Pause"));
            string Labs() => $"{Find<LabProductionController>().Phase} {Find<LabProductionController>().RemainingResearchSeconds} " +
                $"{Find<LabMutationProductionController>().Phase} {Find<LabMutationProductionController>().RemainingResearchSeconds}";
            string labs = Labs();
            Assert.StartsWith("Researching", labs);

            SaveQuitAndLoad();
            Assert.Equal(labs, Labs());
            // The mutation lab names the monster it is researching after the load.
            Assert.Contains("Изучение: Пылающий мертвец", Game.Show());
        }

        [Fact]
        public void LabRestores_TakeOneMonsterInBothFlasks_AndARejectedMutationLeavesTheLabEditable()
        {
            BootToGame();
            Staff("Warehouse", "StorageTank", "Stockman");
            Room("Lab_Modern").Room.RestoreAccessState(RoomAccessState.Open);
            var selection = Find<LabSelectionController>();
            // The game's recipes all take two kinds; a recipe by genes alone lets one kind fill both flasks.
            typeof(LabSelectionController).GetField("_recipes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(selection, LabSelectionRecipes.Parse("Ген,Антиген,Результат,Источник,Антипод\nГниение,Голод,Гуль\n"));
            // A restore with the zombie in both flasks is accepted under the gene-only recipe.
            Assert.True(Find<LabProductionController>().TryRestoreState(LabProductionPhase.Researching, Monster("Zombie"), "Гниение",
                Monster("Zombie"), "Голод", Monster("Ghoul"), 3, 3, 3, 3, 600f, 300f, null, 0L, selection));

            ClickWorld("Lab_Mutation");
            // This mutation restore is rejected. The flask can still be filled afterwards, so the
            // rejection left the lab editable.
            Assert.False(Find<LabMutationProductionController>().TryRestoreState(LabMutationPhase.Researching, Monster("Zombie"),
                MutagenId.Fire, Monster("BurningCorpse"), 600f, 0f));
            Fill("Colb_Monster", "Monster_Zombie");
            Assert.Contains("МУТАЦИИ: Зомби", Game.Show());
        }

        [Fact]
        public void RoundTrip_ClockSpeedAndReports()
        {
            BootToGame();
            Manager.Economy.Pay(300);
            Assert.True(Game.Click("Btn_Speed3"));
            // Sets the clock to sixty seconds before the end of the first day, so one second at
            // top speed moves it into day 2.
            WorldClock.Instance.RestoreState(86400 - 60);
            Game.Wait(1f);
            // Speed 2 is picked before pausing, so the load must restore both the pause and the
            // tier.
            Assert.True(Game.Click("Btn_Speed2"));
            Assert.True(Game.Click("Btn_Pause"));
            string time = Shown("DayText") + " " + Shown("TimeText");
            Assert.StartsWith("День 2", time);

            SaveQuitAndLoad();
            Assert.Equal(time, Shown("DayText") + " " + Shown("TimeText"));
            Assert.True(WorldClock.Instance.IsPaused);
            Assert.Equal(2, WorldClock.Instance.SpeedTier);
            Assert.True(Game.Click("Btn_Reports"));
            Game.Wait(0.5f);
            // The earlier payment of 300 appears in the reports.
            Assert.Contains("300", Game.Show());
        }
        [Fact]
        public void RoundTrip_CthulhuRitual_GrowsOnWithItsLasersLocked()
        {
            BootToGame();
            Room("RitualHall").Room.RestoreAccessState(RoomAccessState.Open);
            // Restores each laser at a set cell, with a rotation cast from degrees, instead of
            // placing it by hand.
            foreach (var (laser, x, y, turn) in new[] { ("GreenLaser", 3, 0, 0), ("BlueLaser", 4, 5, 180), ("VioletLaser", 0, 2, 90), ("RedLaser", 7, 3, 270) })
                Assert.True(Manager.PlacementController.TryRestoreItem(Data<PlaceableData>("Placeables/" + laser), Room("RitualHall"),
                    new Vector2Int(x, y), Vector2Int.one, (PlacementRotation)turn, null, out _));
            Assert.True(Game.Click("Btn_Speed3"));
            Game.Wait(1f);
            Assert.True(Game.Click("Btn_Pause"));
            Cradle Growth() => GameObject.Find("RitualHall/CthulhuCradle").GetComponent<CradleView>().Cradle;
            double progress = Growth().Progress;
            // The ritual cradle grows while the clock runs, so progress above zero shows the
            // ritual started.
            Assert.True(progress > 0);

            SaveQuitAndLoad();
            Assert.True(Find<CthulhuLaserRitual>().HasStarted);
            Assert.Equal(progress, Growth().Progress);
            // Every restored laser emitter in the hall comes back with its interactions locked.
            Assert.All(Room("RitualHall").PlacedItems.Where(i => i.GetComponent<CthulhuLaserEmitter>() != null), l => Assert.True(l.AreInteractionsLocked));
        }

        [Fact]
        public void RoundTrip_CameraCultistAndAssistantHint_InTheSideFilesOfANameWithASpace()
        {
            const string intro = "Кто я? Моё имя не важно.", green = "Я вижу, вы немалого добились";
            BootToGame();
            // Marks the day hint as shown, so the test can check that this flag survives in its
            // side file.
            Find<AssistantDayHintService>().ApplySaveState(new AssistantDayHintSaveSnapshot { Shown = true });
            // Six open rooms, as a loaded save brings them (no room opened in play: the green laser's event waits).
            foreach (string room in new[] { "Hall", "Sales", "Warehouse", "Library", "Gallery" }) Room(room).Room.RestoreAccessState(RoomAccessState.Open);
            // Three days less sixty seconds; one second at top speed crosses the day boundary and
            // brings the intro.
            WorldClock.Instance.RestoreState(3 * 86400 - 60);
            Assert.True(Game.Click("Btn_Speed3"));
            Game.Wait(1f);
            Assert.Contains(intro, Game.Show());
            Assert.True(Game.Click("OkButton"));
            Assert.True(Game.Click("Btn_Pause"));
            // Holding W for half a second moves the camera away from the position checked on the
            // next line.
            InputDriver.Hold(Key.W, true);
            Game.Wait(0.5f);
            InputDriver.Hold(Key.W, false);
            Game.Wait(0.1f);
            Vector3 camera = Camera.main.transform.position;
            Assert.NotEqual(new Vector3(3f, 14f, -9f), camera);

            SaveQuitAndLoad("Моя игра");
            // The camera comes back within 0.01 of its saved position, read from the side file of
            // a slot named with a space.
            Assert.True((Camera.main.transform.position - camera).magnitude < 0.01f);
            Assert.True(Find<CultistEventService>().HasFired(CultistEventId.Intro));
            // The triggers are looked at again after the load: the six open rooms bring the green laser's event.
            Assert.Contains(green, Game.Show());
            // The intro already fired before the save and is not shown again.
            Assert.DoesNotContain(intro, Game.Show());
            Assert.True(Find<AssistantDayHintService>().HasShown);
        }
    }
}
