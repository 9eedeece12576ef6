/*
 * Drives the build catalog through the real UI to buy, place, move and sell items, and checks how
 * money and prestige change. Each test boots the game through the base class, reads money and
 * prestige first, and compares them after the action. The Buy helper is shared: it opens the
 * catalog if needed, clicks an item's buy button, then left-clicks a room's floor. Refusals are
 * checked by the placed-item count of a room and by the return value of clicks. The last test
 * calls the purchase registry directly instead of going through the UI.
 */
using Landenia;
using RAID.Ralvelia;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class ShopTests : GameTestBase
    {
        /// <summary>
        /// Builds a new list from the room's placed items, so each call gives the count at that
        /// moment and later moves or sales do not change lists taken earlier.
        /// </summary>
        static System.Collections.Generic.List<PlacedItem> Placed(string room) => new System.Collections.Generic.List<PlacedItem>(Room(room).PlacedItems);

        /// <summary>Opens the shop, clicks the item's card and clicks the floor of the room.</summary>
        void Buy(string item, string room)
        {
            // The open button is clicked only when the panel is hidden, so a second Buy in a row
            // reuses the panel that is already open.
            if (!BuildCatalogPanel.Instance.IsShown) Assert.True(Game.Click("BuildOpenButton"));
            Game.Wait(1.5f);
            Assert.True(Game.Click("Item_" + item + "/Btn_Buy"));
            Assert.True(Game.Point(room + "/Floor"));
            // Button 0 is the left click that drops the item on the floor point chosen just
            // before.
            Game.MouseButton(0);
            Game.Wait(0.5f);
        }

        [Fact]
        public void Catalog_TabsFilterTheItems_ALockedItemCannotBeBought_AndHoveringItsCardTellsWhy()
        {
            BootToGame();
            Assert.True(Game.Click("BuildOpenButton"));
            Game.Wait(1.5f);
            Assert.Contains("Терминал", Game.Show());

            // The prestige tab hides the ordinary terminal card and shows the portrait card, so
            // the tabs filter the catalog rather than just scroll it.
            Assert.True(Game.Click("Tab_Prestige"));
            Assert.DoesNotContain("Терминал", Game.Show());
            Assert.Contains("Портрет предка", Game.Show());

            Assert.True(GameObject.Find("Item_Portrait/Locked") != null);
            // A card with a Locked child refuses the buy click, so Click returns false.
            Assert.False(Game.Click("Item_Portrait/Btn_Buy"));

            Assert.True(Game.Point("Item_Portrait"));
            Game.Wait(0.5f);
            // Newlines are replaced with " / " so the trigger's text can be compared with what
            // Shown reports for TooltipText on the next lines.
            string reason = GameObject.Find("Item_Portrait").GetComponent<UiTooltipTrigger>().Text.Replace("\n", " / ");
            Assert.False(string.IsNullOrWhiteSpace(reason));
            Assert.Equal(reason, Shown("TooltipText"));
            // Moving the pointer onto another control must hide the tooltip, which the check two
            // lines down confirms.
            Assert.True(Game.Point("BuildOpenButton"));
            Game.Wait(0.5f);
            Assert.DoesNotContain(reason, Game.Show());
        }

        [Fact]
        public void BuyAndPlace_PaysThePrice_AndAPrestigeItemGivesPrestige()
        {
            BootToGame();
            double money = Manager.Economy.Money;
            int prestige = Manager.Prestige.Points;

            Buy("Candelabra", "Lab_Gothic");

            Assert.Single(Placed("Lab_Gothic"));
            // The candelabra costs 500 and gives 10 prestige.
            Assert.Equal(money - 500, Manager.Economy.Money);
            Assert.Equal(prestige + 10, Manager.Prestige.Points);
        }

        [Fact]
        public void PlacedItem_MenuMovesAndSellsIt()
        {
            BootToGame();
            Buy("Candelabra", "Lab_Gothic");
            PlacedItem item = Placed("Lab_Gothic")[0];
            double money = Manager.Economy.Money;
            int prestige = Manager.Prestige.Points;

            Assert.True(Game.Point("Candelabra(Clone)"));
            // Button 1 is the right click that opens the placed item's menu.
            Game.MouseButton(1);
            // Hall is opened first so that it can take the moved item.
            Room("Hall").Room.RestoreAccessState(RoomAccessState.Open);
            Assert.True(Game.Click("Btn_Move"));
            Assert.True(Game.Point("Hall/Floor"));
            Game.MouseButton(0);
            // The move keeps the same PlacedItem object and changes only the grid it belongs to.
            Assert.Same(Room("Hall"), item.RoomGrid);
            Assert.Empty(Placed("Lab_Gothic"));

            Assert.True(Game.Point("Candelabra(Clone)"));
            Game.MouseButton(1);
            Assert.True(Game.Click("Btn_Sell"));
            Assert.True(Game.Click("Btn_ConfirmSale"));
            Game.Wait(0.2f);

            // Unity's overloaded equality makes a destroyed object compare equal to null, so this
            // shows the sale destroyed the item.
            Assert.True(item == null);
            // The sale pays back 250, half of the 500 price, and takes back the 10 prestige.
            Assert.Equal(money + 250, Manager.Economy.Money);
            Assert.Equal(prestige - 10, Manager.Prestige.Points);
        }

        [Fact]
        public void Placement_IsRefusedOnAnOccupiedCell_InAWrongRoom_AndWithoutMoney()
        {
            BootToGame();
            Buy("Candelabra", "Lab_Gothic");
            // The second Buy points at the same floor cell, which is now taken, so the count stays
            // at one.
            Buy("Candelabra", "Lab_Gothic");
            Assert.Single(Placed("Lab_Gothic"));

            Game.Key("Escape");
            // The storage tank cannot go in this room, so its placement is refused as well.
            Buy("StorageTank", "Lab_Gothic");
            Assert.Single(Placed("Lab_Gothic"));

            Game.Key("Escape");
            // Pays everything except 100, leaving exactly 100 whatever the starting balance, which
            // is below the candelabra's 500 price.
            Manager.Economy.Pay(Manager.Economy.Money - 100);
            if (!BuildCatalogPanel.Instance.IsShown) Assert.True(Game.Click("BuildOpenButton"));
            Game.Wait(1.5f);
            // With too little money the buy click returns false and the catalog stays open.
            Assert.True(Game.Click("Item_Candelabra/Btn_Buy") == false && BuildCatalogPanel.Instance.IsShown);
            Assert.Single(Placed("Lab_Gothic"));
            Assert.Equal(100, Manager.Economy.Money);
        }

        [Fact]
        public void PurchaseLimit_LocksTheItemOnceReached()
        {
            BootToGame();
            PlaceableData laser = Resources.Load<PlaceableData>("Data/Placeables/GreenLaser");
            // The green laser can be bought once: the first recorded purchase succeeds and reaches
            // the limit, and a second is refused.
            Assert.False(Manager.PlaceablePurchaseRegistry.HasReachedLimit(laser));
            Assert.True(Manager.PlaceablePurchaseRegistry.TryRecordPurchase(laser));
            Assert.True(Manager.PlaceablePurchaseRegistry.HasReachedLimit(laser));
            Assert.False(Manager.PlaceablePurchaseRegistry.TryRecordPurchase(laser));
        }
    }
}
