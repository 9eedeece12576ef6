/*
 * Checks hiring, cradle growth, mutation capsules, storage capacity and the warehouse panel in two
 * ways: by driving the running game with simulated clicks, keys and floor points, and by calling
 * the services directly with small fakes. The UI tests start from BootToGame and build what they
 * need by repeating the player's own steps. Buy places an item, Hire picks a role and clicks a
 * room, and the Equip helpers chain these in the order the game requires: a terminal before a lab
 * tech, a storage tank before a stockman, a warehouse before a capsule. The rule tests build
 * Storage, ProductionSystem, MutationProductionSystem and WarehouseLogisticsService around fakes
 * for capacity, stock, unlocks and jobs, then advance time with Tick so each threshold can be hit
 * exactly.
 */
using System.Collections.Generic;
using System.Linq;
using Landenia;
using RAID.Ralvelia;
using TMPro;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Employees, cradles, mutation cradles, storage and the warehouse panel.</summary>
    public class StaffTests : GameTestBase
    {
        /// <summary>
        /// Resources.Load returns null when no asset lies at the path, so a misspelled role name
        /// surfaces later as a null role rather than failing here.
        /// </summary>
        static EmployeeRoleData Role(string name) => Resources.Load<EmployeeRoleData>("Data/Employees/" + name);
        /// <summary>
        /// The true argument includes inactive children, so the target is still found after
        /// assignment mode has hidden it, which the Escape check in the first test relies on.
        /// </summary>
        static EmployeeAssignmentTargetView Target(string room) => Room(room).GetComponentInChildren<EmployeeAssignmentTargetView>(true);
        /// <summary>
        /// FindObjectsByType skips inactive objects by default, and Single throws unless exactly
        /// one active spawn point in the scene sits under an item of that room, so this is only
        /// used where the room holds one seated item.
        /// </summary>
        static EmployeeSpawnPoint Seat(string room) => Object.FindObjectsByType<EmployeeSpawnPoint>(FindObjectsSortMode.None)
            .Single(s => s.GetComponentInParent<PlacedItem>().RoomGrid == Room(room));
        /// <summary>
        /// Storage keeps a count per monster and has no key for a monster never added, so such a
        /// monster reads as 0 instead of throwing.
        /// </summary>
        static int Stored(string monster) => Manager.Storage.Monsters.TryGetValue(Monster(monster), out int n) ? n : 0;

        /// <summary>Opens the shop, clicks the item's card and clicks a floor cell of the room.</summary>
        void Buy(string item, string room, int x, int y)
        {
            // The open button is clicked only when the catalog is hidden, so consecutive purchases
            // reuse the panel that is already open.
            if (!BuildCatalogPanel.Instance.IsShown) Assert.True(Game.Click("BuildOpenButton"));
            Game.Wait(1.5f);
            Assert.True(Game.Click("Item_" + item + "/Btn_Buy"));
            // The point string names a room and a floor cell in that room's grid, here "room x y".
            Assert.True(Game.Point($"{room} {x} {y}"));
            Game.MouseButton(0);
            Game.Wait(0.5f);
            // Escape is pressed after placing, so the next helper starts with no build mode left
            // active.
            Game.Key("Escape");
        }

        /// <summary>Opens the hiring catalog and clicks the role's card.</summary>
        void PickRole(string role)
        {
            // As in Buy, the catalog is opened only when hidden; after a successful hire it comes
            // back shown, so chained hires skip this click.
            if (!EmployeeCatalogController.Instance.IsShown) Assert.True(Game.Click("EmployeeOpenButton"));
            Game.Wait(1f);
            // The click returns false when the role's card cannot be picked, for example when no
            // room has a workplace for it, as the first test checks.
            Assert.True(Game.Click("Role_" + role + "/Btn_Hire"));
        }

        void Hire(string role, string room)
        {
            PickRole(role);
            // The front corner of the room: in the lab the selection station stands at the back.
            Assert.True(Game.Point(room + " 0 0"));
            Game.MouseButton(0);
            Game.Wait(0.5f);
        }

        /// <summary>A working lab: a terminal and a lab tech beside what already stands there.</summary>
        void EquipLab()
        {
            // The terminal is bought first because a lab tech can only be hired into a room that
            // offers his workplace and seat.
            Buy("Terminal", "Lab_Gothic", 0, 0);
            Hire("LabTech", "Lab_Gothic");
        }

        /// <summary>A working warehouse: repaired, a storage tank and a stockman.</summary>
        void EquipWarehouse()
        {
            // The warehouse must be open before its tank counts (see the storage test), and the
            // tank must stand before a stockman can be hired.
            Repair("Warehouse");
            Buy("StorageTank", "Warehouse", 0, 0);
            Hire("Stockman", "Warehouse");
        }

        /// <summary>
        /// Mutation: a capsule in a working lab (its price in prestige granted), a stockman to bring
        /// it monsters, and the burning corpse studied, as the mutation lab's research would do.
        /// </summary>
        void EquipMutation()
        {
            // 150 prestige is granted so that the capsule can be bought.
            Manager.Prestige.Gain(150);
            // Once the burning corpse is unlocked, the capsule offers it as its mutant, which the
            // mutation test reads as the default choice.
            Find<LabMonsterUnlockRegistry>().Unlock(Monster("BurningCorpse"));
            // The warehouse comes first so that a stockman exists to deliver zombies from stock to
            // the capsule.
            EquipWarehouse();
            // The capsule takes cell 4 0, leaving cell 0 0 free for the terminal and for the
            // hiring click that follows.
            Buy("MutationCapsule", "Lab_Gothic", 4, 0);
            EquipLab();
        }

        /// <summary>
        /// The service is built around the given economy with a fresh empty roster, so rule tests
        /// can check money changes without touching the game's own employee registry.
        /// </summary>
        static EmployeeHiringService Hiring(Economy economy) =>
            new EmployeeHiringService(economy, new EmployeeRoster(), new EmployeeAssignmentService(), new EmployeeVisualService(null));

        /// <summary>
        /// A capacity source whose value a test sets by hand, to enlarge storage in the middle of a
        /// run.
        /// </summary>
        sealed class FixedCapacity : IStorageCapacitySource
        {
            public int Capacity { get; set; }
        }

        /// <summary>A stock that refuses the first <see cref="Refusals"/> adds.</summary>
        sealed class RefusingStock : IFreeMonsterStock
        {
            /// <summary>
            /// Records the monsters the stock accepted, in order, so a test can compare the whole
            /// sequence.
            /// </summary>
            public readonly List<MonsterData> Added = new List<MonsterData>();
            public int Refusals;
            /// <summary>
            /// HasSpace is always true, so only TryAdd's counted refusals decide whether a monster
            /// is taken.
            /// </summary>
            public bool HasSpace => true;
            public int GetFreeCount(MonsterData monster) => Added.Count(m => m == monster);
            /// <summary>
            /// List.Remove drops the first equal entry and returns false when there is none.
            /// </summary>
            public bool TryConsume(MonsterData monster) => Added.Remove(monster);
            public bool TryAdd(MonsterData monster)
            {
                // Each refusal uses up one unit of Refusals: with Refusals = 1 the first add
                // returns false and the second is stored.
                if (Refusals > 0) { Refusals--; return false; }
                Added.Add(monster);
                return true;
            }
        }

        /// <summary>
        /// The Monsters field is public so a test can swap in a different list of the same length
        /// and check that the panels rebuild their options.
        /// </summary>
        sealed class Unlocks : IMonsterUnlockSource
        {
            public MonsterData[] Monsters;
            public Unlocks(params MonsterData[] monsters) => Monsters = monsters;
            public bool IsUnlocked(MonsterData monster) => Monsters.Contains(monster);
            public IEnumerable<MonsterData> GetUnlocked() => Monsters;
        }

        /// <summary>
        /// A fake warehouse process that counts down the monsters it still needs, one per transfer.
        /// </summary>
        sealed class Job : IWarehouseProcess
        {
            public Job(string id, WarehouseProcessPriority priority, long queueIndex, int count)
            {
                Id = id;
                Priority = priority;
                QueueIndex = queueIndex;
                Left = count;
            }

            public int Left;
            public string Id { get; }
            public string DisplayName => Id;
            public WarehouseProcessPriority Priority { get; }
            public long QueueIndex { get; }
            public bool CanBeAssigned => !IsComplete;
            public bool IsComplete => Left <= 0;
            /// <summary>
            /// Settable so the logistics test can mark a process as having all of its remaining
            /// monsters in stock.
            /// </summary>
            public bool HasFullRemainingStock { get; set; }
            /// <summary>
            /// Post-decrement returns true while Left was still positive. With count 1, the first
            /// call returns true and leaves 0, so IsComplete becomes true; a further call returns
            /// false and leaves -1, and IsComplete stays true.
            /// </summary>
            public bool TryTransferOneMonster() => Left-- > 0;
        }

        // ------------------------------------------------------------------ jobs

        [Fact]
        public void Hiring_AStockman_PaysHisCost_AssignmentShowsRooms_AndEscapeCancels()
        {
            BootToGame();
            Assert.True(Game.Click("EmployeeOpenButton"));
            Game.Wait(1f);
            // Game.Show returns the visible UI as text; the stockman's card appears under his
            // Russian role name.
            Assert.Contains("RoleName: Кладовщик", Game.Show());
            // No room has a workplace for a stockman yet: his card cannot be picked.
            Assert.False(Game.Click("Role_Stockman/Btn_Hire"));
            Assert.True(Game.Click("Btn_CloseEmployees"));

            Repair("Warehouse");
            Buy("StorageTank", "Warehouse", 0, 0);
            // Money is read after the tank has been bought, so later comparisons isolate what the
            // hire itself costs.
            double money = Manager.Economy.Money;

            PickRole("Stockman");
            var mode = Find<EmployeeAssignmentModeController>();
            Assert.True(mode.IsActive);
            // While a role is being assigned, every room shows its target, but only the warehouse,
            // which now has a tank, accepts it.
            Assert.True(Target("Warehouse").gameObject.activeSelf && Target("Warehouse").CanInteract);
            Assert.True(Target("Lab_Gothic").gameObject.activeSelf && !Target("Lab_Gothic").CanInteract);
            Game.Key("Escape");
            Game.Wait(0.5f);
            Assert.False(mode.IsActive);
            Assert.False(Target("Warehouse").gameObject.activeSelf);
            // Cancelling with Escape hides the targets and charges nothing.
            Assert.Equal(money, Manager.Economy.Money);

            Hire("Stockman", "Warehouse");

            // A stockman costs 800.
            Assert.Equal(money - 800, Manager.Economy.Money);
            Assert.Equal(1, Room("Warehouse").Room.GetAssignedEmployeeCount(Role("Stockman")));
            Assert.Equal(1, Manager.EmployeeRegistry.Count);
            Assert.True(Seat("Warehouse").IsOccupied);
            // A hired stockman counts at once as operational for the shipment rate.
            Assert.Equal(1, Manager.ShipmentRateService.GetOperationalStockmanCount());
            // The catalog comes back after a hire, for the next one.
            Assert.True(EmployeeCatalogController.Instance.IsShown);
        }

        [Fact]
        public void Hiring_AButler_GivesPrestige_AndDismissingHimTakesItBackAndFreesHisSeat()
        {
            BootToGame();
            Repair("Hall");
            Buy("ButlerPost", "Hall", 0, 0);
            double money = Manager.Economy.Money;
            int prestige = Manager.Prestige.Points;

            Hire("Butler", "Hall");
            // A butler costs 1500 and adds 20 prestige.
            Assert.Equal(money - 1500, Manager.Economy.Money);
            Assert.Equal(prestige + 20, Manager.Prestige.Points);
            EmployeeSpawnPoint seat = Seat("Hall");
            Assert.True(seat.IsOccupied);

            Employee butler = Manager.EmployeeRegistry.Employees.Single();
            // Dismissing the butler returns true and undoes his prestige, his seat and his room
            // assignment, but not his hiring cost.
            Assert.True(Manager.EmployeeRegistry.Dismiss(butler));
            Assert.Equal(prestige, Manager.Prestige.Points);
            Assert.False(seat.IsOccupied);
            Assert.Equal(0, Room("Hall").Room.AssignedEmployeeCount);
            Assert.Equal(0, Manager.EmployeeRegistry.Count);
        }

        [Fact]
        public void Cradle_SelectedOpensItsPanel_GrowsAZombieIntoStorage_AndStops()
        {
            BootToGame();
            Buy("Cradle", "Lab_Gothic", 2, 0);
            ClickWorld("Cradle(Clone)", 0.1f);
            Assert.Equal("Колба роста", Shown("CradleTitle"));
            Assert.Equal("Простаивает", Shown("CradleStatus"));
            // The choice offers the monsters the lab has studied; the user picks one.
            var choice = GameObject.Find("HUD/CradlePanel/MonsterDropdown").GetComponent<TMP_Dropdown>();
            // The options appear in this order; TMP_Dropdown names its items "Item index: text",
            // which the clicks below use.
            Assert.Equal(new[] { "Зомби", "Скелет", "Гоблин" }, choice.options.Select(o => o.text));
            Assert.True(Game.Click("MonsterDropdown"));
            Assert.True(Game.Click("Item 1: Скелет"));
            Assert.Equal("Скелет", Shown("MonsterChoice"));
            Assert.True(Game.Click("MonsterDropdown"));
            Assert.True(Game.Click("Item 0: Зомби"));
            Assert.Equal("Зомби", Shown("MonsterChoice"));

            // Without a terminal and a lab tech the lab runs no process: the cradle does not grow.
            Assert.True(Game.Click("Btn_Grow"));
            // Speed tier 3 makes each real-time wait cover more game time.
            Assert.True(Game.Click("Btn_Speed3"));
            Game.Wait(2f);
            Assert.Equal("Зомби растет: 0%", Shown("CradleStatus"));
            // While it grows the monster cannot be changed.
            Assert.False(choice.interactable);

            EquipLab();
            // The cradle is clicked again to reopen its panel after the shopping and hiring of
            // EquipLab.
            ClickWorld("Cradle(Clone)", 0.1f);
            // Eight seconds at top speed grow one zombie into storage, and the status shows the
            // cradle growing the same monster again right after the harvest.
            Game.Wait(8f);
            Assert.Equal(1, Stored("Zombie"));
            Assert.Contains("Зомби растет", Shown("CradleStatus"));

            Assert.True(Game.Click("Btn_StopGrowth"));
            string stopped = Shown("CradleStatus");
            Assert.Contains("Зомби - остановлено", stopped);
            // Unchanged status text after three seconds shows that a stopped cradle makes no
            // progress.
            Game.Wait(3f);
            Assert.Equal(stopped, Shown("CradleStatus"));
            Assert.Equal(1, Stored("Zombie"));
            Assert.True(choice.interactable);

            // A click elsewhere in the room closes the panel.
            Assert.True(Game.Point("Lab_Gothic 5 0"));
            Game.MouseButton(0);
            // Shown gives null once the panel is closed.
            Assert.Null(Shown("CradleStatus"));
        }

        [Fact]
        public void MutationCradle_IrradiatesZombiesFromStockIntoBurningCorpses()
        {
            BootToGame();
            EquipMutation();
            // Two zombies in stock are the raw material the capsule irradiates.
            Manager.Storage.TryAdd(Monster("Zombie"));
            Manager.Storage.TryAdd(Monster("Zombie"));

            ClickWorld("MutationCapsule(Clone)", 0.1f);
            Assert.Equal("Мутационная капсула", Shown("CapsuleTitle"));
            Assert.Equal("Пылающий мертвец", Shown("MutantChoice"));
            // The quantity starts at 1; one press raises it to 2, so the batch needs both zombies.
            Assert.True(Game.Click("Btn_QuantityPlus"));
            Assert.Equal("2", Shown("CapsuleQuantity"));
            Assert.True(Game.Click("Btn_Irradiate"));
            Assert.Equal("Ждём доставку со склада", Shown("CapsuleStatus"));

            Assert.True(Game.Click("Btn_Speed3"));
            // Twenty seconds at top speed let the stockman deliver both zombies and the capsule
            // irradiate them, emptying the zombie stock and leaving the capsule idle.
            Game.Wait(20f);
            Assert.Equal(0, Stored("Zombie"));
            Assert.Equal(2, Stored("BurningCorpse"));
            Assert.Equal("Простаивает", Shown("CapsuleStatus"));
        }

        [Fact]
        public void WarehousePanel_ShowsStockAndTheQueue_DiscardsStock_AndTogglesAStockman()
        {
            BootToGame();
            EquipMutation();
            Manager.Storage.TryAdd(Monster("Zombie"));
            Manager.Storage.TryAdd(Monster("Skeleton"));

            Assert.True(Game.Click("WarehouseHudButton"));
            Game.Wait(0.5f);
            string shown = Game.Show();
            // The one tank raises capacity from 10 to 20, and two monsters are stored.
            Assert.Contains("Занято: 2 / 20", shown);
            Assert.Contains("Name: Зомби", shown);
            Assert.Contains("Name: Скелет", shown);
            Assert.Contains("Нет процессов", shown);
            // Rows go by name: the skeleton's row is the last.
            Assert.True(Game.Click("Btn_Discard"));
            Game.Wait(0.5f);
            Assert.Equal(0, Stored("Skeleton"));
            Assert.Equal(1, Stored("Zombie"));
            Assert.Contains("Занято: 1 / 20", Game.Show());
            Assert.True(Game.Click("WarehousePanel/Header/CloseButton"));

            // A mutation batch waits on its delivery from stock: a process in the queue.
            Assert.True(Game.Click("Btn_Pause"));
            ClickWorld("MutationCapsule(Clone)", 0.1f);
            Assert.True(Game.Click("Btn_Irradiate"));
            MutationCradle capsule = Find<MutationCradleView>().Cradle;
            // The batch keeps the default quantity of 1.
            Assert.Equal(1, capsule.RequestedCount);
            Assert.True(Game.Click("WarehouseHudButton"));
            Game.Wait(0.5f);
            Assert.Equal("Мутация", Shown("Title"));
            Assert.Equal("Зомби 0/1", Shown("Progress"));
            Assert.Equal("Ждёт складиста", Shown("Status"));

            // Clicking the process's stockman button assigns the free stockman by hand.
            Assert.True(Game.Click("Btn_Stockman"));
            Game.Wait(0.5f);
            Assert.Equal("Складист работает — клик снять", Shown("Status"));
            Assert.Contains("Кладовщики: свободно 0 из 1", Game.Show());
            // Stopped, the batch takes no new stockman, but the one at work can still be taken off.
            ClickWorld("MutationCapsule(Clone)", 0.1f);
            // Stopping the batch leaves its stockman at work; the next click takes him off.
            Assert.True(Game.Click("Btn_StopIrradiation"));
            Assert.Equal("Складист работает — клик снять", Shown("Status"));
            Assert.True(Game.Click("Btn_Stockman"));
            Game.Wait(0.5f);
            Assert.Contains("Кладовщики: свободно 1 из 1", Game.Show());
            // Restarting after the player took the stockman off marks the process as skipped, so
            // automatic assignment passes it by.
            Assert.True(Game.Click("Btn_Irradiate"));
            Game.Wait(0.5f);
            Assert.Equal("Пропущено игроком — клик назначить", Shown("Status"));

            // Skipped by the player, the process gets no stockman and nothing is delivered.
            Assert.True(Game.Click("Btn_Speed3"));
            Game.Wait(3f);
            Assert.Equal(0, capsule.DeliveredCount);
            // Toggling the skipped process assigns the stockman again, and within three seconds
            // the zombie is delivered and the process leaves the queue.
            Assert.True(Game.Click("Btn_Stockman"));
            Game.Wait(3f);
            Assert.Equal(1, capsule.DeliveredCount);
            Assert.Equal(0, Stored("Zombie"));
            Assert.Contains("Нет процессов", Game.Show());
        }

        // ------------------------------------------------------------------ rules

        [Fact]
        public void Hiring_IsRefusedWithoutMoney_WithoutAWorkplace_AndWithoutASeat()
        {
            BootToGame();
            EmployeeRoleData stockman = Role("Stockman");
            // Opening the room this way sets its state without paying for a repair.
            Room("Warehouse").Room.RestoreAccessState(RoomAccessState.Open);
            // A separate economy with 5000 keeps these checks off the game's own money.
            EmployeeHiringService rich = Hiring(new Economy(5000));

            // No workplace: a warehouse without a storage tank, and a lab, which takes no stockman.
            Assert.False(rich.CanHireAndAssign(stockman, Room("Warehouse")));
            Assert.False(rich.CanHireAndAssign(stockman, Room("Lab_Gothic")));
            Staff("Warehouse", "StorageTank");

            // 700 is less than the stockman's 800, so hiring fails and leaves the money untouched.
            var poorEconomy = new Economy(700);
            Assert.False(Hiring(poorEconomy).TryHireAndAssign(stockman, Room("Warehouse"), out _));
            Assert.Equal(700, poorEconomy.Money);

            Assert.True(rich.TryHireAndAssign(stockman, Room("Warehouse"), out Employee hired));
            Assert.Same(Room("Warehouse").Room, hired.AssignedRoom);
            // The tank's one workplace is taken.
            Assert.False(rich.CanHireAndAssign(stockman, Room("Warehouse")));

            // A second tank adds a workplace; without its seat there is still nowhere to sit.
            PlacedItem second = Staff("Warehouse", "StorageTank", null, 2);
            GameObject seat = second.GetComponentInChildren<EmployeeSpawnPoint>().gameObject;
            // With the seat deactivated, the room reports two workplaces but hiring is still
            // refused; reactivating the seat allows it again.
            seat.SetActive(false);
            Assert.Equal(2, Room("Warehouse").GetWorkplaceCount());
            Assert.False(rich.CanHireAndAssign(stockman, Room("Warehouse")));
            seat.SetActive(true);
            Assert.True(rich.CanHireAndAssign(stockman, Room("Warehouse")));
        }

        [Fact]
        public void Storage_HoldsUpToItsCapacity_WhichStorageTanksInOpenRoomsRaise()
        {
            BootToGame();
            Storage storage = Manager.Storage;
            // With no tank, storage holds 10.
            Assert.Equal(10, storage.Capacity);
            for (int i = 0; i < 10; i++) Assert.True(storage.TryAdd(Monster("Zombie")));
            Assert.False(storage.HasSpace);
            Assert.False(storage.TryAdd(Monster("Skeleton")));

            Staff("Warehouse", "StorageTank");
            Assert.Equal(20, storage.Capacity);
            Assert.True(storage.TryAdd(Monster("Skeleton")));
            // Eleven monsters sit in capacity 20: lowering by 9 leaves 11, which still fits, while
            // lowering by 10 leaves 10, which does not.
            Assert.False(storage.CanDecreaseCapacityBy(10));
            Assert.True(storage.CanDecreaseCapacityBy(9));

            // A tank counts only while its room is open.
            Room("Warehouse").Room.RestoreAccessState(RoomAccessState.AvailableForRepair);
            // Capacity falls back to 10 while 11 monsters remain stored, so storage keeps the
            // excess but reports no space.
            Assert.Equal(10, storage.Capacity);
            Assert.False(storage.HasSpace);
            Assert.True(storage.TryRemove(Monster("Skeleton")));
            // The only skeleton is gone after the first removal, so the second fails and the count
            // stays at 10.
            Assert.False(storage.TryRemove(Monster("Skeleton")));
            Assert.Equal(10, storage.Count);
        }

        [Fact]
        public void Cradle_GoesIdleGrowingStoppedReady_AndRefusesAnotherMonsterWhileGrowingOrReady()
        {
            var cradle = new Cradle(Resources.Load<CradleData>("Data/Cradles/GrowthCradle"));
            MonsterData zombie = Monster("Zombie"), skeleton = Monster("Skeleton");
            Assert.True(cradle.IsIdle);
            // Starting fails while no monster is chosen.
            Assert.False(cradle.TryStart());
            Assert.False(cradle.CanChooseMonster(Monster("Cthulhu"), true));

            Assert.True(cradle.TryChooseMonster(zombie, true));
            Assert.True(cradle.IsIdle);
            Assert.True(cradle.TryStart());
            Assert.True(cradle.IsGrowing);
            Assert.False(cradle.IsIdle || cradle.IsStopped || cradle.IsReady);
            Assert.False(cradle.TryChooseMonster(skeleton, true));

            // At 1000 progress the cradle is stopped; the next Tick adds nothing, so progress
            // stays at 1000.
            cradle.Tick(1000);
            Assert.True(cradle.TryStop());
            Assert.True(cradle.IsStopped);
            Assert.False(cradle.IsGrowing || cradle.IsIdle);
            cradle.Tick(1000);
            Assert.Equal(1000, cradle.Progress);
            // Choosing the same monster again resumes it where it stopped.
            Assert.True(cradle.TryChooseMonster(zombie, true));
            Assert.True(cradle.TryStart());
            // A Tick far past the total caps progress at 3600 and makes the cradle ready.
            cradle.Tick(10000);
            Assert.True(cradle.IsReady);
            Assert.False(cradle.IsGrowing);
            Assert.Equal(3600, cradle.Progress);

            // A ready cradle that has been stopped still refuses a different monster; after a
            // restart it yields the zombie and begins growing the next one from 0.
            Assert.True(cradle.TryStop());
            Assert.False(cradle.TryChooseMonster(skeleton, true));
            Assert.True(cradle.TryStart());
            Assert.True(cradle.TryHarvest(out MonsterData grown));
            Assert.Same(zombie, grown);
            Assert.True(cradle.IsGrowing);
            Assert.Equal(0, cradle.Progress);
        }

        [Fact]
        public void Production_GrowsOnlyWhileTheRoomRuns_AndAReadyMonsterWaitsForSpaceInStorage()
        {
            var capacity = new FixedCapacity { Capacity = 1 };
            var storage = new Storage(capacity);
            var production = new ProductionSystem(storage);
            var cradle = new Cradle(Resources.Load<CradleData>("Data/Cradles/GrowthCradle"));
            bool roomRuns = false;
            // The lambda is read on every Tick, so flipping roomRuns switches growth on and off
            // without re-registering the cradle.
            Assert.True(production.TryAddCradle(cradle, () => roomRuns));
            Assert.True(production.TryStart(cradle, Monster("Zombie")));

            // While the room does not run, Tick adds no progress.
            production.Tick(1000);
            Assert.Equal(0, cradle.Progress);

            roomRuns = true;
            // The skeleton fills the single slot, so the zombie grown from 4000 of progress stays
            // ready in the cradle.
            Assert.True(storage.TryAdd(Monster("Skeleton")));
            production.Tick(4000);
            Assert.True(cradle.IsReady);
            Assert.False(storage.Contains(Monster("Zombie")));

            capacity.Capacity = 2;
            // Once there is room, one Tick moves the zombie into storage and restarts growth, and
            // this Tick's 100 already counts toward the next monster.
            production.Tick(100);
            Assert.True(storage.Contains(Monster("Zombie")));
            Assert.True(cradle.IsGrowing);
            Assert.Equal(100, cradle.Progress);
        }

        [Fact]
        public void Logistics_SharesStockmenByPriority_AndAToggledProcessGivesHisStockmanAway()
        {
            BootToGame();
            // Two tanks, each with a stockman, give two operational stockmen; the second tank
            // stands at cell 2.
            Staff("Warehouse", "StorageTank", "Stockman");
            Staff("Warehouse", "StorageTank", "Stockman", 2);

            var logistics = new WarehouseLogisticsService(Manager.ShipmentRateService);
            Assert.Equal(2, logistics.OperationalStockmanCount);
            // Queue indices 0, 1 and 2 follow registration order; priority, not queue position,
            // decides who gets a stockman first.
            var basic = new Job("basic", WarehouseProcessPriority.BasicOrder, 0, 5);
            var special = new Job("special", WarehouseProcessPriority.SpecialOrder, 1, 5);
            var mutation = new Job("mutation", WarehouseProcessPriority.MutationCradle, 2, 1);
            foreach (Job job in new[] { basic, special, mutation }) Assert.True(logistics.TryRegisterProcess(job));

            // One each, by priority: the basic order, lowest, waits.
            logistics.Tick(1);
            Assert.Equal(1, logistics.GetAssignedStockmanCount(special));
            Assert.Equal(1, logistics.GetAssignedStockmanCount(mutation));
            Assert.Equal(0, logistics.GetAssignedStockmanCount(basic));
            Assert.Equal(0, logistics.FreeStockmanCount);

            // Released by the player, the special order's stockman goes to the basic order, and
            // the special order cannot take one back while none is free.
            Assert.True(logistics.TryToggleStockman(special));
            Assert.True(logistics.IsAutoAssignmentSuppressed(special));
            Assert.Equal(1, logistics.GetAssignedStockmanCount(basic));
            Assert.False(logistics.TryToggleStockman(special));

            // 6 monsters a game hour per stockman: in 10 game minutes each working process moves one.
            logistics.Tick(600);
            Assert.True(mutation.IsComplete);
            // The basic order moved one monster (5 to 4), while the special order, having no
            // stockman, still needs 5.
            Assert.Equal(4, basic.Left);
            Assert.Equal(5, special.Left);
            Assert.DoesNotContain(mutation, logistics.Processes);

            // The finished process frees its stockman; a skipped process stays skipped until toggled.
            logistics.Tick(1);
            Assert.Equal(0, logistics.GetAssignedStockmanCount(special));
            Assert.Equal(1, logistics.FreeStockmanCount);
            Assert.True(logistics.TryToggleStockman(special));
            Assert.Equal(1, logistics.GetAssignedStockmanCount(special));

            // With all of its monsters in stock, the first process takes every free stockman.
            Assert.True(logistics.TryToggleStockman(special));
            basic.HasFullRemainingStock = true;
            logistics.Tick(1);
            Assert.Equal(2, logistics.GetAssignedStockmanCount(basic));
        }

        // ------------------------------------------------------------------ mended faults

        static MutationCradleData Capsule => Resources.Load<MutationCradleData>("Data/MutationCradles/MutationCapsule");

        [Fact]
        public void MutationProduction_InARoomThatCannotRunProcesses_NeitherIrradiatesNorUnloads()
        {
            var stock = new RefusingStock();
            // The logistics service is built without a shipment rate service, because these tests
            // feed deliveries to the capsule directly.
            var system = new MutationProductionSystem(stock, new WarehouseLogisticsService(null), null);
            var cradle = new MutationCradle(Capsule);
            bool roomRuns = false;
            Assert.True(system.TryAddCradle(cradle, () => roomRuns));
            Assert.True(system.TryStart(cradle, Monster("BurningCorpse"), 1));
            // TryAcceptDelivery hands the capsule its input directly, bypassing any stockman.
            Assert.True(cradle.TryAcceptDelivery(100));

            // With the room not running, a Tick of 1000 neither advances irradiation nor unloads
            // anything into stock.
            system.Tick(1000);
            Assert.Equal(0, cradle.AverageProgress01);
            Assert.Empty(stock.Added);

            roomRuns = true;
            // When the room runs, one Tick finishes the unit, unloads the mutant into stock and
            // leaves the capsule idle.
            system.Tick(1000);
            Assert.Equal(new[] { Monster("BurningCorpse") }, stock.Added);
            Assert.True(cradle.IsIdle);
        }

        [Fact]
        public void MutationProduction_KeepsAReadyMutant_WhenTheStockRefusesIt()
        {
            var stock = new RefusingStock { Refusals = 1 };
            var system = new MutationProductionSystem(stock, new WarehouseLogisticsService(null), null);
            var cradle = new MutationCradle(Capsule);
            Assert.True(system.TryAddCradle(cradle, () => true));
            Assert.True(system.TryStart(cradle, Monster("BurningCorpse"), 1));
            Assert.True(cradle.TryAcceptDelivery(100));

            // 100 is enough to finish the unit, but the stock refuses it once, so the capsule
            // keeps it as a ready unit.
            system.Tick(100);
            Assert.Empty(stock.Added);
            Assert.True(cradle.HasReadyUnit);

            // The next Tick tries again, the stock accepts, and the capsule goes idle.
            system.Tick(1);
            Assert.Equal(new[] { Monster("BurningCorpse") }, stock.Added);
            Assert.True(cradle.IsIdle);
        }

        [Fact]
        public void MutationCradle_Cancelled_RefundsEveryMonsterTheStockTakes()
        {
            var stock = new RefusingStock { Refusals = 1 };
            var cradle = new MutationCradle(Capsule);
            // A batch of three is begun and all three inputs are delivered before it is cancelled.
            Assert.True(cradle.TryBeginBatch(Monster("BurningCorpse"), 3));
            Assert.True(cradle.TryAcceptDelivery(100));
            Assert.True(cradle.TryAcceptDelivery(100));
            Assert.True(cradle.TryAcceptDelivery(100));

            // Cancelling returns the delivered inputs, which are zombies, to the stock; the stock
            // refuses the first, so two zombies are recorded and the capsule ends idle.
            Assert.True(cradle.TryCancel(stock));
            Assert.Equal(new[] { Monster("Zombie"), Monster("Zombie") }, stock.Added);
            Assert.True(cradle.IsIdle);
        }

        [Fact]
        public void CradlePanels_RebuildTheirChoice_WhenTheOptionsChangeButNotTheirCount()
        {
            BootToGame();
            var growable = new Unlocks(Monster("Zombie"));
            // The second argument makes this production system offer only what growable unlocks.
            var production = new ProductionSystem(new Storage(new FixedCapacity { Capacity = 5 }), growable);
            var cradle = new Cradle(Resources.Load<CradleData>("Data/Cradles/GrowthCradle"));
            Assert.True(production.TryAddCradle(cradle, () => true));
            // Include finds the panel even while it is inactive, so it can be bound to systems
            // built here rather than to the game's own.
            Object.FindFirstObjectByType<CradlePanelView>(FindObjectsInactive.Include).Bind(cradle, production);
            Game.Wait(0.1f);
            Assert.Equal("Зомби", Shown("MonsterChoice"));
            // The new list has the same single entry count, so only a rebuild triggered by changed
            // contents updates the shown choice.
            growable.Monsters = new[] { Monster("Skeleton") };
            Game.Wait(0.1f);
            Assert.Equal("Скелет", Shown("MonsterChoice"));

            var mutants = new Unlocks(Monster("BurningCorpse"));
            var mutation = new MutationProductionSystem(new RefusingStock(), new WarehouseLogisticsService(null), null, mutants);
            var capsule = new MutationCradle(Capsule);
            Assert.True(mutation.TryAddCradle(capsule, () => true));
            Object.FindFirstObjectByType<MutationCradlePanelView>(FindObjectsInactive.Include).Bind(capsule, mutation);
            Game.Wait(0.1f);
            Assert.Equal("Пылающий мертвец", Shown("MutantChoice"));
            mutants.Monsters = new[] { Monster("ShockBones") };
            Game.Wait(0.1f);
            Assert.Equal("Электрокостяк", Shown("MutantChoice"));
        }
    }
}
