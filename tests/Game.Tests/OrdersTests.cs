/*
 * Covers contracts, basic sales orders and special orders, partly through a booted game's UI and
 * partly by driving the service classes directly. The UI facts run the clock at speed 3 through
 * long real waits and stock the lab warehouse so placed stockmen can fill orders. They listen to
 * service events to add up what was paid, shipped or returned. The direct facts tick a
 * ContractSystem with its own Economy and Storage by game seconds, set up a
 * SpecialOrderCatalogState by hand, and format order texts.
 */
using System.Collections.Generic;
using System.Linq;
using Landenia;
using RAID.Ralvelia;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Game.Tests
{
    public class OrdersTests : GameTestBase
    {
        static LabMonsterWarehouse Warehouse => Find<LabMonsterWarehouse>();

        // ------------------------------------------------------------------ contracts

        [Fact]
        public void Contracts_OfferAccepted_DeliveredForTheReward_AnotherRunsOutWithPenalty()
        {
            BootToGame();
            Assert.Contains("Барон Мракенштейн", Game.Show());
            // A new game starts with three offers.
            Assert.Equal(3, Manager.ContractSystem.Offers.Count);
            Contract first = Manager.ContractSystem.Offers[0];
            // The first offer's accept button moves that same offer into the active list.
            Assert.True(Game.Click("Btn_Accept #1"));
            Contract contract = Assert.Single(Manager.ContractSystem.ActiveContracts);
            Assert.Same(first, contract);
            Assert.Contains("Активные контракты", Game.Show());
            // Delivery is refused while storage lacks the monster.
            Assert.False(Game.Click("Btn_Deliver"));

            // Once storage holds the monster, delivery pays the reward and takes the monster out.
            Assert.True(Manager.Storage.TryAdd(contract.Monster));
            Game.Wait(0.1f);
            double money = Manager.Economy.Money;
            Assert.True(Game.Click("Btn_Deliver"));
            Assert.Equal(money + contract.Reward, Manager.Economy.Money);
            Assert.False(Manager.Storage.Contains(contract.Monster));
            Assert.Equal(ContractState.Delivered, contract.State);

            Assert.True(Game.Click("Btn_Accept"));
            Contract late = Assert.Single(Manager.ContractSystem.ActiveContracts);
            money = Manager.Economy.Money;
            // At speed 3, 81 real seconds let the second contract run out; its penalty is taken
            // and its view is removed.
            Assert.True(Game.Click("Btn_Speed3"));
            Game.Wait(81f);
            Assert.Equal(ContractState.Failed, late.State);
            Assert.Equal(money - late.Penalty, Manager.Economy.Money);
            Assert.Empty(Object.FindObjectsByType<ActiveContractView>(FindObjectsSortMode.None));
        }

        [Fact]
        public void ContractRules_CooldownMaxOffers_DeliveryNeedsTheMonster_ExpiryAndPenaltyCappedAtTheBalance()
        {
            var baron = Resources.Load<ClientData>("Data/Clients/BaronMrakenstein");
            var economy = new Economy(50);
            var storage = new Storage(new RoomStorageCapacitySource(10, null));
            // There are two client entries, one of them null, and offers last 50000 seconds; ticks
            // are counted in game seconds.
            var system = new ContractSystem(new[] { baron, null }, economy, storage, offerLifetimeSeconds: 50000);

            // The first tick brings the first offer.
            system.Tick(1);
            Assert.Single(system.Offers);
            // After 21599 seconds in total there is still one offer, and after 21601 there are
            // two, so the gap between offers ends between those times.
            system.Tick(21598);
            Assert.Single(system.Offers);
            system.Tick(2);
            Assert.Equal(2, system.Offers.Count);
            // A further 21600 seconds still leaves the count at two.
            system.Tick(21600);
            Assert.Equal(2, system.Offers.Count);

            Contract contract = system.Offers[0];
            // Delivery needs an accepted contract and the monster in storage, and a second accept
            // of the same contract is refused.
            Assert.False(system.TryDeliver(contract));
            Assert.True(system.TryAccept(contract));
            Assert.False(system.TryAccept(contract));
            Assert.False(system.TryDeliver(contract));
            Assert.Equal(50, economy.Money);
            storage.TryAdd(contract.Monster);
            Assert.True(system.TryDeliver(contract));
            Assert.Equal(50 + contract.Reward, economy.Money);

            system.Tick(1);
            // One more tick has passed; the first offer is left unaccepted and the second is
            // taken.
            Contract offer = system.Offers[0];
            Assert.True(system.TryAccept(system.Offers[1]));
            Contract active = system.ActiveContracts[0];
            // With 10 left, a full contract duration fails the active contract and money stops at
            // 0 rather than going negative, while the unaccepted offer expires and leaves the
            // list.
            economy.Restore(10);
            system.Tick(ContractSystem.DefaultContractDurationSeconds);
            Assert.Equal(ContractState.Failed, active.State);
            Assert.Equal(0, economy.Money);
            Assert.Equal(ContractState.Expired, offer.State);
            Assert.DoesNotContain(offer, system.Offers);
        }

        // ------------------------------------------------------------------ basic sales orders

        [Fact]
        public void BasicOrders_ArriveWhileASellerWorks_StockmenFillThem_AndTheyArePaid()
        {
            BootToGame();
            Staff("Sales", "SellerTable", "Seller");
            Staff("Warehouse", "StorageTank", "Stockman");
            var service = Find<BasicOrdersService>();
            double paid = 0;
            int shipped = 0;
            // Adds up what each delivered order paid and how many monsters it took.
            service.OrderDelivered += order => { paid += order.RewardMoney; shipped += order.Required; };
            double money = Manager.Economy.Money;

            Assert.True(Game.Click("Btn_Speed3"));
            // At speed 3, 8 real seconds bring two orders that wait for stock.
            Game.Wait(8f);
            Assert.True(Game.Click("SalesButton"));
            Game.Wait(0.5f);
            string shown = Game.Show();
            Assert.Contains("АКТИВНЫХ: 2", shown);
            Assert.Contains("ЖДЁТ СКЛАД", shown);
            BasicOrderRuntime first = service.ActiveOrders[0];
            Assert.Contains(first.ClientLabel, shown);
            Assert.Contains(first.RequirementsHeader, shown);

            // Nine monsters go into the lab warehouse, three of each kind.
            foreach (string name in new[] { "Zombie", "Skeleton", "Goblin" }) Assert.True(Warehouse.TryAddStock(Monster(name), 3));
            Game.Wait(12f);
            Assert.DoesNotContain(first, service.ActiveOrders);
            Assert.True(paid >= first.RewardMoney);
            Assert.Equal(money + paid, Manager.Economy.Money);
            // Storage holds the nine minus those shipped and those reserved by orders still
            // active; for example, 9 − 3 shipped − 2 reserved = 4.
            Assert.Equal(9 - shipped - service.ActiveOrders.Sum(o => o.Reserved), Manager.Storage.Count);
        }

        [Fact]
        public void BasicOrders_AreCappedBySellerCapacity()
        {
            BootToGame();
            var service = Find<BasicOrdersService>();
            Assert.True(Game.Click("Btn_Speed3"));
            // Without a seller, no order arrives in 20 s.
            Game.Wait(20f);
            Assert.Empty(service.ActiveOrders);

            Staff("Sales", "SellerTable", "Seller");
            Game.Wait(20f);
            // One seller allows two orders, and a second seller table at column 2 raises that to
            // four.
            Assert.Equal(2, service.ActiveOrders.Count);
            Staff("Sales", "SellerTable", "Seller", 2);
            Game.Wait(20f);
            Assert.Equal(4, service.ActiveOrders.Count);
        }

        // ------------------------------------------------------------------ special orders

        void ClickCard(SpecialOrderRuntime order)
        {
            // Clicks the single card bound to this order; Single throws if no card or several
            // cards match.
            UiInput.Click(Object.FindObjectsByType<SpecialOrderCardView>(FindObjectsSortMode.None).Single(c => c.Order == order).gameObject);
            Game.Wait(0.5f);
        }

        [Fact]
        public void SpecialOrders_FromDay2_PickedFilledAndDelivered_AnotherRunsOut()
        {
            BootToGame();
            StorySeen();
            Staff("Warehouse", "StorageTank", "Stockman");
            // Prestige starts at 10, so the later gain and loss can be checked as totals.
            Manager.Prestige.Restore(10);
            Assert.True(Game.Click("Btn_Speed3"));
            // At about 540 game seconds per real second, 190 s is roughly 102600 game seconds,
            // past the first day of 86400.
            Game.Wait(190f);
            Assert.True(Game.Click("SpecialOrdersButton"));
            Game.Wait(0.5f);
            // No orders are shown yet, and clicking the button again closes the panel.
            Assert.Contains("АКТИВНЫХ: 0", Game.Show());
            Assert.True(Game.Click("SpecialOrdersButton"));

            // Ten more seconds bring two orders.
            Game.Wait(10f);
            Assert.True(Game.Click("SpecialOrdersButton"));
            Game.Wait(0.5f);
            string shown = Game.Show();
            Assert.Contains("АКТИВНЫХ: 2", shown);
            Assert.Contains("ДОКТОР ВАЛЕНТАЙН", shown);

            // The experimental order: its detail, then a monster from the picker.
            var service = Find<SpecialOrdersService>();
            // Exactly one order of each type is expected; Single throws otherwise.
            SpecialOrderRuntime experimental = service.ActiveOrders.Single(o => o.Type == SpecialOrderType.Experimental);
            SpecialOrderRuntime research = service.ActiveOrders.Single(o => o.Type == SpecialOrderType.Research);
            ClickCard(experimental);
            shown = Game.Show();
            Assert.Contains("ЛЕДИ МОРНИНГСТАР", shown);
            Assert.Contains("• ? — выберите монстра", shown);
            Assert.Contains("ДО КОНЦА 2 ДНЯ  ·  СРОК 2 ДНЯ", shown);
            Assert.Contains("НАГРАДА: +350  +4 ОП", shown);
            // The experimental order needs a monster; picking the zombie clears that need.
            Assert.True(Game.Click("SelectMonsterButton"));
            Assert.True(Game.Click("Pick_Зомби"));
            Assert.False(experimental.NeedsMonsterPick);

            // Stockmen fill both orders from the lab warehouse; the research order is delivered.
            Assert.True(Warehouse.TryAddStock(Monster("Zombie"), 3));
            Assert.True(Warehouse.TryAddStock(Monster("Skeleton"), 2));
            Game.Wait(12f);
            // After 12 s both orders are complete and the game storage count is 0.
            Assert.True(research.IsFullyComplete && experimental.IsFullyComplete);
            Assert.Equal(0, Manager.Storage.Count);
            ClickCard(research);
            shown = Game.Show();
            Assert.Contains("ТРЕБУЕТСЯ: 4 МОНСТРА", shown);
            Assert.Contains("• Скелет  2 / 2", shown);
            double money = Manager.Economy.Money;
            Assert.True(Game.Click("DeliverButton"));
            // Delivery pays 520 and raises prestige from 10 to 15.
            Assert.Equal(money + 520, Manager.Economy.Money);
            Assert.Equal(15, Manager.Prestige.Points);

            // The experimental order is never handed in: it runs out, costs prestige, its zombie goes back.
            int returned = -1;
            // Reads the free zombie stock at the moment the order fails, so the returned zombie is
            // counted then: 1.
            service.OrderFailed += order => returned = Warehouse.GetFreeStock(Monster("Zombie"));
            // 330 real seconds at speed 3 pass the two-day deadline, and prestige falls from 15 to
            // 7.
            Game.Wait(330f);
            Assert.DoesNotContain(experimental, service.ActiveOrders);
            Assert.Equal(1, returned);
            Assert.Equal(7, Manager.Prestige.Points);
        }

        [Fact]
        public void SpecialOrderCatalog_Eligibility_SlotTiers_AndChains()
        {
            var state = new SpecialOrderCatalogState();
            // Customer lm needs two days between orders; crow needs 20 prestige and takes no
            // experimental orders.
            state.SetCustomers(new[]
            {
                new SpecialOrderCustomerDef { Id = "lm", MinDaysBetweenOrders = 2 },
                new SpecialOrderCustomerDef { Id = "crow", RequiredPrestige = 20, AllowsExperimental = false },
            });
            // The base tier gives 2 slots, and the tier at 25 prestige gives 3.
            state.SetSlotTiers(new[] { new SpecialOrderSlotTier { SlotCount = 2 }, new SpecialOrderSlotTier { RequiredPrestige = 25, SlotCount = 3 } });
            state.SetDefs(new[]
            {
                new SpecialOrderDef { Id = "chain-1", CustomerId = "lm", IsChain = true, ChainId = "c", ChainStep = 1 },
                new SpecialOrderDef { Id = "chain-2", CustomerId = "lm", IsChain = true, ChainId = "c", ChainStep = 2, Pool = 2, Enabled = true },
                new SpecialOrderDef { Id = "crow-exp", CustomerId = "crow", Type = SpecialOrderType.Experimental },
                new SpecialOrderDef { Id = "crow-res", CustomerId = "crow", Pool = 2 },
            });
            // Only pool 1 is open at first.
            state.SetOpenPools(new[] { 1 });
            List<string> Eligible(int prestige, int day) => state.CollectEligible(null, null, prestige, day).Select(d => d.Id).ToList();

            // On day 2 only chain-1 is eligible; chain-2 and crow-res sit in pool 2, which is not
            // open.
            Assert.Equal(new[] { "chain-1" }, Eligible(100, 2));
            // 24 prestige stays on the base tier, and 25 reaches the three-slot tier.
            Assert.Equal(2, state.ResolveSlotCount(24, 1));
            Assert.Equal(3, state.ResolveSlotCount(25, 1));

            // lm ordered on day 2, so on day 3 it must still wait and nothing is eligible.
            state.MarkCustomerSpawned("lm", 2);
            Assert.Empty(Eligible(100, 3));
            // Failing chain-1 leaves pool 2 as the only open pool.
            state.NotifyFailed("chain-1");
            Assert.Equal(new[] { 2 }, state.OpenPools);
            // Now crow-res is offered at 20 prestige but not at 19.
            Assert.Equal(new[] { "crow-res" }, Eligible(20, 3));
            Assert.Empty(Eligible(19, 3));
            // On day 4, lm's two days have passed and chain-2 joins crow-res.
            Assert.Equal(new[] { "chain-2", "crow-res" }, Eligible(20, 4));
        }

        [Fact]
        public void SpecialOrderTexts_PluralOfMonstersAndDays()
        {
            // Builds a research order whose positions have the given counts and reads only its
            // header.
            string Header(params int[] counts) => new SpecialOrderRuntime("o", null, SpecialOrderType.Research, "", 0, 1,
                counts.Select(c => new SpecialOrderPosition(null, "x", c)).ToList()).RequirementsHeader;

            // The Russian plural form follows the total: 1 and 21 take the singular, 4 (2 + 2) the
            // few form, and 5 and 12 the many form.
            Assert.Equal("ТРЕБУЕТСЯ: 1 МОНСТР", Header(1));
            Assert.Equal("ТРЕБУЕТСЯ: 4 МОНСТРА", Header(2, 2));
            Assert.Equal("ТРЕБУЕТСЯ: 5 МОНСТРОВ", Header(3, 2));
            Assert.Equal("ТРЕБУЕТСЯ: 12 МОНСТРОВ", Header(12));
            Assert.Equal("ТРЕБУЕТСЯ: 21 МОНСТР", Header(20, 1));
            // Part of a day is shown as a whole day, and zero as zero days.
            Assert.Equal("ДО КОНЦА 1 ДЕНЬ", SpecialOrderRuntime.FormatRemaining(0.3f));
            Assert.Equal("ДО КОНЦА 0 ДНЕЙ", SpecialOrderRuntime.FormatRemaining(0f));
            Assert.Equal("СРОК 5 ДНЕЙ", SpecialOrderRuntime.FormatDeadline(5));
        }
    }
}
