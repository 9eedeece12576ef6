using Landenia;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class ShopTests : GameTestBase
    {
        GameManager Manager => Object.FindFirstObjectByType<GameManager>();

        static RoomGrid Room(string name) => GameObject.Find("Rooms/" + name).GetComponent<RoomGrid>();

        static System.Collections.Generic.List<PlacedItem> Placed(string room) => new System.Collections.Generic.List<PlacedItem>(Room(room).PlacedItems);

        /// <summary>Opens the shop, clicks the item's card and clicks the floor of the room.</summary>
        void Buy(string item, string room)
        {
            if (!RAID.Ralvelia.BuildCatalogPanel.Instance.IsShown) Assert.True(Game.Click("BuildOpenButton"));
            Game.Wait(1.5f);
            Assert.True(Game.Click("Item_" + item + "/Btn_Buy"));
            Assert.True(Game.Point(room + "/Floor"));
            Game.MouseButton(0);
            Game.Wait(0.5f);
        }

        [Fact]
        public void Catalog_TabsFilterTheItems_AndALockedItemCannotBeBought()
        {
            BootToGame();
            Assert.True(Game.Click("BuildOpenButton"));
            Game.Wait(1.5f);
            Assert.Contains("Терминал", Game.Show());

            Assert.True(Game.Click("Tab_Prestige"));
            Assert.DoesNotContain("Терминал", Game.Show());
            Assert.Contains("Портрет предка", Game.Show());

            Assert.True(GameObject.Find("Item_Portrait/Locked") != null);
            Assert.False(Game.Click("Item_Portrait/Btn_Buy"));
        }

        [Fact]
        public void BuyAndPlace_PaysThePrice_AndAPrestigeItemGivesPrestige()
        {
            BootToGame();
            double money = Manager.Economy.Money;
            int prestige = Manager.Prestige.Points;

            Buy("Candelabra", "Lab_Gothic");

            Assert.Single(Placed("Lab_Gothic"));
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
            Game.MouseButton(1);
            Room("Hall").Room.RestoreAccessState(RoomAccessState.Open);
            Assert.True(Game.Click("Btn_Move"));
            Assert.True(Game.Point("Hall/Floor"));
            Game.MouseButton(0);
            Assert.Same(Room("Hall"), item.RoomGrid);
            Assert.Empty(Placed("Lab_Gothic"));

            Assert.True(Game.Point("Candelabra(Clone)"));
            Game.MouseButton(1);
            Assert.True(Game.Click("Btn_Sell"));
            Assert.True(Game.Click("Btn_ConfirmSale"));
            Game.Wait(0.2f);

            Assert.True(item == null);
            Assert.Equal(money + 250, Manager.Economy.Money);
            Assert.Equal(prestige - 10, Manager.Prestige.Points);
        }

        [Fact]
        public void ClosedRoom_IsRepairedForItsPrice_AndGivesItsPrestige()
        {
            BootToGame();
            double money = Manager.Economy.Money;
            int prestige = Manager.Prestige.Points;

            Assert.True(Game.Point("Hall/Hitbox"));
            Game.MouseButton(0);
            string shown = Game.Show();
            Assert.Contains("2500", shown);
            Assert.Contains("+60 ОП", shown);
            Assert.True(Game.Click("Btn_ConfirmRepair"));

            Assert.Equal(RoomAccessState.Open, Room("Hall").Room.AccessState);
            Assert.Equal(money - 2500, Manager.Economy.Money);
            Assert.Equal(prestige + 60, Manager.Prestige.Points);
        }

        [Fact]
        public void Placement_IsRefusedOnAnOccupiedCell_InAWrongRoom_AndWithoutMoney()
        {
            BootToGame();
            Buy("Candelabra", "Lab_Gothic");
            Buy("Candelabra", "Lab_Gothic");
            Assert.Single(Placed("Lab_Gothic"));

            Game.Key("Escape");
            Buy("StorageTank", "Lab_Gothic");
            Assert.Single(Placed("Lab_Gothic"));

            Game.Key("Escape");
            Manager.Economy.Pay(Manager.Economy.Money - 100);
            if (!RAID.Ralvelia.BuildCatalogPanel.Instance.IsShown) Assert.True(Game.Click("BuildOpenButton"));
            Game.Wait(1.5f);
            Assert.True(Game.Click("Item_Candelabra/Btn_Buy") == false && RAID.Ralvelia.BuildCatalogPanel.Instance.IsShown);
            Assert.Single(Placed("Lab_Gothic"));
            Assert.Equal(100, Manager.Economy.Money);
        }

        [Fact]
        public void PurchaseLimit_LocksTheItemOnceReached()
        {
            BootToGame();
            PlaceableData laser = Resources.Load<PlaceableData>("Data/Placeables/GreenLaser");
            Assert.False(Manager.PlaceablePurchaseRegistry.HasReachedLimit(laser));
            Assert.True(Manager.PlaceablePurchaseRegistry.TryRecordPurchase(laser));
            Assert.True(Manager.PlaceablePurchaseRegistry.HasReachedLimit(laser));
            Assert.False(Manager.PlaceablePurchaseRegistry.TryRecordPurchase(laser));
        }
    }
}
