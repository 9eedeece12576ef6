/*
 * Covers the story events: the assistant's day-two hint, the cultist's dialogues that unlock the
 * four lasers, the laser ritual that grows Cthulhu, and the ending that returns to the main menu.
 * Time is set with WorldClock.RestoreState in game seconds, then run at speed 3 or set straight
 * from save snapshots. Lasers are placed through the save loader's restore path, not the catalog,
 * so the ritual can be set up directly. Visible text from Game.Show decides most assertions.
 * Several tests mark the hint as shown first, so that it does not take the dialogue slot.
 */
using System.Linq;
using Landenia;
using RAID.Ralvelia;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class StoryTests : GameTestBase
    {
        /// <summary>
        /// Game seconds in one day; time 0 is the start of day 1, so 2 * Day is the start of day 3.
        /// </summary>
        const double Day = 86400d;
        /// <summary>
        /// Intro and Green are fragments of dialogue text, matched with Contains.
        /// </summary>
        const string Intro = "Кто я? Моё имя не важно.";
        const string Green = "Я вижу, вы немалого добились";

        static WorldClock Clock => WorldClock.Instance;
        static CthulhuLaserRitual Ritual => Find<CthulhuLaserRitual>();
        /// <summary>
        /// The grown creature is the first child of the cradle's target; tests read its name and
        /// its scale.
        /// </summary>
        static Transform Cthulhu => GameObject.Find("RitualHall/CthulhuCradle/Target").transform.GetChild(0);

        /// <summary>The hint as a loaded save brings it (shown already), so only the cultist speaks.</summary>
        static void HintShown() => Find<AssistantDayHintService>().ApplySaveState(new AssistantDayHintSaveSnapshot { Shown = true });

        /// <summary>A laser in the ritual hall, restored the way the save loader puts items back.</summary>
        static PlacedItem Laser(string name, int x, int y, PlacementRotation rotation)
        {
            var data = Resources.Load<PlaceableData>("Data/Placeables/" + name);
            // Restores a 1×1 item at the given cell and rotation, and the test fails at once if
            // the restore is refused.
            Assert.True(Manager.PlacementController.TryRestoreItem(data, Room("RitualHall"), new Vector2Int(x, y), Vector2Int.one, rotation, null, out PlacedItem item));
            return item;
        }

        /// <summary>Four lasers around the 2×2 cradle at (3,2)-(4,3), each beam crossing its centre.</summary>
        static PlacedItem[] FourLasers(PlacementRotation red = PlacementRotation.Degrees270)
        {
            Room("RitualHall").Room.RestoreAccessState(RoomAccessState.Open);
            // Green at (3,0) facing 0° and blue at (4,5) facing 180° run along columns 3 and 4;
            // violet at (0,2) facing 90° and red at (7,3) facing 270° run along rows 2 and 3. All
            // four beams therefore cross the cradle, unless red is given another rotation.
            return new[]
            {
                Laser("GreenLaser", 3, 0, PlacementRotation.Degrees0), Laser("BlueLaser", 4, 5, PlacementRotation.Degrees180),
                Laser("VioletLaser", 0, 2, PlacementRotation.Degrees90), Laser("RedLaser", 7, 3, red),
            };
        }

        // ------------------------------------------------------------------ jobs

        [Fact]
        public void Day2_TheAssistantHintShows_ThenItsRecap()
        {
            BootToGame();
            // Two game minutes before 05:00 on day 2; one real second at speed 3 must cover them
            // before the hint appears.
            Clock.RestoreState(Day + 5 * 3600 - 120);
            Assert.True(Game.Click("Btn_Speed3"));
            Game.Wait(1f);
            Assert.Contains("Шеф, на второй день пора расширять арсенал!", Game.Show());
            Assert.Contains("Name: Игорь", Game.Show());
            // The hint pauses the clock, and closing the recap with OkButton makes it run again.
            Assert.True(Clock.IsPaused);

            // Three Continue clicks page through the assistant's lines before the recap window
            // opens.
            for (int i = 0; i < 3; i++) { Assert.True(Game.Click("Btn_Continue")); Game.Wait(1f); }
            Assert.Contains("Header: Селекция и мутация", Game.Show());
            Assert.True(Game.Click("OkButton"));
            Assert.DoesNotContain("Селекция и мутация", Game.Show());
            Assert.False(Clock.IsPaused);
        }

        [Fact]
        public void Day3_TheCultistIntroShows_AfterItsDelay()
        {
            BootToGame();
            HintShown();
            // One game minute before day 3: after a second the day is 3 but the intro has not
            // shown, and it appears only after three more seconds.
            Clock.RestoreState(2 * Day - 60);
            Assert.True(Game.Click("Btn_Speed3"));
            Game.Wait(1f);
            Assert.Equal(3, Clock.DayNumber);
            Assert.DoesNotContain(Intro, Game.Show());

            Game.Wait(3f);
            Assert.Contains(Intro, Game.Show());
            Assert.Contains("Таинственный гость", Game.Show());
            Assert.True(Game.Click("OkButton"));
            Assert.DoesNotContain(Intro, Game.Show());
        }

        [Fact]
        public void SixOpenRooms_TheCultistBringsTheGreenLaser_AndItsCardUnlocks()
        {
            BootToGame();
            Assert.True(Game.Click("BuildOpenButton"));
            Game.Wait(1.5f);
            Assert.NotNull(GameObject.Find("Item_GreenLaser/Locked"));
            Assert.True(Game.Click("Btn_CloseBuild"));

            Manager.Economy.Receive(100000);
            // One room is already open, so these four repairs make five, and the green dialogue
            // must not fire yet.
            foreach (string room in new[] { "Hall", "Sales", "Warehouse", "Library" }) Repair(room);
            Assert.DoesNotContain(Green, Game.Show());
            // The Gallery makes the sixth open room, the threshold that brings the green laser.
            Repair("Gallery");
            Game.Wait(0.5f);
            Assert.Contains(Green, Game.Show());

            Assert.True(Game.Click("OkButton"));
            Assert.True(Game.Click("BuildOpenButton"));
            Game.Wait(1.5f);
            Assert.Null(GameObject.Find("Item_GreenLaser/Locked"));
            Assert.True(Game.Click("Item_GreenLaser/Btn_Buy"));
            // Clicking the now unlocked card starts placing the green laser.
            Assert.Equal("GreenLaser", Manager.PlacementController.CurrentPlaceable.name);
        }

        [Fact]
        public void FourAimedLasers_GrowCthulhuInTheRitualCradle()
        {
            BootToGame();
            HintShown();
            PlacedItem[] lasers = FourLasers();
            Game.Wait(0.1f);
            Assert.True(Ritual.HasStarted);
            Assert.EndsWith("Cthulhu(Clone)", Cthulhu.name);
            // The ritual starts almost at once and spawns the creature at scale 0.2, and every
            // laser is locked while it runs.
            Assert.Equal(0.2f, Cthulhu.localScale.x, 2);
            Assert.All(lasers, l => Assert.True(l.AreInteractionsLocked));

            Assert.True(Game.Click("Btn_Speed3"));
            // 165 real seconds at speed 3 are enough to finish the growth to scale 1.
            Game.Wait(165f);
            Assert.True(Ritual.IsCompleted);
            Assert.Equal(1f, Cthulhu.localScale.x, 2);
        }

        [Fact]
        public void Ending_PlaysItsTimeline_ThenReturnsToTheMainMenu()
        {
            BootToGame();
            // State 1 restores a ritual that is growing, with Progress 30 seconds short of Day, so
            // it completes within a second.
            var growing = new Landenia.Saving.CthulhuLaserRitualSaveData { State = 1, Progress = Day - 30 };
            Assert.True(Ritual.TryRestoreState(growing, out _));
            Game.Wait(1f);
            Assert.True(Ritual.IsCompleted);
            Assert.DoesNotContain("Строительство", Game.Show());
            // While the ending plays, the build catalog and the HUD buttons are gone; the
            // main-menu button appears only after the 12-second wait.
            Assert.Null(Game.FindButton("Btn_MainMenu"));
            Assert.Null(Game.FindButton("Btn_Speed1"));
            Assert.Null(Game.FindButton("Btn_AudioSettings"));

            Game.Wait(12f);
            Assert.True(Game.Click("Btn_MainMenu"));
            Game.Wait(3f);
            Assert.Equal("MainMenu", Game.ActiveScene);
        }

        // ------------------------------------------------------------------ rules

        [Fact]
        public void RoomAndPrestigeThresholds_BringTheLasersInOrder_OneDialogueAtATime()
        {
            BootToGame();
            // Rooms still closed after boot; opening them one per step makes the open count run
            // from 2 to 20.
            Room[] closed = Object.FindObjectsByType<RoomGrid>(FindObjectsSortMode.None).Select(g => g.Room).Where(r => !r.IsOpen).ToArray();
            var cultist = Find<CultistEventService>();
            for (int open = 2; open <= 20; open++)
            {
                closed[open - 2].TryOpen();
                // The green laser fires exactly from the sixth open room and not before.
                Assert.Equal(open >= 6, cultist.HasFired(CultistEventId.GreenLaser));
            }
            // A large prestige gain reaches the remaining thresholds at once; the four dialogues
            // then come one at a time, each shown only after the previous one is closed.
            Manager.Prestige.Gain(10000);
            Game.Wait(0.2f);

            foreach (string text in new[] { Green, "Рад видеть старых знакомых", "И вот, мы встретились вновь!", "Наконец! У нас получилось!" })
            {
                Assert.Contains(text, Game.Show());
                Assert.True(Game.Click("OkButton"));
            }
            Assert.DoesNotContain("Продолжить", Game.Show());
            // Each of the four dialogues unlocks one placeable.
            Assert.Equal(4, cultist.CaptureState().UnlockedPlaceableIds.Length);
        }

        [Fact]
        public void Cultist_ALoadPastDay3ShowsTheIntroAtOnce()
        {
            BootToGame();
            HintShown();
            Clock.RestoreState(4 * Day);
            // An empty snapshot is a cultist that has not fired; at 4 * Day (start of day 5, past
            // day 3) the intro shows at once and pauses the clock.
            Find<CultistEventService>().ApplySaveState(new CultistSaveSnapshot());
            Game.Wait(0.2f);
            Assert.Contains(Intro, Game.Show());
            Assert.True(Clock.IsPaused);
        }

        [Fact]
        public void Hint_ALoadPastDay2ShowsItAtOnce()
        {
            BootToGame();
            // Noon on day 3 with an empty hint snapshot, so the missed day-two hint shows straight
            // after loading.
            Clock.RestoreState(2 * Day + 12 * 3600);
            Find<AssistantDayHintService>().ApplySaveState(new AssistantDayHintSaveSnapshot());
            Game.Wait(1f);
            Assert.Contains("Шеф, на второй день", Game.Show());
        }

        [Fact]
        public void TutorialScene_HasNoStoryEvents()
        {
            BootToMenu();
            Assert.True(Game.Click("Btn_NewGame"));
            Assert.True(Game.Click("Btn_Tutorial"));
            Game.Wait(2f);
            Assert.Equal(GameHost.SceneCatalog.LabTutorial, Game.ActiveScene);
            // The tutorial scene has neither story service, so Find returns null for both.
            Assert.Null(Find<CultistEventService>());
            Assert.Null(Find<AssistantDayHintService>());
        }

        [Fact]
        public void Ritual_WaitsForAllFourColoursAimedAtTheCradle()
        {
            BootToGame();
            // Red at 90° points away from the cradle, so the ritual does not start and the lasers
            // stay unlocked.
            PlacedItem[] lasers = FourLasers(red: PlacementRotation.Degrees90);
            Game.Wait(0.2f);
            Assert.False(Ritual.HasStarted);
            Assert.False(lasers[0].AreInteractionsLocked);

            Object.Destroy(lasers[3].gameObject);
            Game.Wait(0.1f);
            // Placing red again at 270° completes the set, and the ritual starts.
            Laser("RedLaser", 7, 3, PlacementRotation.Degrees270);
            Game.Wait(0.1f);
            Assert.True(Ritual.HasStarted);
        }

        [Fact]
        public void RitualState_ABadStateIsRefused_AndACompletedOneRestoresTheFullGrownCthulhu()
        {
            BootToGame();
            PlacedItem[] lasers = FourLasers();
            Game.Wait(0.1f);
            var saved = new Landenia.Saving.CthulhuLaserRitualSaveData();
            Assert.True(Ritual.TryCaptureState(saved, out _));

            // An unknown state number is refused with an error message, and the lasers are left
            // unlocked.
            Assert.False(Ritual.TryRestoreState(new Landenia.Saving.CthulhuLaserRitualSaveData { State = 7 }, out string error));
            Assert.Contains("Некорректное состояние", error);
            Assert.All(lasers, l => Assert.False(l.AreInteractionsLocked));

            // State 2 is completed: restoring it brings the creature back at full scale and locks
            // the lasers again.
            saved.State = 2;
            Assert.True(Ritual.TryRestoreState(saved, out _));
            Game.Wait(0.1f);
            Assert.True(Ritual.IsCompleted);
            Assert.Equal(1f, Cthulhu.localScale.x, 2);
            Assert.All(lasers, l => Assert.True(l.AreInteractionsLocked));
        }
    }
}
