/*
 * Exercises the selection and mutation labs through the game's UI, and the recipe parser and slot
 * resolver directly. The UI facts boot into the game and place staff with Staff, as a save would.
 * They stock the lab warehouse, click flasks, gene pickers and the lever, then poll the shown text
 * with WaitFor until research ends. The last two facts need no boot: one fills a gene catalog from
 * scene JSON and parses recipe rows, the other evaluates five reel cells.
 */
using System;
using Landenia;
using RAID.Ralvelia;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class LabTests : GameTestBase
    {
        /// <summary>
        /// Looked up in the current scene on each access.
        /// </summary>
        static LabMonsterWarehouse Warehouse => Find<LabMonsterWarehouse>();

        /// <summary>
        /// Polls the shown text every half real second until it contains the text or the time is
        /// used up, then asserts, so a timeout fails with the shown text in the message; for
        /// example, 5 s allows at most ten waits.
        /// </summary>
        void WaitFor(string text, float seconds)
        {
            for (float t = 0f; t < seconds && !Game.Show().Contains(text); t += 0.5f)
                Game.Wait(0.5f);
            Assert.Contains(text, Game.Show());
        }

        /// <summary>
        /// Builds the setup shared by both mutation facts: a stockman in the warehouse, a lab tech
        /// and a worker-less cradle at column 2 (away from the terminal at 0) in the gothic lab,
        /// and the modern lab room opened. The lab is left with a zombie in the monster flask and
        /// the first listed employee, the stockman, in the victim flask, ready for the lever.
        /// </summary>
        void OpenMutationLabWithZombie()
        {
            BootToGame();
            StorySeen();
            Staff("Warehouse", "StorageTank", "Stockman");
            Staff("Lab_Gothic", "Terminal", "LabTech");
            Staff("Lab_Gothic", "Cradle", null, 2);
            Room("Lab_Modern").Room.RestoreAccessState(RoomAccessState.Open);
            ClickWorld("Lab_Mutation");
            Assert.Contains("Дёрни рычаг", Game.Show());
            Fill("Colb_Monster", "Monster_Zombie");
            Assert.Contains("МУТАЦИИ: Зомби", Game.Show());
            ClickWorld("Colb_Victim", 0.5f);
            Assert.Contains("Кладовщик №1", Game.Show());
            Assert.True(Game.Click("Employee_0"));
        }

        [Fact]
        public void SelectionLab_FlasksGenesStart_StockmanDeliversDonors_ResearchUnlocksAndStocksTheMonster()
        {
            BootToGame();
            Staff("Warehouse", "StorageTank", "Stockman");
            // Three of each donor are stocked; once the research is done, no zombie is left free.
            Warehouse.AddStock(Monster("Zombie"), 3);
            Warehouse.AddStock(Monster("Skeleton"), 3);

            ClickWorld("Lab_Selection");
            Fill("Colb_Left", "Monster_Zombie", "GenePicker_Left_Colb/Gene1");
            Assert.Contains("ВЫБЕРИ ГЕН ИСТОЧНИКА:", Game.Show());
            // Both labs stand in the scene; the camera turns to the selection lab's front (it faces -Z), not the other's.
            Vector3 view = Camera.main.transform.forward;
            Assert.True(view.z > 0.3f && Math.Abs(view.x) < 0.05f, "camera looks along " + view);
            Fill("Colb_Right", "Monster_Skeleton", "GenePicker_Right_Colb/Gene2");
            Assert.True(Game.Click("StartSelectionButton"));
            Assert.Contains("Ждём доноров со склада", Game.Show());

            Assert.True(Game.Click("Btn_Speed3"));
            // Allows up to 120 real seconds at speed 3 for the stockman to deliver the donors and
            // for the research to end.
            WaitFor("Исследование завершено: Призрак", 120f);
            Assert.True(Find<LabMonsterUnlockRegistry>().IsUnlocked(Monster("Ghost")));
            Assert.Equal(1, Warehouse.GetFreeStock(Monster("Ghost")));
            Assert.Equal(0, Warehouse.GetFreeStock(Monster("Zombie")));
        }

        [Fact]
        public void SelectionLab_GenesWithoutARecipeAreDisabled_AndStartWaitsForAWorkingStockman()
        {
            BootToGame();
            ClickWorld("Lab_Selection");
            Fill("Colb_Left", "Monster_Zombie", "GenePicker_Left_Colb/Gene1");
            // No gene is chosen for the skeleton here, so its picker stays open for the clicks
            // below.
            Fill("Colb_Right", "Monster_Skeleton");
            // Rot with bone or agility makes nothing: those genes stay unpicked; with immortality they make a ghost.
            Game.Click("GenePicker_Right_Colb/Gene1");
            Game.Click("GenePicker_Right_Colb/Gene3");
            Assert.DoesNotContain("✓ Кость", Game.Show());
            Assert.DoesNotContain("✓ Ловкость", Game.Show());
            Assert.True(Game.Click("GenePicker_Right_Colb/Gene2"));
            Assert.Contains("✓ Бессмертие", Game.Show());
            Assert.Contains("Нужен работающий складист", Game.Show());
            // No stockman is placed in this fact, so the start button refuses the click.
            Assert.False(Game.Click("StartSelectionButton"));
        }

        [Fact]
        public void SelectionLab_ClosesByItsExitButton_AndWhenTheHubHidesAllPanels()
        {
            BootToGame();
            ClickWorld("Lab_Selection");
            Fill("Colb_Left", "Monster_Zombie", "GenePicker_Left_Colb/Gene1");
            Fill("Colb_Right", "Monster_Skeleton", "GenePicker_Right_Colb/Gene2");
            Assert.True(Game.Click("ExitButtonLab"));
            Game.Wait(1f);
            Assert.False(Find<LabSelectionController>().IsOpen);

            // Reopened with the pair still in the flasks, the lab shows their recipe's start again.
            ClickWorld("Lab_Selection");
            Assert.Contains("Нужен работающий складист", Game.Show());
            Assert.DoesNotContain("Нет рецепта", Game.Show());
            Assert.NotNull(Game.FindButton("ExitButtonLab"));
            // Hides every exclusive panel at once; the lab must close with them, exit button
            // included.
            UiExclusiveHub.HideAllStatic();
            Game.Wait(1f);
            Assert.Null(Game.FindButton("ExitButtonLab"));
            Assert.False(Find<LabSelectionController>().IsOpen);
        }

        [Fact]
        public void MutationLab_MonsterVictimLever_SpinsAndResearchesTheMutant()
        {
            OpenMutationLabWithZombie();
            // The employee count is taken before the pull, because the lever takes the victim
            // stockman and leaves one fewer.
            int staff = Manager.EmployeeRegistry.Employees.Count;
            // This seed rolls four fires of five: a majority, so the zombie turns into a burning corpse.
            UnityEngine.Random.InitState(9);
            Assert.True(Game.Click("MutationLever"));
            Assert.Equal(staff - 1, Manager.EmployeeRegistry.Employees.Count);
            WaitFor("Изучение: Пылающий мертвец", 5f);

            Assert.True(Game.Click("Btn_Speed3"));
            // The research at speed 3 may take up to 240 real seconds.
            WaitFor("Пылающий мертвец: на складе и доступен для производства", 240f);
            Assert.Equal(1, Warehouse.GetFreeStock(Monster("BurningCorpse")));
            // The result is recorded for the zombie with fire, and the mutation capsule placeable
            // is unlocked with it.
            Assert.True(Find<LabMutationResearchRegistry>().IsResearched(Monster("Zombie"), MutagenId.Fire));
            Assert.True(Find<LabCapsuleUnlockRegistry>().IsUnlocked(
                Resources.Load<PlaceableData>("Data/Placeables/MutationCapsule")));
        }

        [Fact]
        public void MutationLab_ResearchedPair_PaysThePrestigeCompensation()
        {
            OpenMutationLabWithZombie();
            var research = Find<LabMutationResearchRegistry>();
            // Fire, electric and poison are marked researched for the zombie before the pull,
            // which is then paid as compensation: prestige rises by exactly 25.
            foreach (MutagenId mutagen in new[] { MutagenId.Fire, MutagenId.Electric, MutagenId.Poison })
                research.MarkResearched(Monster("Zombie"), mutagen);
            int prestige = Manager.Prestige.Points;

            Assert.True(Game.Click("MutationLever"));
            WaitFor("Компенсация: +25 ОП", 5f);
            Assert.Equal(prestige + 25, Manager.Prestige.Points);
        }

        [Fact]
        public void Recipes_GeneOrderCounts_AndAMatchingDonorRowBeatsAPlainRow()
        {
            // The catalog is a fresh component filled from the scene's JSON, so no scene is booted
            // here.
            var catalog = new GameObject("Genes").AddComponent<LabMonsterGeneCatalog>();
            JsonUtility.FromJsonOverwrite(Resources.Load<TextAsset>("SceneData/LabMonsterGeneCatalog").text, catalog);
            // The text is a header row, then a plain row with only gene, antigene and result, then
            // a row that also names a source and an antipode monster.
            var recipes = LabSelectionRecipes.Parse(
                "Ген,Антиген,Результат,Источник,Антипод\nГниение,Бессмертие,Гуль\nГниение,Бессмертие,Призрак,Зомби,Скелет\n");
            MonsterData zombie = Monster("Zombie"), skeleton = Monster("Skeleton"), goblin = Monster("Goblin");

            // A lowercase gene still matches, and with the zombie and skeleton pair the donor row
            // wins and gives Ghost.
            Assert.True(recipes.TryGetResult("гниение", "Бессмертие", skeleton, zombie, catalog, out MonsterData result));
            Assert.Equal("Ghost", result.name);
            // Two goblins match no donor row, so the plain row gives Ghoul.
            Assert.True(recipes.TryGetResult("Гниение", "Бессмертие", goblin, goblin, catalog, out result));
            Assert.Equal("Ghoul", result.name);
            // With gene and antigene swapped, no recipe is found.
            Assert.False(recipes.HasRecipe("Бессмертие", "Гниение", zombie, skeleton, catalog));
        }

        /// <summary>
        /// Cases: three fires of five are a majority. Two poisons and two fires tie, and poison is
        /// primary. Five distinct cells with five unlocked are a jackpot on Frost, but with four
        /// unlocked they fall back to the most frequent, again Frost. Two fires of five are no
        /// majority and fall back to fire.
        /// </summary>
        [Theory]
        [InlineData("Fire,Fire,Fire,Electric,Poison", 3, LabMutationSlotsResolver.OutcomeKind.Majority, MutagenId.Fire)]
        [InlineData("Poison,Fire,Poison,Fire,Electric", 3, LabMutationSlotsResolver.OutcomeKind.TieBreakNeeded, MutagenId.Poison)]
        [InlineData("Frost,Fire,Electric,Poison,Radiation", 5, LabMutationSlotsResolver.OutcomeKind.Jackpot, MutagenId.Frost)]
        [InlineData("Frost,Fire,Electric,Poison,Radiation", 4, LabMutationSlotsResolver.OutcomeKind.FallbackMostFrequent, MutagenId.Frost)]
        [InlineData("Electric,Fire,Fire,Poison,Radiation", 5, LabMutationSlotsResolver.OutcomeKind.FallbackMostFrequent, MutagenId.Fire)]
        public void Slots_MajorityWins_TwoWayTieNeedsABreak_AllDistinctIsAJackpotOnlyWithAllUnlocked(
            string reels, int unlocked, LabMutationSlotsResolver.OutcomeKind kind, MutagenId primary)
        {
            // Splits the comma list and parses each name into a MutagenId.
            MutagenId[] cells = Array.ConvertAll(reels.Split(','), Enum.Parse<MutagenId>);
            LabMutationSlotsResolver.Outcome outcome = LabMutationSlotsResolver.Evaluate(cells, unlocked);
            Assert.Equal(kind, outcome.Kind);
            Assert.Equal(primary, outcome.Primary);
        }
    }
}
