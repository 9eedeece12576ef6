/*
 * Plays the lab tutorial from the main menu through simulated input and checks the assistant's
 * text after each action through Game.Show. StartTutorial enters the tutorial scene from a new
 * game, and StartAt then jumps to a stage by handing the director that stage's own timeline
 * marker, so each test begins at its group of steps. Next clicks through a given number of
 * assistant pages. Buy and Hire are local versions with longer waits: they do not press Escape,
 * and Hire clicks cell 4 1. Money checks pin the tutorial's budget at each stage.
 */
using System.Linq;
using GameHost;
using Landenia;
using RAID.Ralvelia;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    /// <summary>The lab tutorial: its steps from the welcome to the finale, by stage groups.</summary>
    public class TutorialTests : GameTestBase
    {

        /// <summary>New game → «Пройти обучение»: the tutorial scene with the assistant's welcome.</summary>
        void StartTutorial()
        {
            BootToMenu();
            Assert.True(Game.Click("Btn_NewGame"));
            Assert.True(Game.Click("Btn_Tutorial"));
            // Three seconds let the tutorial scene load before it is checked.
            Game.Wait(3f);
            Assert.Equal(SceneCatalog.LabTutorial, Game.ActiveScene);
        }

        /// <summary>Starts the tutorial and lets its timeline jump to a step, as the step's marker does.</summary>
        void StartAt(TutorialStepId step)
        {
            StartTutorial();
            var director = Find<LabTutorialDirector>();
            var timeline = (TimelineAsset)director.GetComponent<PlayableDirector>().playableAsset;
            // Single throws unless the timeline holds exactly one marker for the step; the
            // director is notified with no playable and no context, just as if the marker had
            // fired.
            director.OnNotify(Playable.Null, timeline.markerTrack.GetMarkers().OfType<TutorialStepMarker>().Single(m => m.Step == step), null);
            Game.Wait(0.6f);
        }

        /// <summary>Clicks the assistant's «Далее» through <paramref name="pages"/> pages.</summary>
        void Next(int pages)
        {
            for (int i = 0; i < pages; i++)
            {
                Assert.True(Game.Click("Btn_Continue"));
                Game.Wait(0.6f);
            }
        }

        void Buy(string item, string room, int x, int y)
        {
            if (!BuildCatalogPanel.Instance.IsShown) Assert.True(Game.Click("BuildOpenButton"));
            Game.Wait(3f);
            Assert.True(Game.Click("Item_" + item + "/Btn_Buy"));
            Assert.True(Game.Point($"{room} {x} {y}"));
            Game.MouseButton(0);
        }

        void Hire(string role, string room)
        {
            if (!EmployeeCatalogController.Instance.IsShown) Assert.True(Game.Click("EmployeeOpenButton"));
            Game.Wait(1f);
            Assert.True(Game.Click("Role_" + role + "/Btn_Hire"));
            // Cell 4 1 is used here rather than the front corner.
            Assert.True(Game.Point(room + " 4 1"));
            Game.MouseButton(0);
            Game.Wait(1f);
        }

        [Fact]
        public void Welcome_ThenTheCameraIsPannedZoomedAndTurned()
        {
            StartTutorial();
            Assert.Contains("Меня зовут Игорь", Game.Show());
            // The welcome runs seven pages before the first task.
            Next(7);
            Assert.Contains("Итак, к делу", Game.Show());
            Next(1);
            Assert.Contains("Управляйте камерой: W, A, S, D", Game.Show());

            // All four keys, and the camera moved at least 3 m.
            Game.Hold("W", 0.3f);
            foreach (string key in new[] { "A", "S", "D" }) Game.Key(key);
            Assert.Contains("колёсиком мыши", Game.Show());
            // A scroll of 120 is the zoom step the tutorial waits for.
            UnityEngine.InputSystem.InputDriver.Scroll(120f);
            Game.Wait(0.2f);
            Assert.Contains("Поверните камеру", Game.Show());
            // Holding Q turns the camera, which completes the last camera task.
            Game.Hold("Q", 0.5f);
            Game.Wait(0.6f);
            Assert.Contains("ничто не ускользнёт от вашего взгляда", Game.Show());
        }

        [Fact]
        public void WeekEnd_TheSalariesChargedAreRefunded()
        {
            StartTutorial();
            // A lab tech is staffed so that a salary is due at the week's end.
            Staff("Lab_Gothic", "Terminal", "LabTech");
            Manager.Economy.Receive(1000);
            double money = Manager.Economy.Money;
            WorldClock.Instance.SetSpeedTier(3);
            // The clock is set to one minute before the end of day 7, 7 × 86400 − 60 seconds; at
            // speed tier 3 one real second carries it into week 2.
            WorldClock.Instance.RestoreState(7 * 86400 - 60);
            Game.Wait(1f);
            Assert.Equal(2, WorldClock.Instance.WeekNumber);
            // An unchanged balance shows that the salaries charged were refunded.
            Assert.Equal(money, Manager.Economy.Money);
        }

        [Fact]
        public void Lab_IsRepairedEquippedAndStaffed_ThenAMonsterGrows()
        {
            StartAt(TutorialStepId.OpenLab);
            Next(3);
            Assert.Contains("Восстановите лабораторию", Game.Show());
            // The lab stage starts with 6500.
            Assert.Equal(6500, Manager.Economy.Money);
            Repair("Lab_Gothic");
            Next(1);
            Assert.Contains("☐  Поставить колбу", Game.Show());

            // Only the flask and the terminal may be built; the lab tech needs the terminal's seat.
            Buy("Cradle", "Lab_Gothic", 1, 0);
            Buy("Terminal", "Lab_Gothic", 0, 0);
            Assert.Contains("✓  Поставить терминал", Game.Show());
            Hire("LabTech", "Lab_Gothic");
            Assert.Contains("Мы наконец можем выращивать", Game.Show());
            // Repair, flask, terminal and lab tech together cost 6300, leaving 200.
            Assert.Equal(200, Manager.Economy.Money);

            Next(1);
            // Clicking the terminal opens its list of cradles; Cradle_0 is the first one.
            Assert.True(Game.Point("Terminal(Clone)"));
            Game.MouseButton(0);
            Assert.True(Game.Click("Cradle_0/Btn_Grow"));
            Game.Wait(0.6f);
            Assert.Contains("Лаборатория запущена!", Game.Show());
        }
        [Fact]
        public void WarehouseAndSales_AreRepairedEquippedAndStaffed()
        {
            StartAt(TutorialStepId.OpenWarehouse);
            Next(1);
            Assert.Contains("Восстановите склад", Game.Show());
            Repair("Warehouse");
            Next(1);
            Assert.Contains("☐  Поставить хранилище", Game.Show());
            Buy("StorageTank", "Warehouse", 0, 0);
            Hire("Stockman", "Warehouse");
            Assert.Contains("Склад готов!", Game.Show());

            Next(1);
            Assert.Contains("Восстановите офис продаж", Game.Show());
            Repair("Sales");
            Next(1);
            Assert.Contains("☐  Поставить стол продаж", Game.Show());
            Buy("SellerTable", "Sales", 0, 0);
            Hire("Seller", "Sales");
            Assert.Contains("через офис продаж к нам идут заказы", Game.Show());
            // Repairing, equipping and staffing the warehouse and the sales office leave 1500.
            Assert.Equal(1500, Manager.Economy.Money);
        }

        [Fact]
        public void Recap_ShowsItsCards_AndItsOkLeadsToThePrestigeChallenge()
        {
            StartAt(TutorialStepId.OrdersMenuHint);
            Assert.Contains("в игровом меню", Game.Show());
            Next(1);
            string shown = Game.Show();
            Assert.Contains("Запомните", shown);
            Assert.Contains("Переназначить складиста на другое задание можно в меню склада.", shown);
            // The recap hides the next step's text until its OK is clicked.
            Assert.DoesNotContain("Спецэффекты", shown);

            Assert.True(Game.Click("OkButton"));
            Game.Wait(0.6f);
            Assert.DoesNotContain("Запомните", Game.Show());
            Assert.Contains("Спецэффекты", Game.Show());
        }

        [Fact]
        public void Prestige_RoomAndItemsReachTheGoal_ThenTheSpecialOrdersArrive()
        {
            StartAt(TutorialStepId.PrestigeChallenge);
            Next(2);
            Assert.Contains("☐  Набрать Очки Понтов (0/100)", Game.Show());
            Repair("Hall");
            // Repairing the hall gives 60 points; the portrait and the first candelabra add 30
            // more, and the second candelabra reaches the goal of 100.
            Assert.Contains("(60/100)", Game.Show());
            Buy("Portrait", "Hall", 0, 0);
            Buy("Candelabra", "Hall", 2, 0);
            Assert.Contains("(90/100)", Game.Show());
            Buy("Candelabra", "Hall", 4, 0);
            Game.Wait(0.6f);
            Assert.Contains("пришёл первый особый заказ", Game.Show());
            Assert.Contains("Новые особые заказы (2)", Game.Show());

            Next(2);
            Assert.Contains("☐  Открыть особый заказ", Game.Show());
            Assert.True(Game.Click("SpecialOrdersButton"));
            Game.Wait(0.6f);
            Assert.Contains("☐  Сдать экспериментальный заказ", Game.Show());
        }

        [Fact]
        public void SpecialOrders_OneHandedInBeforeItsStepCounts_TheOtherIsDelivered_ThenTheGameStarts()
        {
            StartAt(TutorialStepId.SpecialOrdersIntro);
            Staff("Warehouse", "StorageTank", "Stockman");
            var stock = Find<LabMonsterWarehouse>();
            // Zombies and skeletons are put in stock so that both special orders can be filled.
            Assert.True(stock.TryAddStock(Monster("Zombie"), 3));
            Assert.True(stock.TryAddStock(Monster("Skeleton"), 2));

            // The research order is filled and handed in while the assistant still speaks.
            var service = Find<SpecialOrdersService>();
            SpecialOrderRuntime research = service.ActiveOrders.Single(o => o.Type == SpecialOrderType.Research);
            Assert.True(Game.Click("Btn_Speed3"));
            // Twelve seconds at top speed pass before the research order is handed in, ahead of
            // the step that asks for it.
            Game.Wait(12f);
            Assert.True(service.TryDeliver(research));
            Next(2);
            Assert.True(Game.Click("SpecialOrdersButton"));
            Game.Wait(0.6f);
            // The research task shows as done even though the order was delivered before its step
            // began.
            Assert.Contains("✓  Сдать исследовательский заказ", Game.Show());

            Assert.True(Game.Click("SpecialOrdersButton"));
            Game.Wait(0.5f);
            Assert.True(Game.Click("SpecialOrderCard"));
            Assert.True(Game.Click("SelectMonsterButton"));
            Assert.True(Game.Click("Pick_Зомби"));
            Game.Wait(5f);
            Assert.True(Game.Click("DeliverButton"));
            Game.Wait(0.6f);
            Assert.Contains("Теперь вы знаете всё необходимое", Game.Show());
            Next(2);
            Game.Wait(3f);
            // Finishing the last pages loads the game scene and marks the tutorial as completed.
            Assert.Equal(SceneCatalog.Game, Game.ActiveScene);
            Assert.True(LabTutorialProgress.IsCompleted);
        }

        [Fact]
        public void HudHighlight_MovedWhileOn_GivesTheOldButtonItsHoverBack()
        {
            StartTutorial();
            var highlight = Find<TutorialHudHighlight>();
            var reports = (RectTransform)GameObject.Find("Btn_Reports").transform;
            // The highlight is attached to the reports button, switched on, then moved to the
            // audio settings button while still active.
            highlight.AttachTo(reports);
            highlight.SetActive(true);
            highlight.AttachTo((RectTransform)GameObject.Find("Btn_AudioSettings").transform);
            Game.Wait(0.2f);

            Assert.True(Game.Point("Btn_Reports"));
            Game.Wait(0.3f);
            // A scale above 1.03 on hover shows that the reports button got its hover effect back
            // after the highlight left it.
            Assert.True(reports.localScale.x > 1.03f);
        }
    }
}
