/*
 * Turns the running game into a SaveGameData snapshot and applies a snapshot back to the open
 * scene. TrySave runs each capture section through RunSection, writes the main file through
 * SaveFileStorage, then writes three slot side files. TryLoad reads the file and resolves asset
 * ids through the catalog. It then runs the restore sections in a fixed order, because later
 * sections rely on state that earlier ones have put back. Both paths share the GameManager set by
 * Initialize, the catalog loaded on first need, and the playtime and creation stamp carried from
 * save to save. Every remark gathered on the way ends up in the returned message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RAID.Ralvelia;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Landenia.Saving
{
    /// <summary>
    /// Maps every game system to <see cref="SaveGameData"/> and back. GameManager adds it as a
    /// component and calls <see cref="Initialize"/> at the end of Start; saving and loading are
    /// refused until then. Data assets are referenced by save id and resolved through
    /// <see cref="SaveAssetCatalog"/>.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SaveGameController : MonoBehaviour
    {
        /// <summary>
        /// Null until Initialize. Update, TrySave and TryLoad all check it, and the capture and
        /// restore helpers use it without a check because they run only after those checks pass.
        /// </summary>
        private GameManager _gameManager;
        /// <summary>
        /// Reads and writes the slot files. TrySave and TryLoad call it without a null check;
        /// Initialize sets it together with _gameManager, and both methods return early while
        /// _gameManager is null.
        /// </summary>
        private SaveFileStorage _fileStorage;
        /// <summary>
        /// Filled on first need by ResolveCatalog and kept afterwards. Both the load path and
        /// CollectKnownPlaceables go through it.
        /// </summary>
        private SaveAssetCatalog _catalog;

        /// <summary>
        /// Real seconds played in this game, carried over from the loaded save.
        /// </summary>
        private double _playtimeSeconds;

        /// <summary>
        /// Creation stamp of the loaded save, kept so later saves of the same game keep it.
        /// </summary>
        private string _createdAtUtc = string.Empty;

        /// <summary>
        /// May be called again with another manager; because of ??= the existing storage object is
        /// kept rather than replaced.
        /// </summary>
        public void Initialize(GameManager gameManager)
        {
            _gameManager = gameManager;
            _fileStorage ??= new SaveFileStorage();
        }

        /// <summary>
        /// Playtime grows only after Initialize and uses unscaled time, so it ignores
        /// Time.timeScale. For example, 60 frames of 1/60 s add one second whatever the game speed.
        /// </summary>
        private void Update()
        {
            if (_gameManager != null)
            {
                _playtimeSeconds += Time.unscaledDeltaTime;
            }
        }

        /// <summary>
        /// Captures the whole game into the slot and writes the camera, cultist and assistant hint
        /// side files next to it. Only a failed main file makes the save fail; a section that
        /// cannot be captured is left at its defaults and reported in the message.
        /// </summary>
        public bool TrySave(string slotName, out string message)
        {
            // Set first so every return path leaves a non-null message.
            message = string.Empty;
            if (_gameManager == null)
            {
                message = "Игра ещё не готова к сохранению.";
                return false;
            }

            // A blank name is refused. Otherwise the trimmed name goes into the metadata, while
            // the untrimmed name is passed to the storage and the side files.
            if (string.IsNullOrWhiteSpace(slotName))
            {
                message = "Не задано имя сохранения.";
                return false;
            }

            // A new snapshot is built on every save and stamped with the active scene's name,
            // which TryLoad later compares against.
            SaveGameData data = SaveGameData.CreateNew(slotName.Trim(), SceneManager.GetActiveScene().name);
            // Playtime and the first creation stamp are carried forward, so repeated saves of one
            // game keep one start time. When no stamp is known yet, the value from CreateNew
            // stays.
            data.Metadata.PlaytimeSeconds = _playtimeSeconds;
            if (!string.IsNullOrWhiteSpace(_createdAtUtc))
            {
                data.Metadata.CreatedAtUtc = _createdAtUtc;
            }

            // The sections have no order dependencies: each one only reads the scene and fills its
            // own part of data. CaptureEmployees and CaptureStory also add remarks of their own to
            // this list.
            var problems = new List<string>();
            RunSection("Экономика", () => CaptureEconomy(data), problems);
            RunSection("Магазин", () => CaptureShop(data), problems);
            RunSection("Календарь", () => CaptureCalendar(data), problems);
            RunSection("Особняк", () => CaptureMansion(data), problems);
            RunSection("Склад", () => CaptureInventory(data), problems);
            RunSection("Сотрудники", () => CaptureEmployees(data, problems), problems);
            RunSection("Производство", () => CaptureProduction(data), problems);
            RunSection("Заказы", () => CaptureOrders(data), problems);
            RunSection("Селекция", () => CaptureSelection(data), problems);
            RunSection("Мутации", () => CaptureMutation(data), problems);
            RunSection("Сюжет", () => CaptureStory(data, problems), problems);

            // The main file is written before any side file. If it fails, no side file is touched,
            // the creation stamp is not updated and the collected remarks are dropped.
            if (!_fileStorage.TrySave(slotName, data, out string error))
            {
                message = error;
                return false;
            }

            // The side files take the same slot name and normalise it as the main file does.
            if (!SaveSlotCamera.TryCaptureFromScene(slotName, out string cameraError))
            {
                problems.Add("Камера: " + cameraError);
            }

            if (!SaveSlotCultist.TryCaptureFromScene(slotName, out string cultistError))
            {
                problems.Add("Культист: " + cultistError);
            }

            if (!SaveSlotAssistantHint.TryCaptureFromScene(slotName, out string hintError))
            {
                problems.Add("Подсказка помощника: " + hintError);
            }

            // Stored only after a successful write, so the next save in this session repeats the
            // stamp of the first one.
            _createdAtUtc = data.Metadata.CreatedAtUtc;
            message = BuildMessage("Сохранено.", problems);
            return true;
        }

        /// <summary>
        /// Reads the slot (falling back to its backup) and applies it to the running scene. False
        /// only when nothing could be read; a part that cannot be restored keeps its scene state and
        /// is reported in the message. The side files are restored by the caller.
        /// </summary>
        public bool TryLoad(string slotId, out string message)
        {
            // Set first so every return path leaves a non-null message.
            message = string.Empty;
            if (_gameManager == null)
            {
                message = "Игра ещё не готова к загрузке.";
                return false;
            }

            // loadedFromBackup is true when the backup was read instead of the main file. That
            // case is reported as a remark, not refused.
            if (!_fileStorage.TryLoad(slotId, out SaveGameData data, out bool loadedFromBackup, out string error))
            {
                message = error;
                return false;
            }

            // Without the catalog no asset can be resolved, so the load stops here and the scene
            // is left untouched.
            SaveAssetCatalog catalog = ResolveCatalog();
            if (catalog == null)
            {
                message = "Не найден каталог ассетов сохранений (Resources/" + SaveAssetCatalog.ResourceName + ").";
                return false;
            }

            var problems = new List<string>();
            if (loadedFromBackup)
            {
                problems.Add("основной файл повреждён, загружена резервная копия");
            }

            // A save from another scene is still applied, only with a remark. A save with no scene
            // name skips the check. The comparison is ordinal, so a difference in case counts as
            // another scene.
            string sceneName = SceneManager.GetActiveScene().name;
            if (!string.IsNullOrWhiteSpace(data.Metadata.SceneName)
                && !string.Equals(data.Metadata.SceneName, sceneName, StringComparison.Ordinal))
            {
                problems.Add($"сохранение сделано в сцене «{data.Metadata.SceneName}», а загружается в «{sceneName}»");
            }

            // Order matters: time first; unlocks before anything that checks them; rooms before
            // items (a closed room accepts none); items before cradles, employees (spawn points sit
            // on items) and orders; money and prestige after items and employees, whose restores
            // add none, and before orders, whose slot count follows prestige; period stats last, so
            // they seed from the restored totals.
            RunSection("Календарь", () => RestoreClock(data), problems);
            // Runs before any section that resolves monsters, capsules or mutagens and checks them
            // while it restores.
            RunSection("Открытые виды", () => RestoreUnlocks(data, catalog, problems), problems);
            // Runs before rooms and items change, so no employee is left in a room that is about
            // to be rebuilt. It runs even when the save holds no employees, and the roster then
            // stays empty. Both employee steps report under the same label.
            RunSection("Сотрудники", DismissCurrentEmployees, problems);
            // Collected once, before items are restored. The same map then serves rooms, items and
            // employees.
            Dictionary<string, RoomGrid> grids = CollectRoomGrids();
            RunSection("Комнаты", () => RestoreRooms(data, grids, problems), problems);
            RunSection("Предметы", () => RestorePlacedItems(data, catalog, grids, problems), problems);
            // Collected after RestorePlacedItems, so the map holds both the scene items that were
            // kept and the rebuilt ones, keyed by save instance id, for the cradle restores.
            Dictionary<string, PlacedItem> items = CollectPlacedItems(grids);
            RunSection("Колбы", () => RestoreCradles(data, catalog, items, problems), problems);
            RunSection("Колбы мутаций", () => RestoreMutationCradles(data, catalog, items, problems), problems);
            RunSection("Сотрудники", () => RestoreEmployees(data, catalog, grids, problems), problems);
            RunSection("Склад", () => RestoreInventory(data, catalog, problems), problems);
            RunSection("Экономика", () => RestoreEconomy(data), problems);
            RunSection("Магазин", () => RestoreShop(data, catalog, problems), problems);
            RunSection("Обычные заказы", () => RestoreBasicOrders(data, catalog, problems), problems);
            RunSection("Особые заказы", () => RestoreSpecialOrders(data, catalog, problems), problems);
            RunSection("Селекция", () => RestoreSelection(data, catalog, problems), problems);
            RunSection("Мутации", () => RestoreMutationResearch(data, catalog, problems), problems);
            // Placed after orders, selection and mutation research. If it ran earlier, its entries
            // would find no process and each would be reported as missing.
            RunSection("Логистика", () => RestoreWarehouseProcesses(data, problems), problems);
            RunSection("Ктулху", () => RestoreStory(data, problems), problems);
            RunSection("Статистика", () => RestorePeriodStats(data), problems);

            // A negative playtime from a damaged save is clamped to zero. A missing creation stamp
            // becomes empty, so the next TrySave keeps the new stamp from CreateNew.
            _playtimeSeconds = Math.Max(0d, data.Metadata.PlaytimeSeconds);
            _createdAtUtc = data.Metadata.CreatedAtUtc ?? string.Empty;

            // Each remark is also logged on its own as a warning, besides being joined into the
            // message.
            for (int i = 0; i < problems.Count; i++)
            {
                Debug.LogWarning("[SaveGame] " + problems[i], this);
            }

            message = BuildMessage("Загружено.", problems);
            return true;
        }

        #region Capture

        /// <summary>
        /// A missing economy or prestige system saves zero instead of leaving the field out.
        /// </summary>
        private void CaptureEconomy(SaveGameData data)
        {
            data.Economy.Money = _gameManager.Economy != null ? _gameManager.Economy.Money : 0d;
            data.Economy.PrestigePoints = _gameManager.Prestige != null ? _gameManager.Prestige.Points : 0;
        }

        private void CaptureShop(SaveGameData data)
        {
            PlaceablePurchaseRegistry registry = _gameManager.PlaceablePurchaseRegistry;
            if (registry == null)
            {
                return;
            }

            // The registry cannot be listed, so every known placeable is asked for its count.
            foreach (PlaceableData placeable in CollectKnownPlaceables())
            {
                // Only positive counts are written, and only for placeables with a save id, since
                // CollectKnownPlaceables filters out the rest. An item bought in the shop but
                // found in neither the catalog nor the scene loses its count.
                int count = registry.GetPurchaseCount(placeable);
                if (count > 0)
                {
                    data.Shop.PurchasedItems.Add(new PlaceablePurchaseSaveData
                    {
                        PlaceableDataId = placeable.SaveId,
                        Count = count
                    });
                }
            }
        }

        /// <summary>
        /// Reads the clock and the period stats through their own lookups, not through GameManager.
        /// Without a clock the calendar fields keep their CreateNew defaults, but the period stats
        /// are still captured if found.
        /// </summary>
        private static void CaptureCalendar(SaveGameData data)
        {
            WorldClock clock = WorldClock.Resolve();
            if (clock != null)
            {
                data.Calendar.TotalGameSeconds = clock.TotalGameSeconds;
                data.Calendar.IsPaused = clock.IsPaused;
                data.Calendar.SpeedTier = clock.SpeedTier;
            }

            // The tracker writes its own fields into the calendar section.
            ResolvePeriodStats()?.CaptureState(data.Calendar);
        }

        /// <summary>
        /// Visits every grid that has an id. A grid with no Room writes no room entry, but its
        /// items are still saved with the grid's id as their room.
        /// </summary>
        private static void CaptureMansion(SaveGameData data)
        {
            foreach (RoomGrid grid in CollectRoomGrids().Values)
            {
                Room room = grid.Room;
                if (room != null)
                {
                    // Stored as an int; RestoreRooms checks it with Enum.IsDefined before casting
                    // it back.
                    data.Mansion.Rooms.Add(new RoomSaveData
                    {
                        InstanceId = grid.SaveInstanceId,
                        RoomDataId = SaveIdOf(grid.RoomData),
                        AccessState = (int)room.AccessState
                    });
                }

                foreach (PlacedItem item in grid.PlacedItems)
                {
                    // Items whose data has no save id, or that have no instance id, are skipped,
                    // because load could neither resolve them nor match them. RestorePlacedItems
                    // leaves such scene items in place.
                    if (item == null || item.Data == null || !item.Data.HasSaveId
                        || string.IsNullOrWhiteSpace(item.SaveInstanceId))
                    {
                        continue;
                    }

                    // The footprint is already turned by the rotation and is stored together with
                    // it. IsPlacedAsSaved compares all of these fields to decide whether a scene
                    // item can stay where it is.
                    data.Mansion.PlacedItems.Add(new PlacedItemSaveData
                    {
                        InstanceId = item.SaveInstanceId,
                        PlaceableDataId = item.Data.SaveId,
                        RoomInstanceId = grid.SaveInstanceId,
                        StartCellX = item.StartCell.x,
                        StartCellY = item.StartCell.y,
                        FootprintX = item.FootprintSize.x,
                        FootprintY = item.FootprintSize.y,
                        Rotation = (int)item.Rotation
                    });
                }
            }
        }

        private void CaptureInventory(SaveGameData data)
        {
            if (_gameManager.Storage != null)
            {
                // Only positive stacks of monsters with a save id are written. RestoreInventory
                // sums repeated entries, so two stacks of one kind would load as their total.
                foreach (KeyValuePair<MonsterData, int> stack in _gameManager.Storage.Monsters)
                {
                    if (stack.Key != null && stack.Key.HasSaveId && stack.Value > 0)
                    {
                        data.Inventory.MonsterStacks.Add(new MonsterStackSaveData
                        {
                            MonsterDataId = stack.Key.SaveId,
                            Count = stack.Value
                        });
                    }
                }
            }

            // Unlocks are saved even when storage is missing. The Contains check writes each
            // monster once, even if the source lists it more than once.
            IMonsterUnlockSource unlocks = ResolveMonsterUnlocks();
            if (unlocks == null)
            {
                return;
            }

            foreach (MonsterData monster in unlocks.GetUnlocked())
            {
                if (monster != null && monster.HasSaveId && !data.Inventory.UnlockedMonsterIds.Contains(monster.SaveId))
                {
                    data.Inventory.UnlockedMonsterIds.Add(monster.SaveId);
                }
            }
        }

        private void CaptureEmployees(SaveGameData data, List<string> problems)
        {
            EmployeeRegistry registry = _gameManager.EmployeeRegistry;
            if (registry == null)
            {
                return;
            }

            Dictionary<string, RoomGrid> grids = CollectRoomGrids();
            foreach (Employee employee in registry.Employees)
            {
                // An employee without a role save id cannot be rebuilt, because RestoreEmployees
                // needs that role from the catalog. Such an employee is left out and reported.
                if (employee?.RoleData == null || !employee.RoleData.HasSaveId)
                {
                    problems.Add("сотрудник без роли с save-ID не сохранён");
                    continue;
                }

                // The room is found by comparing Room references across the grids. With no match,
                // FirstOrDefault yields a pair whose key is null, and ?? turns it into an empty
                // id. On load such an employee then finds no grid, because CollectRoomGrids skips
                // blank ids, and is reported.
                string roomId = employee.AssignedRoom == null
                    ? string.Empty
                    : grids.FirstOrDefault(pair => ReferenceEquals(pair.Value.Room, employee.AssignedRoom)).Key ?? string.Empty;

                // The result of the lookup is not checked; a null spawn point id is stored as
                // empty.
                _gameManager.TryGetEmployeeSpawnPointId(employee, out string spawnPointId);
                data.Employees.Items.Add(new EmployeeSaveData
                {
                    InstanceId = employee.InstanceId,
                    RoleDataId = employee.RoleData.SaveId,
                    RoomInstanceId = roomId,
                    SpawnPointId = spawnPointId ?? string.Empty
                });
            }
        }

        private void CaptureProduction(SaveGameData data)
        {
            // Either system may be null. CaptureMutationCradle then leaves the process fields at
            // their SaveData defaults, and the next queue index is saved as zero.
            MutationProductionSystem mutationSystem = _gameManager.MutationProductionSystem;
            WarehouseLogisticsService logistics = _gameManager.WarehouseLogisticsService;

            foreach (RoomGrid grid in CollectRoomGrids().Values)
            {
                foreach (PlacedItem item in grid.PlacedItems)
                {
                    // Cradles are matched on load by PlacedItemInstanceId, so an item without one
                    // is useless here.
                    if (item == null || string.IsNullOrWhiteSpace(item.SaveInstanceId))
                    {
                        continue;
                    }

                    // Mutation cradles win over plain ones, as in GameManager.TryRegisterProductionItem.
                    if (item.TryGetComponent(out MutationCradleView mutationView) && mutationView.Cradle != null)
                    {
                        data.Production.MutationCradles.Add(CaptureMutationCradle(item, mutationView, mutationSystem, logistics));
                        continue;
                    }

                    // The ritual cradle is saved with the story, since the ritual owns its state.
                    if (item.TryGetComponent(out CthulhuLaserRitual _))
                    {
                        continue;
                    }

                    if (item.TryGetComponent(out CradleView cradleView) && cradleView.Cradle != null)
                    {
                        Cradle cradle = cradleView.Cradle;
                        // The selected monster is saved as an empty id when none is chosen;
                        // RestoreCradles treats an empty id as no selection.
                        data.Production.Cradles.Add(new CradleSaveData
                        {
                            PlacedItemInstanceId = item.SaveInstanceId,
                            CradleDataId = SaveIdOf(cradle.Data),
                            SelectedMonsterDataId = SaveIdOf(cradle.SelectedMonster),
                            Progress = cradle.Progress,
                            IsProductionEnabled = cradle.IsProductionEnabled
                        });
                    }
                }
            }

            // Saved even when there are no mutation cradles. RestoreMutationCradles sets it back
            // before any process is restored.
            data.Production.NextMutationQueueIndex = mutationSystem != null ? mutationSystem.NextQueueIndex : 0L;
        }

        /// <summary>
        /// Captures the cradle's own batch state, one progress value per unit, and, when the
        /// mutation system holds a delivery process for the cradle, that process's id, queue index
        /// and logistics state.
        /// </summary>
        private static MutationCradleSaveData CaptureMutationCradle(
            PlacedItem item,
            MutationCradleView view,
            MutationProductionSystem mutationSystem,
            WarehouseLogisticsService logistics)
        {
            MutationCradle cradle = view.Cradle;
            var saved = new MutationCradleSaveData
            {
                PlacedItemInstanceId = item.SaveInstanceId,
                MutationCradleDataId = SaveIdOf(cradle.Data),
                SelectedMutantDataId = SaveIdOf(cradle.SelectedMutant),
                RequestedCount = cradle.RequestedCount,
                AcceptedCount = cradle.AcceptedCount,
                IsIrradiationEnabled = cradle.IsIrradiationEnabled,
                IsBatchActive = cradle.IsBatchActive
            };

            // Only progress is written per unit, in list order. A unit's duration is not part of
            // the save.
            for (int i = 0; i < cradle.Units.Count; i++)
            {
                saved.UnitProgresses.Add(cradle.Units[i].Progress);
            }

            // Without a process the process fields keep their defaults. With a process but no
            // logistics state, only the id and queue index are set.
            if (mutationSystem != null && mutationSystem.TryGetProcess(cradle, out MutationWarehouseProcess process))
            {
                saved.ProcessId = process.Id;
                saved.QueueIndex = process.QueueIndex;
                if (logistics != null && logistics.TryGetProcessState(
                        process,
                        out double transferProgress,
                        out int assignedStockmanCount,
                        out bool autoAssignmentSuppressed))
                {
                    saved.TransferProgress = transferProgress;
                    saved.AssignedStockmanCount = assignedStockmanCount;
                    saved.AutoAssignmentSuppressed = autoAssignmentSuppressed;
                }
            }

            return saved;
        }

        private void CaptureOrders(SaveGameData data)
        {
            OrdersSaveData orders = data.Orders;

            // Services are looked up in the scene, inactive objects included. A missing service
            // saves nothing for its kind of order.
            BasicOrdersService basic = FindInScene<BasicOrdersService>();
            if (basic != null)
            {
                foreach (BasicOrderRuntime order in basic.ActiveOrders)
                {
                    if (order == null)
                    {
                        continue;
                    }

                    // For these fields, null ids and labels are written as empty strings.
                    orders.BasicOrders.Add(new BasicOrderSaveData
                    {
                        InstanceId = order.Id ?? string.Empty,
                        ClientLabel = order.ClientLabel ?? string.Empty,
                        MonsterDataId = SaveIdOf(order.Monster),
                        Required = order.Required,
                        Reserved = order.Reserved,
                        RewardMoney = order.RewardMoney,
                        QueueIndex = order.QueueIndex,
                        WaitingGameSeconds = order.WaitingGameSeconds
                    });
                }

                orders.NextBasicQueueIndex = basic.NextQueueIndex;
                // The service fills the given list itself with the arrival times still pending.
                basic.CapturePendingArrivalSeconds(orders.PendingBasicOrderArrivalSeconds);
            }

            SpecialOrdersService special = FindInScene<SpecialOrdersService>();
            if (special != null)
            {
                foreach (SpecialOrderRuntime order in special.ActiveOrders)
                {
                    if (order != null)
                    {
                        orders.SpecialOrders.Add(CaptureSpecialOrder(order));
                    }
                }

                orders.SpecialOrderSpawnSerial = special.SpawnSerial;
                // Pools, completed definitions and warned ids are appended to the lists that
                // CreateNew provided.
                orders.SpecialOpenPools.AddRange(special.OpenPools);
                orders.CompletedSpecialOrderDefinitionIds.AddRange(special.CompletedDefinitionIds);
                // The per-customer dictionary is flattened into list entries. RestoreSpecialOrders
                // rebuilds the dictionary from them, and a repeated customer keeps the last day.
                foreach (KeyValuePair<string, int> pair in special.CustomerLastSpawnDays)
                {
                    orders.SpecialCustomerCooldowns.Add(new SpecialOrderCustomerCooldownSaveData
                    {
                        CustomerId = pair.Key,
                        LastSpawnDay = pair.Value
                    });
                }

                orders.DeadlineWarnedSpecialOrderIds.AddRange(special.DeadlineWarnedOrderIds);
            }

            // Logistics state for order and selection processes is saved here, keyed by process
            // id. RestoreWarehouseProcesses matches it by that id once the processes exist again.
            WarehouseLogisticsService logistics = _gameManager.WarehouseLogisticsService;
            if (logistics == null)
            {
                return;
            }

            foreach (IWarehouseProcess process in logistics.Processes)
            {
                // Mutation processes are saved with their cradle and rebuilt from it.
                if (process == null || process is MutationWarehouseProcess)
                {
                    continue;
                }

                // A process the service reports no state for is not saved.
                if (logistics.TryGetProcessState(
                        process,
                        out double transferProgress,
                        out int assignedStockmanCount,
                        out bool autoAssignmentSuppressed))
                {
                    orders.WarehouseProcesses.Add(new WarehouseProcessSaveData
                    {
                        ProcessId = process.Id,
                        TransferProgress = transferProgress,
                        AssignedStockmanCount = assignedStockmanCount,
                        AutoAssignmentSuppressed = autoAssignmentSuppressed
                    });
                }
            }
        }

        private static SpecialOrderSaveData CaptureSpecialOrder(SpecialOrderRuntime order)
        {
            // The order type is stored as an int. On load an unknown value makes
            // TryBuildSpecialOrder give up on the whole order.
            var saved = new SpecialOrderSaveData
            {
                InstanceId = order.Id ?? string.Empty,
                DefinitionId = order.DefId ?? string.Empty,
                CustomerId = order.Customer?.Id ?? string.Empty,
                ChainId = order.ChainId ?? string.Empty,
                Pool = order.Pool,
                ChainStep = order.ChainStep,
                Type = (int)order.Type,
                RewardMoney = order.RewardMoney,
                RewardPrestige = order.RewardPrestige,
                FailPrestigePenalty = order.FailPrestigePenalty,
                RemainingDays = order.RemainingDays,
                QueueIndex = order.QueueIndex
            };

            foreach (SpecialOrderPosition position in order.Positions)
            {
                if (position == null)
                {
                    continue;
                }

                // An unresolved position keeps its flag. On load it is rebuilt with
                // CreateUnresolved, and its monster id is not read.
                saved.Positions.Add(new SpecialOrderPositionSaveData
                {
                    MonsterDataId = SaveIdOf(position.Monster),
                    DisplayLabel = position.DisplayLabel ?? string.Empty,
                    Required = position.Required,
                    Reserved = position.Reserved,
                    IsUnresolved = position.IsUnresolved
                });
            }

            return saved;
        }

        private static void CaptureSelection(SaveGameData data)
        {
            LabProductionController production = FindInScene<LabProductionController>();
            if (production == null)
            {
                return;
            }

            // Every field is copied as it stands, even when idle. RestoreSelection looks at the
            // phase first and ignores the other fields for Idle.
            SelectionSaveData selection = data.Selection;
            selection.IsRunning = production.IsRunning;
            selection.Phase = (int)production.Phase;
            selection.SourceMonsterDataId = SaveIdOf(production.ActiveSource);
            selection.SourceGene = production.SourceGene ?? string.Empty;
            selection.AntipodeMonsterDataId = SaveIdOf(production.ActiveAntipode);
            selection.AntipodeGene = production.AntipodeGene ?? string.Empty;
            selection.RequiredSource = production.RequiredSource;
            selection.RequiredAntipode = production.RequiredAntipode;
            selection.SourceDelivered = production.DeliveredSource;
            selection.AntipodeDelivered = production.DeliveredAntipode;
            selection.ResearchDurationSeconds = production.ResearchDurationSeconds;
            selection.RemainingResearchSeconds = production.RemainingResearchSeconds;
            selection.ResultMonsterDataId = SaveIdOf(production.PredictedResult);
            // Without a delivery process, the id and queue index keep their defaults.
            if (production.DeliveryProcess != null)
            {
                selection.DeliveryProcessId = production.DeliveryProcess.Id ?? string.Empty;
                selection.DeliveryQueueIndex = production.DeliveryProcess.QueueIndex;
            }
        }

        private void CaptureMutation(SaveGameData data)
        {
            MutationSaveData mutation = data.Mutation;

            LabMutationProductionController production = FindInScene<LabMutationProductionController>();
            if (production != null)
            {
                mutation.IsRunning = production.IsRunning;
                mutation.Phase = (int)production.Phase;
                mutation.Mutagen = (int)production.ActiveMutagen;
                mutation.ResearchDurationSeconds = production.ResearchDurationSeconds;
                mutation.RemainingResearchSeconds = production.RemainingResearchSeconds;
                mutation.BaseMonsterDataId = SaveIdOf(production.ActiveBase);
                mutation.ResultMonsterDataId = SaveIdOf(production.ActiveResult);
            }

            // Unlocked mutagens are stored as integers and checked against MutagenId on load.
            LabMutagenUnlockRegistry mutagens = FindInScene<LabMutagenUnlockRegistry>();
            if (mutagens != null)
            {
                var unlocked = new List<MutagenId>();
                mutagens.CollectUnlocked(unlocked);
                for (int i = 0; i < unlocked.Count; i++)
                {
                    mutation.UnlockedMutagens.Add((int)unlocked[i]);
                }
            }

            // Capsules are found by testing each placeable from CollectKnownPlaceables. A capsule
            // that is neither in the catalog nor standing in the scene is therefore not saved.
            LabCapsuleUnlockRegistry capsules = FindInScene<LabCapsuleUnlockRegistry>();
            if (capsules != null)
            {
                foreach (PlaceableData placeable in CollectKnownPlaceables())
                {
                    if (capsules.IsUnlocked(placeable))
                    {
                        mutation.UnlockedCapsuleIds.Add(placeable.SaveId);
                    }
                }
            }

            LabMutationResearchRegistry research = FindInScene<LabMutationResearchRegistry>();
            if (research != null)
            {
                // Copied first, because the registry hands out its live set.
                var pairs = new List<(MonsterData Base, MutagenId Mutagen)>(research.GetResearched());
                for (int i = 0; i < pairs.Count; i++)
                {
                    if (pairs[i].Base != null && pairs[i].Base.HasSaveId)
                    {
                        mutation.Researched.Add(new ResearchedMutationSaveData
                        {
                            Mutagen = (int)pairs[i].Mutagen,
                            BaseMonsterDataId = pairs[i].Base.SaveId
                        });
                    }
                }
            }
        }

        /// <summary>
        /// The ritual writes the story section itself, and its error text is added unchanged.
        /// </summary>
        private static void CaptureStory(SaveGameData data, List<string> problems)
        {
            CthulhuLaserRitual ritual = FindInScene<CthulhuLaserRitual>();
            if (ritual != null && !ritual.TryCaptureState(data.Story.CthulhuRitual, out string error))
            {
                problems.Add(error);
            }
        }

        #endregion

        #region Restore

        /// <summary>
        /// Without a clock the calendar section is skipped without a remark.
        /// </summary>
        private static void RestoreClock(SaveGameData data)
        {
            WorldClock clock = WorldClock.Resolve();
            clock?.RestoreState(data.Calendar.TotalGameSeconds, data.Calendar.SpeedTier, data.Calendar.IsPaused);
        }

        private void RestoreUnlocks(SaveGameData data, SaveAssetCatalog catalog, List<string> problems)
        {
            // The saved set replaces the current one; research restored later adds its results on
            // top, which the saved set already holds.
            if (ResolveMonsterUnlocks() is IMonsterUnlockRegistry registry)
            {
                // Only a source that is also an IMonsterUnlockRegistry gets here; a read-only
                // source keeps its current unlocks. Ids that fail to resolve are reported and left
                // out of the list.
                var monsters = new List<MonsterData>();
                foreach (string id in data.Inventory.UnlockedMonsterIds)
                {
                    if (TryResolve(catalog, id, "вид", problems, out MonsterData monster))
                    {
                        monsters.Add(monster);
                    }
                }

                registry.RestoreUnlocked(monsters);
            }

            // Mutagens and capsules are unlocked on top of what the scene already has. Unlike
            // monsters, nothing here replaces the current set.
            LabMutagenUnlockRegistry mutagens = FindInScene<LabMutagenUnlockRegistry>();
            if (mutagens != null)
            {
                foreach (int raw in data.Mutation.UnlockedMutagens)
                {
                    if (Enum.IsDefined(typeof(MutagenId), raw))
                    {
                        mutagens.Unlock((MutagenId)raw);
                    }
                    else
                    {
                        problems.Add($"неизвестный мутаген {raw}");
                    }
                }
            }

            LabCapsuleUnlockRegistry capsules = FindInScene<LabCapsuleUnlockRegistry>();
            if (capsules != null)
            {
                foreach (string id in data.Mutation.UnlockedCapsuleIds)
                {
                    if (TryResolve(catalog, id, "капсула", problems, out PlaceableData capsule))
                    {
                        capsules.Unlock(capsule);
                    }
                }
            }

            LabMutationResearchRegistry research = FindInScene<LabMutationResearchRegistry>();
            if (research != null)
            {
                // The pairs are handed over as one list. An entry with an unknown mutagen is
                // reported and skipped, and so is one whose base monster does not resolve.
                var pairs = new List<(MonsterData Base, MutagenId Mutagen)>();
                foreach (ResearchedMutationSaveData entry in data.Mutation.Researched)
                {
                    if (entry == null || !Enum.IsDefined(typeof(MutagenId), entry.Mutagen))
                    {
                        problems.Add("некорректная запись изученной мутации");
                        continue;
                    }

                    if (TryResolve(catalog, entry.BaseMonsterDataId, "вид", problems, out MonsterData baseMonster))
                    {
                        pairs.Add((baseMonster, (MutagenId)entry.Mutagen));
                    }
                }

                research.RestoreResearched(pairs);
            }
        }

        /// <summary>
        /// Employees of the fresh scene are let go, so the roster holds exactly the saved ones.
        /// </summary>
        private void DismissCurrentEmployees()
        {
            EmployeeRegistry registry = _gameManager.EmployeeRegistry;
            if (registry == null)
            {
                return;
            }

            // The roster is copied first, because each Dismiss changes registry.Employees, which
            // would otherwise be enumerated while it changes.
            var current = new List<Employee>(registry.Employees);
            for (int i = 0; i < current.Count; i++)
            {
                registry.Dismiss(current[i]);
            }
        }

        /// <summary>
        /// Rooms absent from the save keep the access state the scene gave them.
        /// </summary>
        private static void RestoreRooms(SaveGameData data, Dictionary<string, RoomGrid> grids, List<string> problems)
        {
            foreach (RoomSaveData saved in data.Mansion.Rooms)
            {
                if (saved == null)
                {
                    continue;
                }

                // A grid with no Room cannot take an access state, so it is reported just like a
                // missing one.
                if (!grids.TryGetValue(saved.InstanceId ?? string.Empty, out RoomGrid grid) || grid.Room == null)
                {
                    problems.Add($"комната {saved.InstanceId} не найдена в сцене");
                    continue;
                }

                if (!Enum.IsDefined(typeof(RoomAccessState), saved.AccessState))
                {
                    problems.Add($"комната {saved.InstanceId}: неизвестное состояние {saved.AccessState}");
                    continue;
                }

                grid.Room.RestoreAccessState((RoomAccessState)saved.AccessState);
            }
        }

        /// <summary>
        /// Scene items that stand exactly as saved are kept; every other scene item is removed and
        /// the missing saved items are rebuilt through PlacementController.TryRestoreItem.
        /// </summary>
        private void RestorePlacedItems(
            SaveGameData data,
            SaveAssetCatalog catalog,
            Dictionary<string, RoomGrid> grids,
            List<string> problems)
        {
            // Saved entries are keyed by instance id. Blank ids are dropped, and a repeated id
            // keeps its first entry.
            var saved = new Dictionary<string, PlacedItemSaveData>(StringComparer.Ordinal);
            foreach (PlacedItemSaveData entry in data.Mansion.PlacedItems)
            {
                if (entry != null && !string.IsNullOrWhiteSpace(entry.InstanceId) && !saved.ContainsKey(entry.InstanceId))
                {
                    saved.Add(entry.InstanceId, entry);
                }
            }

            // Instance ids of scene items that already stand as saved; these entries are skipped
            // in the rebuild loop below.
            var kept = new HashSet<string>(StringComparer.Ordinal);
            foreach (RoomGrid grid in grids.Values)
            {
                // A copy is walked, because RemovePlacedItem releases the item's cells, which also
                // removes it from grid.PlacedItems.
                var gridItems = new List<PlacedItem>(grid.PlacedItems);
                foreach (PlacedItem item in gridItems)
                {
                    // An item without a data save id could never be saved, so the scene keeps it.
                    if (item == null || item.Data == null || !item.Data.HasSaveId)
                    {
                        continue;
                    }

                    // A scene item whose id is not in the save is removed. So is one whose data,
                    // room, cells or rotation differ; it is rebuilt from the save rather than
                    // moved.
                    if (saved.TryGetValue(item.SaveInstanceId ?? string.Empty, out PlacedItemSaveData entry)
                        && IsPlacedAsSaved(item, entry))
                    {
                        kept.Add(entry.InstanceId);
                        continue;
                    }

                    RemovePlacedItem(item);
                }
            }

            // PlacementController may be null; then every saved item still missing is reported as
            // not placed.
            PlacementController placement = _gameManager.PlacementController;
            foreach (PlacedItemSaveData entry in saved.Values)
            {
                if (kept.Contains(entry.InstanceId))
                {
                    continue;
                }

                // An unresolved data id has already been reported by TryResolve.
                if (!TryResolve(catalog, entry.PlaceableDataId, "предмет", problems, out PlaceableData placeable))
                {
                    continue;
                }

                if (!grids.TryGetValue(entry.RoomInstanceId ?? string.Empty, out RoomGrid grid))
                {
                    problems.Add($"предмет {entry.InstanceId}: комната {entry.RoomInstanceId} не найдена");
                    continue;
                }

                if (!Enum.IsDefined(typeof(PlacementRotation), entry.Rotation))
                {
                    problems.Add($"предмет {entry.InstanceId}: некорректный поворот {entry.Rotation}");
                    continue;
                }

                // The saved instance id is passed so the rebuilt item keeps it, and the cradle
                // entries can find the item through CollectPlacedItems.
                if (placement == null || !placement.TryRestoreItem(
                        placeable,
                        grid,
                        new Vector2Int(entry.StartCellX, entry.StartCellY),
                        new Vector2Int(entry.FootprintX, entry.FootprintY),
                        (PlacementRotation)entry.Rotation,
                        entry.InstanceId,
                        out PlacedItem restored))
                {
                    problems.Add($"предмет {placeable.name} ({entry.InstanceId}) не удалось поставить");
                    continue;
                }

                // TryRestoreItem raises no ItemPlaced, so production is registered here.
                _gameManager.TryRegisterProductionItem(restored);
            }
        }

        /// <summary>
        /// Compares data id, room id, start cell, rotated footprint and rotation, all exactly. The
        /// instance id was already matched through the dictionary key.
        /// </summary>
        private static bool IsPlacedAsSaved(PlacedItem item, PlacedItemSaveData entry)
        {
            return string.Equals(item.Data.SaveId, entry.PlaceableDataId, StringComparison.Ordinal)
                && item.RoomGrid != null
                && string.Equals(item.RoomGrid.SaveInstanceId, entry.RoomInstanceId, StringComparison.Ordinal)
                && item.StartCell == new Vector2Int(entry.StartCellX, entry.StartCellY)
                && item.FootprintSize == new Vector2Int(entry.FootprintX, entry.FootprintY)
                && (int)item.Rotation == entry.Rotation;
        }

        /// <summary>
        /// Takes an item out of production and its grid before destroying it, so its cells are free
        /// at once; no money or prestige changes.
        /// </summary>
        private void RemovePlacedItem(PlacedItem item)
        {
            // Mutation cradles are checked first, as in CaptureProduction, so an item carrying
            // both views is only taken out of the mutation system.
            if (item.TryGetComponent(out MutationCradleView mutationView) && mutationView.Cradle != null)
            {
                _gameManager.MutationProductionSystem?.TryRemoveCradle(mutationView.Cradle);
            }
            else if (item.TryGetComponent(out CradleView cradleView) && cradleView.Cradle != null)
            {
                _gameManager.ProductionSystem?.TryRemoveCradle(cradleView.Cradle);
            }

            // Cells are released now because Destroy only takes effect at the end of the frame,
            // while the rebuilt items placed in this same pass may need those cells.
            // PlacedItem.OnDestroy later tries again and gets false, since the item is no longer
            // in the grid.
            if (item.RoomGrid != null)
            {
                item.RoomGrid.TryReleaseCells(item);
            }

            Destroy(item.gameObject);
        }

        private static void RestoreCradles(
            SaveGameData data,
            SaveAssetCatalog catalog,
            Dictionary<string, PlacedItem> items,
            List<string> problems)
        {
            foreach (CradleSaveData saved in data.Production.Cradles)
            {
                if (saved == null)
                {
                    continue;
                }

                // Only items carrying a CradleView count. An id that points to another kind of
                // item is reported as missing.
                if (!items.TryGetValue(saved.PlacedItemInstanceId ?? string.Empty, out PlacedItem item)
                    || !item.TryGetComponent(out CradleView view))
                {
                    problems.Add($"колба {saved.PlacedItemInstanceId} не найдена");
                    continue;
                }

                // Runs before the state is applied, since view.Cradle is used right after it.
                view.Initialize();
                // An empty id restores the cradle with no selected monster. An id that does not
                // resolve skips the whole cradle and leaves it as Initialize left it.
                MonsterData monster = null;
                if (!string.IsNullOrWhiteSpace(saved.SelectedMonsterDataId)
                    && !TryResolve(catalog, saved.SelectedMonsterDataId, "вид", problems, out monster))
                {
                    continue;
                }

                if (!view.Cradle.TryRestoreState(monster, saved.Progress, saved.IsProductionEnabled))
                {
                    problems.Add($"колба {saved.PlacedItemInstanceId}: состояние отклонено");
                }
            }
        }

        private void RestoreMutationCradles(
            SaveGameData data,
            SaveAssetCatalog catalog,
            Dictionary<string, PlacedItem> items,
            List<string> problems)
        {
            MutationProductionSystem mutationSystem = _gameManager.MutationProductionSystem;
            if (mutationSystem == null)
            {
                return;
            }

            // Set before the processes, which then only raise it above their own queue indices.
            mutationSystem.RestoreNextQueueIndex(data.Production.NextMutationQueueIndex);

            foreach (MutationCradleSaveData saved in data.Production.MutationCradles)
            {
                if (saved == null)
                {
                    continue;
                }

                // Only items carrying a MutationCradleView count. An id that points to another
                // kind of item is reported as missing.
                if (!items.TryGetValue(saved.PlacedItemInstanceId ?? string.Empty, out PlacedItem item)
                    || !item.TryGetComponent(out MutationCradleView view))
                {
                    problems.Add($"колба мутаций {saved.PlacedItemInstanceId} не найдена");
                    continue;
                }

                view.Initialize();
                // An empty mutant id means no selection. An id that does not resolve skips the
                // cradle, its units and its delivery.
                MonsterData mutant = null;
                if (!string.IsNullOrWhiteSpace(saved.SelectedMutantDataId)
                    && !TryResolve(catalog, saved.SelectedMutantDataId, "мутант", problems, out mutant))
                {
                    continue;
                }

                // Unit progresses go back in saved order. If the cradle refuses its state, its
                // delivery process is not restored either.
                if (!view.Cradle.TryRestoreState(
                        mutant,
                        saved.RequestedCount,
                        saved.AcceptedCount,
                        saved.IsIrradiationEnabled,
                        saved.IsBatchActive,
                        saved.UnitProgresses))
                {
                    problems.Add($"колба мутаций {saved.PlacedItemInstanceId}: состояние отклонено");
                    continue;
                }

                // Called for every accepted cradle, even one saved without a process; in that case
                // the process fields hold their defaults.
                if (!mutationSystem.TryRestoreProcess(
                        view.Cradle,
                        saved.ProcessId,
                        saved.QueueIndex,
                        saved.TransferProgress,
                        saved.AssignedStockmanCount,
                        saved.AutoAssignmentSuppressed))
                {
                    problems.Add($"колба мутаций {saved.PlacedItemInstanceId}: доставка не восстановлена");
                }
            }
        }

        private void RestoreEmployees(
            SaveGameData data,
            SaveAssetCatalog catalog,
            Dictionary<string, RoomGrid> grids,
            List<string> problems)
        {
            foreach (EmployeeSaveData saved in data.Employees.Items)
            {
                if (saved == null)
                {
                    continue;
                }

                if (!TryResolve(catalog, saved.RoleDataId, "роль", problems, out EmployeeRoleData role))
                {
                    continue;
                }

                // An employee saved with no room has an empty id, finds no grid and is reported.
                // Employees are restored only into rooms found in the scene.
                if (!grids.TryGetValue(saved.RoomInstanceId ?? string.Empty, out RoomGrid grid))
                {
                    problems.Add($"сотрудник {saved.InstanceId}: комната {saved.RoomInstanceId} не найдена");
                    continue;
                }

                // The saved spawn point and instance id are passed on, so the employee goes back
                // to its spot and keeps its identity.
                if (!_gameManager.TryRestoreEmployee(role, grid, saved.SpawnPointId, saved.InstanceId, out _))
                {
                    problems.Add($"сотрудник {saved.InstanceId} ({role.name}) не восстановлен");
                }
            }
        }

        private void RestoreInventory(SaveGameData data, SaveAssetCatalog catalog, List<string> problems)
        {
            if (_gameManager.Storage == null)
            {
                return;
            }

            // Stacks are summed per monster before the single Restore call. For example, entries
            // of 3 and 4 for one kind load as 7. Null entries and non-positive counts are skipped.
            var monsters = new Dictionary<MonsterData, int>();
            foreach (MonsterStackSaveData stack in data.Inventory.MonsterStacks)
            {
                if (stack == null || stack.Count <= 0)
                {
                    continue;
                }

                if (TryResolve(catalog, stack.MonsterDataId, "вид", problems, out MonsterData monster))
                {
                    monsters.TryGetValue(monster, out int current);
                    monsters[monster] = current + stack.Count;
                }
            }

            _gameManager.Storage.Restore(monsters);
        }

        private static void RestoreBasicOrders(SaveGameData data, SaveAssetCatalog catalog, List<string> problems)
        {
            BasicOrdersService service = FindInScene<BasicOrdersService>();
            if (service == null)
            {
                return;
            }

            var orders = new List<BasicOrderRuntime>();
            foreach (BasicOrderSaveData saved in data.Orders.BasicOrders)
            {
                // An order whose monster cannot be resolved is dropped on its own; the other
                // orders are still restored.
                if (saved == null || !TryResolve(catalog, saved.MonsterDataId, "вид", problems, out MonsterData monster))
                {
                    continue;
                }

                var order = new BasicOrderRuntime(
                    saved.InstanceId,
                    saved.ClientLabel,
                    monster,
                    null,
                    saved.Required,
                    saved.Reserved,
                    saved.RewardMoney,
                    saved.QueueIndex);

                // A finished order would reject the whole restore; it has nothing left to do.
                if (order.IsComplete)
                {
                    // The finished order is simply left out of the list.
                    continue;
                }

                // Waiting time is applied to each order before the service receives the list.
                order.TryRestoreWaitingTime(saved.WaitingGameSeconds);
                orders.Add(order);
            }

            // The whole list goes to the service at once. If the service refuses, one remark
            // covers all basic orders.
            if (!service.TryRestoreState(orders, data.Orders.PendingBasicOrderArrivalSeconds, data.Orders.NextBasicQueueIndex))
            {
                problems.Add("обычные заказы не восстановлены");
            }
        }

        private static void RestoreSpecialOrders(SaveGameData data, SaveAssetCatalog catalog, List<string> problems)
        {
            SpecialOrdersService service = FindInScene<SpecialOrdersService>();
            if (service == null)
            {
                return;
            }

            var orders = new List<SpecialOrderRuntime>();
            foreach (SpecialOrderSaveData saved in data.Orders.SpecialOrders)
            {
                if (saved == null)
                {
                    continue;
                }

                if (TryBuildSpecialOrder(service, saved, catalog, problems, out SpecialOrderRuntime order))
                {
                    orders.Add(order);
                }
                else
                {
                    problems.Add($"особый заказ {saved.InstanceId} ({saved.DefinitionId}) не восстановлен");
                }
            }

            // Cooldowns with blank customer ids are skipped, and a repeated customer keeps the
            // last saved day.
            var lastSpawnDays = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (SpecialOrderCustomerCooldownSaveData cooldown in data.Orders.SpecialCustomerCooldowns)
            {
                if (cooldown != null && !string.IsNullOrWhiteSpace(cooldown.CustomerId))
                {
                    lastSpawnDays[cooldown.CustomerId] = cooldown.LastSpawnDay;
                }
            }

            if (!service.TryRestoreState(
                    orders,
                    data.Orders.SpecialOrderSpawnSerial,
                    data.Orders.SpecialOpenPools,
                    data.Orders.CompletedSpecialOrderDefinitionIds,
                    lastSpawnDays,
                    data.Orders.DeadlineWarnedSpecialOrderIds))
            {
                problems.Add("особые заказы не восстановлены");
            }
        }

        /// <summary>
        /// Builds one order from its save. Null positions are skipped, and any position whose
        /// monster does not resolve fails the whole order.
        /// </summary>
        private static bool TryBuildSpecialOrder(
            SpecialOrdersService service,
            SpecialOrderSaveData saved,
            SaveAssetCatalog catalog,
            List<string> problems,
            out SpecialOrderRuntime order)
        {
            order = null;
            if (!Enum.IsDefined(typeof(SpecialOrderType), saved.Type))
            {
                return false;
            }

            var positions = new List<SpecialOrderPosition>();
            foreach (SpecialOrderPositionSaveData position in saved.Positions)
            {
                if (position == null)
                {
                    continue;
                }

                // An unresolved position is rebuilt without looking up its monster id.
                if (position.IsUnresolved)
                {
                    positions.Add(SpecialOrderPosition.CreateUnresolved());
                    continue;
                }

                if (!TryResolve(catalog, position.MonsterDataId, "вид", problems, out MonsterData monster))
                {
                    return false;
                }

                positions.Add(new SpecialOrderPosition(monster, position.DisplayLabel, position.Required, position.Reserved));
            }

            // The service makes the final yes or no. On false, the caller reports the order and
            // definition ids.
            return service.TryCreateRestoredOrder(
                saved.InstanceId,
                saved.DefinitionId,
                saved.CustomerId,
                saved.Pool,
                saved.ChainId,
                saved.ChainStep,
                (SpecialOrderType)saved.Type,
                saved.RewardMoney,
                saved.RewardPrestige,
                saved.FailPrestigePenalty,
                saved.RemainingDays,
                saved.QueueIndex,
                positions,
                out order);
        }

        private static void RestoreSelection(SaveGameData data, SaveAssetCatalog catalog, List<string> problems)
        {
            LabProductionController production = FindInScene<LabProductionController>();
            if (production == null)
            {
                return;
            }

            SelectionSaveData saved = data.Selection;
            // An unknown phase leaves the scene's selection as it is.
            if (!Enum.IsDefined(typeof(LabProductionPhase), saved.Phase))
            {
                problems.Add($"селекция: неизвестная фаза {saved.Phase}");
                return;
            }

            var phase = (LabProductionPhase)saved.Phase;
            if (phase == LabProductionPhase.Idle)
            {
                // An idle save clears whatever production the scene is running.
                production.TryRestoreState(phase, null, null, null, null, null, 0, 0, 0, 0, 0f, 0f, null, 0L, null);
                return;
            }

            // In any phase other than Idle, all three monsters must resolve. If one fails, ||
            // stops the remaining lookups and the scene's selection stays unchanged.
            if (!TryResolve(catalog, saved.SourceMonsterDataId, "вид", problems, out MonsterData source)
                || !TryResolve(catalog, saved.AntipodeMonsterDataId, "вид", problems, out MonsterData antipode)
                || !TryResolve(catalog, saved.ResultMonsterDataId, "вид", problems, out MonsterData result))
            {
                return;
            }

            // Durations are narrowed from double to float for the controller. The delivery process
            // id and queue index are passed along, together with the scene's
            // LabSelectionController, which may be null.
            if (!production.TryRestoreState(
                    phase,
                    source,
                    saved.SourceGene,
                    antipode,
                    saved.AntipodeGene,
                    result,
                    saved.RequiredSource,
                    saved.RequiredAntipode,
                    saved.SourceDelivered,
                    saved.AntipodeDelivered,
                    (float)saved.ResearchDurationSeconds,
                    (float)saved.RemainingResearchSeconds,
                    saved.DeliveryProcessId,
                    saved.DeliveryQueueIndex,
                    FindInScene<LabSelectionController>()))
            {
                problems.Add("селекция не восстановлена");
            }
        }

        private static void RestoreMutationResearch(SaveGameData data, SaveAssetCatalog catalog, List<string> problems)
        {
            LabMutationProductionController production = FindInScene<LabMutationProductionController>();
            if (production == null)
            {
                return;
            }

            MutationSaveData saved = data.Mutation;
            // Both the phase and the mutagen are checked before either is used, even for Idle,
            // where the saved mutagen is not used.
            if (!Enum.IsDefined(typeof(LabMutationPhase), saved.Phase)
                || !Enum.IsDefined(typeof(MutagenId), saved.Mutagen))
            {
                problems.Add($"мутация: некорректная фаза {saved.Phase} или мутаген {saved.Mutagen}");
                return;
            }

            var phase = (LabMutationPhase)saved.Phase;
            if (phase == LabMutationPhase.Idle)
            {
                // Idle clears the research with empty arguments; the MutagenId parameter is an
                // enum, so it needs some value, and Fire is given.
                production.TryRestoreState(phase, null, MutagenId.Fire, null, 0f, 0f);
                return;
            }

            // Both monsters must resolve; if either fails, the scene's mutation research stays as
            // it is.
            if (!TryResolve(catalog, saved.BaseMonsterDataId, "вид", problems, out MonsterData baseMonster)
                || !TryResolve(catalog, saved.ResultMonsterDataId, "вид", problems, out MonsterData result))
            {
                return;
            }

            if (!production.TryRestoreState(
                    phase,
                    baseMonster,
                    (MutagenId)saved.Mutagen,
                    result,
                    (float)saved.ResearchDurationSeconds,
                    (float)saved.RemainingResearchSeconds))
            {
                problems.Add("исследование мутации не восстановлено");
            }
        }

        /// <summary>
        /// Applies saved stockman assignments and transfer progress to the processes the order,
        /// selection and mutation restores have registered again.
        /// </summary>
        private void RestoreWarehouseProcesses(SaveGameData data, List<string> problems)
        {
            WarehouseLogisticsService logistics = _gameManager.WarehouseLogisticsService;
            if (logistics == null)
            {
                return;
            }

            // Live processes are indexed by id. Blank ids are skipped, and a repeated id keeps the
            // first process.
            var processes = new Dictionary<string, IWarehouseProcess>(StringComparer.Ordinal);
            foreach (IWarehouseProcess process in logistics.Processes)
            {
                if (process != null && !string.IsNullOrWhiteSpace(process.Id) && !processes.ContainsKey(process.Id))
                {
                    processes.Add(process.Id, process);
                }
            }

            foreach (WarehouseProcessSaveData saved in data.Orders.WarehouseProcesses)
            {
                if (saved == null || string.IsNullOrWhiteSpace(saved.ProcessId))
                {
                    continue;
                }

                // A saved id with no live process and a state the service refuses are reported the
                // same way.
                if (!processes.TryGetValue(saved.ProcessId, out IWarehouseProcess process)
                    || !logistics.TryRestoreProcessState(
                        process,
                        saved.TransferProgress,
                        saved.AssignedStockmanCount,
                        saved.AutoAssignmentSuppressed))
                {
                    problems.Add($"доставка {saved.ProcessId} не восстановлена");
                }
            }
        }

        private static void RestoreStory(SaveGameData data, List<string> problems)
        {
            CthulhuLaserRitual ritual = FindInScene<CthulhuLaserRitual>();
            if (ritual != null && !ritual.TryRestoreState(data.Story.CthulhuRitual, out string error))
            {
                problems.Add(error);
            }
        }

        /// <summary>
        /// Each system is restored only if present; a missing one is skipped without a remark.
        /// </summary>
        private void RestoreEconomy(SaveGameData data)
        {
            _gameManager.Economy?.Restore(data.Economy.Money);
            _gameManager.Prestige?.Restore(data.Economy.PrestigePoints);
        }

        /// <summary>
        /// A repeated placeable keeps the last saved count. The counts go through GameManager, not
        /// straight to the registry.
        /// </summary>
        private void RestoreShop(SaveGameData data, SaveAssetCatalog catalog, List<string> problems)
        {
            var counts = new Dictionary<PlaceableData, int>();
            foreach (PlaceablePurchaseSaveData saved in data.Shop.PurchasedItems)
            {
                if (saved != null && saved.Count > 0
                    && TryResolve(catalog, saved.PlaceableDataId, "предмет", problems, out PlaceableData placeable))
                {
                    counts[placeable] = saved.Count;
                }
            }

            _gameManager.RestorePlaceablePurchases(counts);
        }

        private static void RestorePeriodStats(SaveGameData data)
        {
            ResolvePeriodStats()?.RestoreState(data.Calendar);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Prefers the static instance and falls back to a scene search, inactive objects included.
        /// </summary>
        private static PeriodStatsTracker ResolvePeriodStats()
        {
            return PeriodStatsTracker.Instance != null ? PeriodStatsTracker.Instance : FindInScene<PeriodStatsTracker>();
        }

        /// <summary>
        /// A failed load leaves _catalog null, so the next call tries again.
        /// </summary>
        private SaveAssetCatalog ResolveCatalog()
        {
            if (_catalog == null)
            {
                _catalog = SaveAssetCatalog.LoadDefault();
            }

            return _catalog;
        }

        /// <summary>
        /// GameManager's source comes first; otherwise the scene's LabMonsterUnlockRegistry is
        /// returned as the source.
        /// </summary>
        private IMonsterUnlockSource ResolveMonsterUnlocks()
        {
            if (_gameManager.MonsterUnlockSource != null)
            {
                return _gameManager.MonsterUnlockSource;
            }

            return FindInScene<LabMonsterUnlockRegistry>();
        }

        /// <summary>
        /// Placeables from the catalog plus those standing in the scene, each once and only with a
        /// save id.
        /// </summary>
        private List<PlaceableData> CollectKnownPlaceables()
        {
            // Catalog placeables come first, in catalog order, then scene placeables not in the
            // catalog. The HashSet keeps each once.
            var result = new List<PlaceableData>();
            var seen = new HashSet<PlaceableData>();

            SaveAssetCatalog catalog = ResolveCatalog();
            if (catalog != null && catalog.Assets != null)
            {
                foreach (SaveIdentifiableData asset in catalog.Assets)
                {
                    if (asset is PlaceableData placeable && placeable.HasSaveId && seen.Add(placeable))
                    {
                        result.Add(placeable);
                    }
                }
            }

            // Grids and items are gathered from the scene again on each call.
            foreach (PlacedItem item in CollectPlacedItems(CollectRoomGrids()).Values)
            {
                if (item.Data != null && item.Data.HasSaveId && seen.Add(item.Data))
                {
                    result.Add(item.Data);
                }
            }

            return result;
        }

        /// <summary>
        /// Room grids by save instance id, inactive ones included as GameManager finds them; grids
        /// without an id cannot be saved and are skipped, and a repeated id keeps the first grid.
        /// </summary>
        private static Dictionary<string, RoomGrid> CollectRoomGrids()
        {
            // Ordinal comparison, so ids that differ only in case count as different rooms.
            var grids = new Dictionary<string, RoomGrid>(StringComparer.Ordinal);
            foreach (RoomGrid grid in Object.FindObjectsByType<RoomGrid>(FindObjectsInactive.Include))
            {
                string id = grid.SaveInstanceId;
                if (string.IsNullOrWhiteSpace(id))
                {
                    continue;
                }

                // The first grid found keeps the id; which one that is depends on the order the
                // search returns them.
                if (!grids.TryAdd(id, grid))
                {
                    Debug.LogWarning($"[SaveGame] ID комнаты {id} повторяется ({grid.name}).", grid);
                }
            }

            return grids;
        }

        /// <summary>
        /// Reading PlacedItems also registers hand-placed scene items on a grid's first use. Blank
        /// instance ids are skipped, and a repeated id keeps the first item found.
        /// </summary>
        private static Dictionary<string, PlacedItem> CollectPlacedItems(Dictionary<string, RoomGrid> grids)
        {
            var items = new Dictionary<string, PlacedItem>(StringComparer.Ordinal);
            foreach (RoomGrid grid in grids.Values)
            {
                foreach (PlacedItem item in grid.PlacedItems)
                {
                    if (item != null && !string.IsNullOrWhiteSpace(item.SaveInstanceId))
                    {
                        items.TryAdd(item.SaveInstanceId, item);
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Inactive objects are included, so a service on a disabled object is still captured and
        /// restored. When there are several, the first one found is used.
        /// </summary>
        private static T FindInScene<T>() where T : Object
        {
            return Object.FindFirstObjectByType<T>(FindObjectsInactive.Include);
        }

        /// <summary>
        /// Null assets and assets without an id become an empty string. Load code checks for the
        /// empty id where a missing asset is allowed, as the cradle restores do.
        /// </summary>
        private static string SaveIdOf(SaveIdentifiableData asset)
        {
            return asset != null && asset.HasSaveId ? asset.SaveId : string.Empty;
        }

        /// <summary>
        /// Looks an asset up by save id; a miss is recorded as a problem.
        /// </summary>
        private static bool TryResolve<T>(
            SaveAssetCatalog catalog,
            string saveId,
            string kind,
            List<string> problems,
            out T asset)
            where T : SaveIdentifiableData
        {
            // Every false from the catalog adds one remark naming the kind and the id.
            if (catalog.TryGet(saveId, out asset))
            {
                return true;
            }

            problems.Add($"{kind} «{saveId}» не найден в каталоге");
            return false;
        }

        /// <summary>
        /// Runs one section so that a failure in it is reported without stopping the others.
        /// </summary>
        private void RunSection(string name, Action section, List<string> problems)
        {
            // An exception can leave a section half done. Its message goes into the remarks and
            // the full exception into the log, and the next section still runs.
            try
            {
                section();
            }
            catch (Exception ex)
            {
                problems.Add($"{name}: {ex.Message}");
                Debug.LogException(ex, this);
            }
        }

        /// <summary>
        /// With no remarks, the success text is returned alone. Otherwise the remarks are joined
        /// with semicolons after the success text and a label; for example, remarks A and B end the
        /// message with "A; B.".
        /// </summary>
        private static string BuildMessage(string success, List<string> problems)
        {
            if (problems.Count == 0)
            {
                return success;
            }

            return success + " Замечания: " + string.Join("; ", problems) + ".";
        }

        #endregion
    }
}
