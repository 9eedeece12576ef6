/*
 * Drives the HUD of a running game through simulated clicks, key presses and mouse moves, and
 * checks both the text the session reports through Show and the underlying game state. Each fact
 * boots straight into the game scene through the base class. Some facts then move the world clock
 * with RestoreState to reach evening, night or a week boundary without waiting in real time. The
 * Hold and Drag helpers press input over fixed real waits, so the camera checks compare positions
 * before and after each gesture rather than exact values.
 */
using System.IO;
using System.Linq;
using Landenia;
using RAID.Ralvelia;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    public class HudTests : GameTestBase
    {
        /// <summary>
        /// Read on each access, so every call sees the clock instance of the session that is
        /// running.
        /// </summary>
        static WorldClock Clock => WorldClock.Instance;

        /// <summary>
        /// Built anew on each access: both lamps of the gothic lab are looked up by path again, so
        /// the array reflects the current scene and is never cached.
        /// </summary>
        static Light[] Lamps => new[] { "Lamp_1", "Lamp_2" }.Select(n => GameObject.Find("Rooms/Lab_Gothic/" + n).GetComponent<Light>()).ToArray();

        [Fact]
        public void ClosedRoom_IsRepairedForItsPriceAndPrestige_AndTheResourceBarPopsUpBoth()
        {
            BootToGame();
            // Taken before the repair so the +60 check below is relative; only the money is
            // checked against a known start of 20000.
            int prestige = Manager.Prestige.Points;
            string shown = Game.Show();
            Assert.Contains("Caption: ГОД", shown);
            Assert.Contains("Value: 1818", shown);
            Assert.Contains("Value: 20000", shown);

            // Clicking the hall's hitbox opens the repair dialog, which must show the 2500 price
            // and the +60 prestige before the repair is confirmed.
            Assert.True(Game.Point("Hall/Hitbox"));
            Game.MouseButton(0);
            Assert.Contains("2500", Game.Show());
            Assert.Contains("+60 ОП", Game.Show());
            Assert.True(Game.Click("Btn_ConfirmRepair"));
            Game.Wait(0.2f);

            Assert.Equal(RoomAccessState.Open, Room("Hall").Room.AccessState);
            // 20000 − 2500 = 17500.
            Assert.Equal(17500, Manager.Economy.Money);
            Assert.Equal(prestige + 60, Manager.Prestige.Points);
            shown = Game.Show();
            // The resource bar pops both changes up as signed values next to the new total.
            Assert.Contains("Value: -2500", shown);
            Assert.Contains("Value: +60", shown);
            Assert.Contains("Value: 17500", shown);
            // After 1.5 s the money pop-up is gone while the total stays.
            Game.Wait(1.5f);
            Assert.DoesNotContain("-2500", Game.Show());
        }

        [Fact]
        public void SpeedButtons_RunGameTimeFaster_AndPauseStopsIt()
        {
            BootToGame();
            Assert.True(Game.Click("Btn_Speed3"));
            // At the third speed tier one real second should advance about 3 × 180 = 540 game
            // seconds; the range allows 520 to 560.
            double before = Clock.TotalGameSeconds;
            Game.Wait(1f);
            Assert.InRange(Clock.TotalGameSeconds - before, 3 * 180 - 20, 3 * 180 + 20);

            Assert.True(Game.Click("Btn_Pause"));
            // The displayed time text is compared rather than the clock value, so the check also
            // covers the HUD no longer refreshing.
            string time = Shown("TimeText");
            Game.Wait(1f);
            Assert.Equal(time, Shown("TimeText"));

            // A tier picked while paused resumes the clock.
            Assert.True(Game.Click("Btn_Speed1"));
            Game.Wait(1f);
            Assert.NotEqual(time, Shown("TimeText"));
        }

        [Fact]
        public void Day_TurnsToEveningWithTheLampsOn_ThenToNightWithStars()
        {
            BootToGame();
            Assert.Contains("УТРО", Shown("DayText"));
            Assert.All(Lamps, l => Assert.False(l.enabled));
            Assert.Null(GameObject.Find("NightStarfield/Stars"));

            // 16 × 3600 + 58 × 60 = 61080 seconds, that is 16:58, two game minutes before 17:00;
            // 0.2 s later it is still day, and one more second crosses into evening.
            Clock.RestoreState(16 * 3600 + 58 * 60);
            Game.Wait(0.2f);
            Assert.Contains("ДЕНЬ", Shown("DayText"));
            Game.Wait(1f);
            Assert.Contains("ВЕЧЕР", Shown("DayText"));
            // The evening also shows as a large caption, not only in the day text.
            Assert.Contains("Caption: ВЕЧЕР", Game.Show());
            Assert.All(Lamps, l => Assert.True(l.enabled));

            // 20:58 likewise sits two minutes before 21:00; a second later the day text reads
            // night, and the starfield appears only after a further three seconds.
            Clock.RestoreState(20 * 3600 + 58 * 60);
            Game.Wait(1f);
            Assert.Contains("НОЧЬ", Shown("DayText"));
            Game.Wait(3f);
            Assert.NotNull(GameObject.Find("NightStarfield/Stars"));
        }

        [Fact]
        public void LoadingAtNight_LightsTheLampsAndTheirGlowAtOnce()
        {
            BootToGame();
            // 86400 + 23 × 3600 is 23:00 on the second day; only 0.1 s passes, so the lamps and
            // their glow must already be on right after the restore.
            Clock.RestoreState(86400 + 23 * 3600);
            Game.Wait(0.1f);

            Assert.All(Lamps, l => Assert.True(l.enabled));
            var shade = GameObject.Find("Rooms/Lab_Gothic/Lamp_1/Shade").GetComponent<Renderer>();
            // Some channel of the shade material's emission colour must be above zero, which means
            // the glow is lit.
            Assert.True(shade.material.GetColor("_EmissionColor").maxColorComponent > 0f);
        }

        [Fact]
        public void WeekEnd_OpensTheWeeklyReport_AndTheArchivePagesBackToTheLastWeek()
        {
            BootToGame();
            // The story hint and intro are marked seen so they cannot pause the clock during the
            // week jump.
            StorySeen();
            Staff("Lab_Gothic", "Terminal", "LabTech");
            Staff("Warehouse", "StorageTank", "Stockman");
            Assert.True(Game.Click("Btn_Speed3"));
            // Paying 300 gives the week-1 report an expense: its balance is 20000 − 300 = 19700
            // and its second column shows 300.
            Manager.Economy.Pay(300);
            // One game minute before the end of day 7; at speed 3 a real second covers that
            // minute, so the week ends during the wait.
            Clock.RestoreState(7 * 86400 - 60);
            Game.Wait(1f);

            string shown = Game.Show();
            Assert.Contains("Недельный отчёт — неделя 1", shown);
            Assert.Contains("Итог недели:  баланс 19700", shown);
            Assert.Contains("Col_2: 300", shown);
            // The week change charges the week salaries of the lab tech (300) and the stockman (250),
            // for the week that begins: its report counts them.
            Assert.Equal(19700 - 550, Manager.Economy.Money);

            Assert.True(Game.Click("Btn_Close"));
            // The same jump to the end of week 2, whose report counts the 550 in salaries charged
            // at the first week change.
            Clock.RestoreState(14 * 86400 - 60);
            Game.Wait(1f);
            Assert.Contains("Недельный отчёт — неделя 2", Game.Show());
            Assert.Contains("Col_2: 550", Game.Show());

            // Paging back reaches week 1; the first week has no previous button, so FindButton
            // returns null.
            Assert.True(Game.Click("Btn_PrevWeek"));
            Assert.Equal("Неделя 1", Shown("Week"));
            Assert.Null(Game.FindButton("Btn_PrevWeek"));
            Assert.True(Game.Click("Btn_NextWeek"));
            Assert.Equal("Неделя 2", Shown("Week"));

            // A balance short of the salaries goes down to zero.
            Manager.Economy.Restore(100);
            // This is the third week boundary, with 100 in the balance against 550 in salaries.
            Clock.RestoreState(21 * 86400 - 60);
            Game.Wait(1f);
            Assert.Equal(0, Manager.Economy.Money);
        }

        [Fact]
        public void SettingsHud_ChangesAVolume()
        {
            BootToGame();
            Assert.True(Game.Click("Btn_AudioSettings"));
            // One step back on the effects row shows 90%, and the stored volume becomes 0.9,
            // compared to three decimal places.
            Assert.True(Game.Click("Row_Sfx/Btn_Prev"));
            Assert.Contains("Value: 90%", Game.Show());
            Assert.Equal(0.9f, AudioVolumeSettings.Sfx, 3);
        }

        [Fact]
        public void Escape_ClosesTheOpenPanelFirst_ThenOpensTheSettings()
        {
            BootToGame();
            // The build panel is recognised by one of its item names; Escape must close it without
            // the settings, known by their master volume label, opening in its place.
            Assert.True(Game.Click("BuildOpenButton"));
            Game.Wait(0.5f);
            Assert.Contains("Колба роста", Game.Show());
            Game.Key("Escape");
            Game.Wait(0.5f);
            Assert.DoesNotContain("Колба роста", Game.Show());
            Assert.DoesNotContain("Общая громкость", Game.Show());

            // The reports panel closes the same way on Escape.
            Assert.True(Game.Click("Btn_Reports"));
            Game.Wait(0.5f);
            Assert.Contains("Week: Неделя 1", Game.Show());
            Game.Key("Escape");
            Game.Wait(0.5f);
            Assert.DoesNotContain("Week: Неделя 1", Game.Show());

            // A press that the placement, the assignment mode or a lab takes does only that.
            Assert.True(Game.Click("BuildOpenButton"));
            Game.Wait(1.5f);
            Assert.True(Game.Click("Item_Candelabra/Btn_Buy"));
            // Buying an item starts placement mode; Escape must only cancel it.
            EscapeDoesOnly(() => !Manager.PlacementController.IsPlacementActive);
            // A terminal with no worker is placed before the hire, which then opens the assignment
            // mode.
            Staff("Lab_Gothic", "Terminal");
            Assert.True(Game.Click("EmployeeOpenButton"));
            Game.Wait(1f);
            Assert.True(Game.Click("Role_LabTech/Btn_Hire"));
            EscapeDoesOnly(() => !Find<EmployeeAssignmentModeController>().IsActive);
            Assert.True(Game.Point("Lab_Selection"));
            Game.MouseButton(0);
            Game.Wait(1.5f);
            EscapeDoesOnly(() => !Find<LabSelectionController>().IsOpen);

            // With nothing else open, Escape now opens the settings.
            Game.Key("Escape");
            Game.Wait(0.5f);
            Assert.Contains("Общая громкость", Game.Show());
        }

        /// <summary>
        /// Checks that the mode is on, that a single Escape turns it off, and that the same press
        /// did not also open the settings.
        /// </summary>
        void EscapeDoesOnly(System.Func<bool> done)
        {
            Assert.False(done());
            Game.Key("Escape");
            Game.Wait(1f);
            Assert.True(done());
            Assert.DoesNotContain("Общая громкость", Game.Show());
        }

        [Fact]
        public void StrategyCamera_StartsOnTheLab_PansZoomsAndRotatesWithKeysAndMouse()
        {
            BootToGame();
            Transform cam = Camera.main.transform;
            // The camera starts within 0.01 of (3, 14, −9).
            Assert.True((cam.position - new Vector3(3f, 14f, -9f)).magnitude < 0.01f);
            // A cell in the edge-scroll band is panned to first, so the camera does not scroll under the pointer.
            Assert.True(Game.Point("Sales 5 2"));
            Vector3 still = cam.position;
            Game.Wait(0.5f);
            Assert.Equal(still, cam.position);
            // Pointing at a room off screen pans the camera over to it, and hands the input back.
            Assert.True(Game.Point("ThroneRoom_2"));
            // The camera ends up more than 5 units from its start to reach the throne room.
            Assert.True((cam.position - new Vector3(3f, 14f, -9f)).magnitude > 5f);

            Vector3 start = cam.position;
            Hold(Key.W);
            // Holding W for half a second moves the camera more than 5 units along world z.
            Assert.True(cam.position.z > start.z + 5f);
            Hold(Key.Q);
            // Holding Q turns the yaw into the range of 30 to 60 degrees.
            Assert.InRange(cam.eulerAngles.y, 30f, 60f);

            float height = cam.position.y;
            // A scroll of 120 lowers the camera by more than 5 units.
            InputDriver.Scroll(120f);
            Game.Wait(0.1f);
            Assert.True(cam.position.y < height - 5f);

            Vector3 before = cam.position;
            // The pointer is set to a fixed spot first, because Drag moves it relative to wherever
            // it already is.
            InputDriver.SetMousePosition(new Vector2(960f, 540f));
            // A drag with button 2 shifts the camera by more than one unit.
            Drag(2, new Vector2(-200f, 0f));
            Assert.True((cam.position - before).magnitude > 1f);

            float yaw = cam.eulerAngles.y;
            // A drag with button 1 turns the yaw by more than 10 degrees; DeltaAngle keeps the
            // difference correct across the 0/360 wrap.
            Drag(1, new Vector2(100f, 0f));
            Assert.True(Mathf.Abs(Mathf.DeltaAngle(yaw, cam.eulerAngles.y)) > 10f);
        }

        /// <summary>
        /// Presses a key for half a real second, then waits 0.1 s after release before the caller
        /// measures.
        /// </summary>
        void Hold(Key key)
        {
            InputDriver.Hold(key, true);
            Game.Wait(0.5f);
            InputDriver.Hold(key, false);
            Game.Wait(0.1f);
        }

        /// <summary>Holds a mouse button and moves the pointer by <paramref name="delta"/>, then lets go.</summary>
        void Drag(int button, Vector2 delta)
        {
            InputDriver.HoldMouse(button, true);
            Game.Wait(0.1f);
            // Reads the pointer's current position, so the move is relative to it.
            InputDriver.SetMousePosition(Mouse.current.position.ReadValue() + delta);
            Game.Wait(0.1f);
            InputDriver.HoldMouse(button, false);
            Game.Wait(0.1f);
        }

        [Fact]
        public void ClickingAButton_PlaysTheClickSound()
        {
            BootToGame();
            var log = new StringWriter();
            // Every log message is recorded while the click runs.
            Application.LogCallback record = (text, _, _) => log.WriteLine(text);
            // The handler is removed in finally, so a failed click assertion cannot leave it
            // attached to the static log event.
            Application.logMessageReceived += record;
            try
            {
                Assert.True(Game.Click("Btn_Speed2"));
                Game.Wait(0.1f);
            }
            finally { Application.logMessageReceived -= record; }
            // The click sound is checked through the audio log line that names its event.
            Assert.Contains("[fmod] event:/UI/Button_Click", log.ToString());
        }
    }
}
