/*
 * Holds the full save state as one serializable root with one section per game system. Each
 * section is a plain class of public fields that uses strings for asset and instance ids and ints
 * for states, so nothing in the save refers to live objects. CreateNew builds a fresh root stamped
 * with the current version, slot, scene and one UTC timestamp. NormalizeAfterLoad runs on
 * deserialized data before it is read: it swaps null sections and null lists for empty ones,
 * sections first and nested members after, so readers can iterate without null checks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Landenia.Saving
{
    [Serializable]
    public sealed class SaveGameData
    {
        /// <summary>
        /// Used by CreateNew and by the SaveMetadataData field default. NormalizeAfterLoad never
        /// reads or changes SaveVersion, so a loaded file keeps whatever number it was written
        /// with.
        /// </summary>
        public const int CurrentVersion = 2;

        /// <summary>
        /// Every section starts non-null through its initializer, but deserialized data can still
        /// hold null here, which NormalizeAfterLoad replaces.
        /// </summary>
        public SaveMetadataData Metadata = new SaveMetadataData();
        public EconomySaveData Economy = new EconomySaveData();
        public ShopSaveData Shop = new ShopSaveData();
        public CalendarSaveData Calendar = new CalendarSaveData();
        public MansionSaveData Mansion = new MansionSaveData();
        public InventorySaveData Inventory = new InventorySaveData();
        public EmployeeCollectionSaveData Employees = new EmployeeCollectionSaveData();
        public ProductionSaveData Production = new ProductionSaveData();
        public OrdersSaveData Orders = new OrdersSaveData();
        public SelectionSaveData Selection = new SelectionSaveData();
        public MutationSaveData Mutation = new MutationSaveData();
        public StorySaveData Story = new StorySaveData();

        /// <summary>
        /// Only Metadata is set explicitly, and every other section comes from its field
        /// initializer. Null slot or scene names become empty strings, and PlaytimeSeconds stays
        /// zero.
        /// </summary>
        public static SaveGameData CreateNew(string slotId, string sceneName)
        {
            // Captured once in the round-trip O format, so CreatedAtUtc and SavedAtUtc are equal
            // strings on a new save.
            string now = DateTime.UtcNow.ToString("O");

            return new SaveGameData
            {
                Metadata = new SaveMetadataData
                {
                    SaveVersion = CurrentVersion,
                    SlotId = slotId ?? string.Empty,
                    SceneName = sceneName ?? string.Empty,
                    CreatedAtUtc = now,
                    SavedAtUtc = now
                }
            };
        }

        /// <summary>
        /// Repairs only missing containers and does not validate ids, counts, indices or versions.
        /// Inside lists it skips null entries instead of removing them. Each step is guarded by a
        /// null check, so calling it again on repaired data changes nothing.
        /// </summary>
        public void NormalizeAfterLoad()
        {
            if (Metadata == null)
            {
                Metadata = new SaveMetadataData();
            }

            if (Economy == null)
            {
                Economy = new EconomySaveData();
            }

            if (Shop == null)
            {
                Shop = new ShopSaveData();
            }

            if (Calendar == null)
            {
                Calendar = new CalendarSaveData();
            }

            if (Mansion == null)
            {
                Mansion = new MansionSaveData();
            }

            if (Inventory == null)
            {
                Inventory = new InventorySaveData();
            }

            if (Employees == null)
            {
                Employees = new EmployeeCollectionSaveData();
            }

            if (Production == null)
            {
                Production = new ProductionSaveData();
            }

            if (Orders == null)
            {
                Orders = new OrdersSaveData();
            }

            if (Selection == null)
            {
                Selection = new SelectionSaveData();
            }

            if (Mutation == null)
            {
                Mutation = new MutationSaveData();
            }

            if (Story == null)
            {
                Story = new StorySaveData();
            }

            // Story must be non-null before its ritual is checked, and the ritual before its id
            // list, so these three steps only work in this order.
            if (Story.CthulhuRitual == null)
            {
                Story.CthulhuRitual = new CthulhuLaserRitualSaveData();
            }

            if (Story.CthulhuRitual.LockedLaserInstanceIds == null)
            {
                Story.CthulhuRitual.LockedLaserInstanceIds = new List<string>();
            }

            // Calendar and every other section were made non-null above, and the nested checks
            // from here on depend on that. Moving one of them above its section's check could
            // throw on a null section.
            if (Calendar.CurrentDay == null)
            {
                Calendar.CurrentDay = new PeriodCountersSaveData();
            }

            if (Calendar.CurrentWeek == null)
            {
                Calendar.CurrentWeek = new PeriodCountersSaveData();
            }

            if (Calendar.DailyReports == null)
            {
                Calendar.DailyReports = new List<PeriodReportSaveData>();
            }

            if (Calendar.WeeklyReports == null)
            {
                Calendar.WeeklyReports = new List<PeriodReportSaveData>();
            }

            if (Mansion.Rooms == null)
            {
                Mansion.Rooms = new List<RoomSaveData>();
            }

            if (Mansion.PlacedItems == null)
            {
                Mansion.PlacedItems = new List<PlacedItemSaveData>();
            }

            if (Shop.PurchasedItems == null)
            {
                Shop.PurchasedItems = new List<PlaceablePurchaseSaveData>();
            }

            if (Inventory.MonsterStacks == null)
            {
                Inventory.MonsterStacks = new List<MonsterStackSaveData>();
            }

            if (Inventory.UnlockedMonsterIds == null)
            {
                Inventory.UnlockedMonsterIds = new List<string>();
            }

            if (Employees.Items == null)
            {
                Employees.Items = new List<EmployeeSaveData>();
            }

            if (Production.Cradles == null)
            {
                Production.Cradles = new List<CradleSaveData>();
            }

            if (Production.MutationCradles == null)
            {
                Production.MutationCradles = new List<MutationCradleSaveData>();
            }

            // Iterates the list made non-null just before. A null cradle entry is skipped and
            // stays in the list.
            foreach (MutationCradleSaveData cradle in Production.MutationCradles)
            {
                if (cradle != null && cradle.UnitProgresses == null) cradle.UnitProgresses = new List<double>();
            }

            if (Orders.BasicOrders == null)
            {
                Orders.BasicOrders = new List<BasicOrderSaveData>();
            }

            if (Orders.SpecialOrders == null)
            {
                Orders.SpecialOrders = new List<SpecialOrderSaveData>();
            }

            if (Orders.WarehouseProcesses == null)
            {
                Orders.WarehouseProcesses = new List<WarehouseProcessSaveData>();
            }

            // Only lists are repaired here; scalar fields such as NextBasicQueueIndex or
            // SpecialOrderSpawnSerial keep their deserialized values.
            if (Orders.PendingBasicOrderArrivalSeconds == null)
            {
                Orders.PendingBasicOrderArrivalSeconds = new List<float>();
            }

            if (Orders.SpecialOpenPools == null) Orders.SpecialOpenPools = new List<int>();
            if (Orders.CompletedSpecialOrderDefinitionIds == null)
            {
                Orders.CompletedSpecialOrderDefinitionIds = new List<string>();
            }

            if (Orders.SpecialCustomerCooldowns == null)
            {
                Orders.SpecialCustomerCooldowns = new List<SpecialOrderCustomerCooldownSaveData>();
            }

            if (Orders.DeadlineWarnedSpecialOrderIds == null)
            {
                Orders.DeadlineWarnedSpecialOrderIds = new List<string>();
            }

            if (Selection.UsedCombinationIds == null)
            {
                Selection.UsedCombinationIds = new List<string>();
            }

            if (Mutation.UnlockedMutagens == null)
            {
                Mutation.UnlockedMutagens = new List<int>();
            }

            if (Mutation.UnlockedCapsuleIds == null)
            {
                Mutation.UnlockedCapsuleIds = new List<string>();
            }

            if (Mutation.Researched == null)
            {
                Mutation.Researched = new List<ResearchedMutationSaveData>();
            }

            // Needs only SpecialOrders to be non-null, which the Orders steps above ensure. Null
            // orders are left as they are.
            foreach (SpecialOrderSaveData item in Orders.SpecialOrders)
            {
                if (item != null && item.Positions == null)
                {
                    item.Positions = new List<SpecialOrderPositionSaveData>();
                }
            }
        }
    }

    [Serializable]
    public sealed class StorySaveData
    {
        /// <summary>
        /// Holds only the ritual block; NormalizeAfterLoad recreates it and its id list when they
        /// are null.
        /// </summary>
        public CthulhuLaserRitualSaveData CthulhuRitual = new CthulhuLaserRitualSaveData();
    }

    [Serializable]
    public sealed class CthulhuLaserRitualSaveData
    {
        /// <summary>
        /// State is kept as an int and Progress as a double, while LockedLaserInstanceIds holds
        /// instance id strings.
        /// </summary>
        public int State;
        public double Progress;
        public List<string> LockedLaserInstanceIds = new List<string>();
    }

    [Serializable]
    public sealed class SaveMetadataData
    {
        /// <summary>
        /// Defaults to the current version, so metadata recreated by NormalizeAfterLoad reports
        /// CurrentVersion rather than zero.
        /// </summary>
        public int SaveVersion = SaveGameData.CurrentVersion;
        public string SlotId = string.Empty;
        public string SceneName = string.Empty;
        /// <summary>
        /// Timestamps are strings. CreateNew fills both in ISO 8601 round-trip form, but
        /// NormalizeAfterLoad leaves them empty when it recreates the block.
        /// </summary>
        public string CreatedAtUtc = string.Empty;
        public string SavedAtUtc = string.Empty;
        public double PlaytimeSeconds;
    }

    [Serializable]
    public sealed class EconomySaveData
    {
        public double Money;
        public int PrestigePoints;
    }

    [Serializable]
    public sealed class ShopSaveData
    {
        public List<PlaceablePurchaseSaveData> PurchasedItems = new List<PlaceablePurchaseSaveData>();
    }

    /// <summary>
    /// Purchases are stored as id-count pairs keyed by the placeable's data id string.
    /// </summary>
    [Serializable]
    public sealed class PlaceablePurchaseSaveData
    {
        public string PlaceableDataId = string.Empty;
        public int Count;
    }

    [Serializable]
    public sealed class CalendarSaveData
    {
        public double TotalGameSeconds;
        public bool IsPaused;
        /// <summary>
        /// A fresh calendar starts at speed tier 1, not 0, and the block recreated by
        /// NormalizeAfterLoad gets the same default.
        /// </summary>
        public int SpeedTier = 1;
        /// <summary>
        /// The current day and week share PeriodCountersSaveData, and NormalizeAfterLoad recreates
        /// each one separately when it is null.
        /// </summary>
        public PeriodCountersSaveData CurrentDay = new PeriodCountersSaveData();
        public PeriodCountersSaveData CurrentWeek = new PeriodCountersSaveData();
        public List<PeriodReportSaveData> DailyReports = new List<PeriodReportSaveData>();
        public List<PeriodReportSaveData> WeeklyReports = new List<PeriodReportSaveData>();
    }

    [Serializable]
    public sealed class PeriodCountersSaveData
    {
        public double Income;
        public double Expenses;
        public int OrdersCompleted;
        public int OrdersFailed;
        public int MonstersProduced;
        public int MonstersSold;
        public int PrestigeDelta;
    }

    /// <summary>
    /// Adds period position, the IsWeekly flag and two balances to the counter fields of
    /// PeriodCountersSaveData. Daily and weekly reports share this class but sit in separate lists
    /// in CalendarSaveData.
    /// </summary>
    [Serializable]
    public sealed class PeriodReportSaveData
    {
        public int WeekNumber;
        public int DayOfWeek;
        public bool IsWeekly;
        public double Income;
        public double Expenses;
        public double Balance;
        public int OrdersCompleted;
        public int OrdersFailed;
        public int MonstersProduced;
        public int MonstersSold;
        public int PrestigeDelta;
        public int PrestigeBalance;
    }

    [Serializable]
    public sealed class MansionSaveData
    {
        public List<RoomSaveData> Rooms = new List<RoomSaveData>();
        public List<PlacedItemSaveData> PlacedItems = new List<PlacedItemSaveData>();
    }

    [Serializable]
    public sealed class RoomSaveData
    {
        public string InstanceId = string.Empty;
        public string RoomDataId = string.Empty;
        public int AccessState;
    }

    /// <summary>
    /// Placement is kept as a start cell, a footprint size and an integer rotation. The room is
    /// referenced through RoomInstanceId rather than an object.
    /// </summary>
    [Serializable]
    public sealed class PlacedItemSaveData
    {
        public string InstanceId = string.Empty;
        public string PlaceableDataId = string.Empty;
        public string RoomInstanceId = string.Empty;
        public int StartCellX;
        public int StartCellY;
        public int FootprintX;
        public int FootprintY;
        public int Rotation;
    }

    [Serializable]
    public sealed class InventorySaveData
    {
        public List<MonsterStackSaveData> MonsterStacks = new List<MonsterStackSaveData>();
        public List<string> UnlockedMonsterIds = new List<string>();
    }

    /// <summary>
    /// Monster inventory is stored as id-count pairs; NormalizeAfterLoad does not merge repeated
    /// ids or check counts.
    /// </summary>
    [Serializable]
    public sealed class MonsterStackSaveData
    {
        public string MonsterDataId = string.Empty;
        public int Count;
    }

    /// <summary>
    /// Employees are restored from string ids for role, room and spawn point.
    /// </summary>
    [Serializable]
    public sealed class EmployeeSaveData
    {
        public string InstanceId = string.Empty;
        public string RoleDataId = string.Empty;
        public string RoomInstanceId = string.Empty;
        public string SpawnPointId = string.Empty;
    }

    [Serializable]
    public sealed class ProductionSaveData
    {
        public List<CradleSaveData> Cradles = new List<CradleSaveData>();
        public List<MutationCradleSaveData> MutationCradles = new List<MutationCradleSaveData>();
        /// <summary>
        /// Queue counters for mutation cradles and selection deliveries are long, like
        /// IWarehouseProcess.QueueIndex, while the order counters in OrdersSaveData are int.
        /// </summary>
        public long NextMutationQueueIndex;
    }

    [Serializable]
    public sealed class CradleSaveData
    {
        public string PlacedItemInstanceId = string.Empty;
        public string CradleDataId = string.Empty;
        public string SelectedMonsterDataId = string.Empty;
        public double Progress;
        public bool IsProductionEnabled;
    }

    /// <summary>
    /// Carries the same ProcessId, TransferProgress, AssignedStockmanCount and
    /// AutoAssignmentSuppressed fields as WarehouseProcessSaveData, alongside the batch counts and
    /// per-unit progress.
    /// </summary>
    [Serializable]
    public sealed class MutationCradleSaveData
    {
        public string PlacedItemInstanceId = string.Empty;
        public string MutationCradleDataId = string.Empty;
        public string SelectedMutantDataId = string.Empty;
        public string ProcessId = string.Empty;
        public int RequestedCount;
        public int AcceptedCount;
        public bool IsIrradiationEnabled;
        public bool IsBatchActive;
        public long QueueIndex;
        public double TransferProgress;
        /// <summary>
        /// Holds one progress value per unit; no code here ties the list's length to RequestedCount
        /// or AcceptedCount.
        /// </summary>
        public List<double> UnitProgresses = new List<double>();
        public int AssignedStockmanCount;
        public bool AutoAssignmentSuppressed;
    }

    [Serializable]
    public sealed class OrdersSaveData
    {
        public List<BasicOrderSaveData> BasicOrders = new List<BasicOrderSaveData>();
        public List<SpecialOrderSaveData> SpecialOrders = new List<SpecialOrderSaveData>();
        public List<WarehouseProcessSaveData> WarehouseProcesses = new List<WarehouseProcessSaveData>();
        public int NextBasicQueueIndex;
        public int SpecialOrderSpawnSerial;
        /// <summary>
        /// Stored as float seconds, unlike the double game-second values elsewhere such as
        /// TotalGameSeconds.
        /// </summary>
        public List<float> PendingBasicOrderArrivalSeconds = new List<float>();
        public List<int> SpecialOpenPools = new List<int>();
        public List<string> CompletedSpecialOrderDefinitionIds = new List<string>();
        /// <summary>
        /// Cooldowns are a list of customer-day pairs rather than a dictionary, since Unity's
        /// built-in serializer does not write Dictionary fields.
        /// </summary>
        public List<SpecialOrderCustomerCooldownSaveData> SpecialCustomerCooldowns = new List<SpecialOrderCustomerCooldownSaveData>();
        public List<string> DeadlineWarnedSpecialOrderIds = new List<string>();
    }

    [Serializable]
    public sealed class BasicOrderSaveData
    {
        public string InstanceId = string.Empty;
        public string ClientLabel = string.Empty;
        public string MonsterDataId = string.Empty;
        public int Required;
        public int Reserved;
        public double RewardMoney;
        public int QueueIndex;
        public double WaitingGameSeconds;
    }

    /// <summary>
    /// Type is an int, and RemainingDays counts in float days rather than seconds. Positions holds
    /// the per-monster lines and is restored to an empty list by NormalizeAfterLoad when missing.
    /// </summary>
    [Serializable]
    public sealed class SpecialOrderSaveData
    {
        public string InstanceId = string.Empty;
        public string DefinitionId = string.Empty;
        public string CustomerId = string.Empty;
        public string ChainId = string.Empty;
        public int Pool;
        public int ChainStep;
        public int Type;
        public List<SpecialOrderPositionSaveData> Positions = new List<SpecialOrderPositionSaveData>();
        public double RewardMoney;
        public int RewardPrestige;
        public int FailPrestigePenalty;
        public float RemainingDays;
        public int QueueIndex;
    }

    [Serializable]
    public sealed class SpecialOrderPositionSaveData
    {
        public string MonsterDataId = string.Empty;
        public string DisplayLabel = string.Empty;
        public int Required;
        public int Reserved;
        public bool IsUnresolved;
    }

    /// <summary>
    /// Identifies a process only by its ProcessId string and keeps its transfer progress and
    /// stockman assignment.
    /// </summary>
    [Serializable]
    public sealed class WarehouseProcessSaveData
    {
        public string ProcessId = string.Empty;
        public double TransferProgress;
        public int AssignedStockmanCount;
        public bool AutoAssignmentSuppressed;
    }

    [Serializable]
    public sealed class SpecialOrderCustomerCooldownSaveData
    {
        public string CustomerId = string.Empty;
        public int LastSpawnDay;
    }

    /// <summary>
    /// Mutagens appear as ints in UnlockedMutagens, in Mutagen and in each
    /// ResearchedMutationSaveData, where each one is paired with a base monster id.
    /// </summary>
    [Serializable]
    public sealed class MutationSaveData
    {
        public bool IsRunning;
        public int Phase;
        public int Mutagen;
        public double ResearchDurationSeconds;
        public double RemainingResearchSeconds;
        public List<int> UnlockedMutagens = new List<int>();
        public List<string> UnlockedCapsuleIds = new List<string>();
        public List<ResearchedMutationSaveData> Researched = new List<ResearchedMutationSaveData>();
        public string BaseMonsterDataId = string.Empty;
        public string ResultMonsterDataId = string.Empty;
    }

    [Serializable]
    public sealed class ResearchedMutationSaveData
    {
        public int Mutagen;
        public string BaseMonsterDataId = string.Empty;
    }

    /// <summary>
    /// Tracks a source donor and an antipode donor, each with a monster id, gene, and required and
    /// delivered counts. It also holds research timing and the delivery queue link, and keeps Phase
    /// as an int.
    /// </summary>
    [Serializable]
    public sealed class SelectionSaveData
    {
        public bool IsRunning;
        public int Phase;
        public string SourceMonsterDataId = string.Empty;
        public string SourceGene = string.Empty;
        public string AntipodeMonsterDataId = string.Empty;
        public string AntipodeGene = string.Empty;
        public int RequiredSource;
        public int RequiredAntipode;
        public int SourceDelivered;
        public int AntipodeDelivered;
        public double ResearchDurationSeconds;
        public double RemainingResearchSeconds;
        public string ResultMonsterDataId = string.Empty;
        public List<string> UsedCombinationIds = new List<string>();
        public long DeliveryQueueIndex;
        public string DeliveryProcessId = string.Empty;
    }
}
