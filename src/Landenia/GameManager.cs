/*
 * Builds and connects the game's runtime systems and keeps them running. Awake makes sure an
 * EmployeeRegistry and a SaveGameController sit on this object, and OnEnable subscribes to the
 * placement and selection controllers. Start then creates the economy, prestige, shop, room
 * repair, workforce, employee, storage, production, contract and sale objects in dependency order,
 * passes them to the UI controllers, registers cradles already in the scene and initializes saving
 * last. Update and LateUpdate advance production, contracts, logistics and mutation production by
 * the game clock's delta, while prestige, repair and purchase events refresh the shop. Every
 * public system property stays null until Start has run.
 */
using System;
using System.Collections.Generic;
using RAID.Ralvelia;
using UnityEngine;
using UnityEngine.Serialization;
using Object = UnityEngine.Object;

namespace Landenia
{
    public class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Used only once, as the opening balance of the Economy built in Start; Min keeps
        /// inspector values at zero or above.
        /// </summary>
        [SerializeField]
        [Tooltip("Начальные деньги")]
        [Min(0f)]
        private double _startingMoney = 50;

        [SerializeField]
        private EmployeeRoleData _stockmanRoleData;

        [SerializeField]
        private EmployeeRoleData _sellerRoleData;

        /// <summary>
        /// Handed unchanged to PlacedItemSaleService, which is the only place that uses it.
        /// </summary>
        [SerializeField]
        [Tooltip("Коэффициент продажи")]
        [Min(0f)]
        private double _saleCoefficient = 0.5;

        [SerializeField]
        [Tooltip("Начальные ОП")]
        [Min(0f)]
        private int _startingPrestigePoints;

        [SerializeField]
        private PlacementController _placementController;

        [SerializeField]
        private BuildCatalogController _buildCatalogController;

        [SerializeField]
        private CameraController _cameraController;

        [SerializeField]
        private SelectionController _selectionController;

        [SerializeField]
        private PlaceItemMenuController _placeItemMenuController;

        [SerializeField]
        private RoomRepairController _roomRepairController;

        [SerializeField]
        private EmployeeAssignmentModeController _employeeAssignmentModeController;

        [SerializeField]
        private EmployeeCatalogController _employeeCatalogController;

        [SerializeField]
        private WarehousePanelController _warehousePanelController;

        [SerializeField]
        private CradlePanelView _cradlePanelView;

        [SerializeField]
        private MutationCradlePanelView _mutationCradlePanelView;

        /// <summary>
        /// The base capacity given to RoomStorageCapacitySource together with the room grids.
        /// FormerlySerializedAs keeps values that were serialized under the old field name.
        /// </summary>
        [SerializeField]
        [Tooltip("Вместимость склада")]
        [Min(0f)]
        [FormerlySerializedAs("_storageCapacity")]
        private int _baseStorageCapacity = 10;

        /// <summary>
        /// Passed as-is to ContractSystem as the set of clients whose contracts can appear.
        /// </summary>
        [SerializeField]
        [Tooltip("Клиенты, выставляющие контракты")]
        private ClientData[] _clients;

        private Economy _economy;

        private Prestige _prestige;

        private Storage _storage;

        private ProductionSystem _productionSystem;

        private MutationProductionSystem _mutationProductionSystem;

        private ContractSystem _contractSystem;

        private PlacedItemSaleService _placedItemSaleService;

        private PlacedItemPrestigeService _placedItemPrestigeService;

        private PlacedItemMoveService _placedItemMoveService;

        private RoomRepairService _roomRepairService;

        private RoomStorageCapacitySource _roomStorageCapacitySource;

        private EmployeeRoster _employeeRoster;

        private EmployeeRegistry _employeeRegistry;

        private EmployeeAssignmentService _employeeAssignmentService;

        private EmployeeHiringService _employeeHiringService;

        private EmployeeVisualService _employeeVisualService;

        private EmployeePrestigeService _employeePrestigeService;

        private OperationalWorkforceService _operationalWorkforceService;

        private ShipmentRateService _shipmentRateService;

        private SalesCapacityService _salesCapacityService;

        private WarehouseLogisticsService _warehouseLogisticsService;

        private global::Landenia.Saving.SaveGameController _saveGameController;

        private IMonsterUnlockSource _monsterUnlockSource;

        private IGameClock _gameClock;

        private WorldClock _worldClock;

        private PlaceableUnlockRegistry _placeableUnlockRegistry;

        private PlaceablePurchaseRegistry _placeablePurchaseRegistry;

        private PlaceableShopAccess _placeableShopAccess;

        /// <summary>
        /// Found once in Start, inactive grids included. GetRooms, purchase seeding, production
        /// registration and the workforce, capacity and assignment objects all read this same
        /// array, so a grid created after Start never appears in any of them.
        /// </summary>
        private RoomGrid[] _roomGrids;

        public Economy Economy => _economy;

        public Prestige Prestige => _prestige;

        public Storage Storage => _storage;

        public ProductionSystem ProductionSystem => _productionSystem;

        public MutationProductionSystem MutationProductionSystem => _mutationProductionSystem;

        /// <summary>
        /// Null until Start has run; the offer and active contract lists skip frames until then.
        /// </summary>
        public ContractSystem ContractSystem => _contractSystem;

        public EmployeeRoster EmployeeRoster => _employeeRoster;

        public EmployeeRegistry EmployeeRegistry => _employeeRegistry;

        public OperationalWorkforceService OperationalWorkforceService => _operationalWorkforceService;

        public ShipmentRateService ShipmentRateService => _shipmentRateService;

        public SalesCapacityService SalesCapacityService => _salesCapacityService;

        public WarehouseLogisticsService WarehouseLogisticsService => _warehouseLogisticsService;

        public global::Landenia.Saving.SaveGameController SaveGameController => _saveGameController;

        public IMonsterUnlockSource MonsterUnlockSource => _monsterUnlockSource;

        public PlacementController PlacementController => _placementController;

        public PlaceablePurchaseRegistry PlaceablePurchaseRegistry => _placeablePurchaseRegistry;

        /// <summary>
        /// Returns false before Start (the registry is still null), for a null item, or when the
        /// registry's Unlock reports false. The shop is refreshed only after a successful unlock,
        /// so the catalog shows the new item at once.
        /// </summary>
        public bool TryUnlockPlaceable(PlaceableData item)
        {
            if (_placeableUnlockRegistry == null || item == null)
            {
                return false;
            }

            if (!_placeableUnlockRegistry.Unlock(item))
            {
                return false;
            }

            _buildCatalogController?.RefreshShop();
            return true;
        }

        public bool TryGetEmployeeSpawnPointId(Employee employee, out string spawnPointId)
        {
            // Set before the check so the out value is defined even when the service does not
            // exist yet and the call is skipped.
            spawnPointId = string.Empty;
            return _employeeVisualService != null
                && _employeeVisualService.TryGetSpawnPointId(employee, out spawnPointId);
        }

        /// <summary>
        /// Восстанавливает сотрудника из сохранения без списания монет и без выбора роли в UI.
        /// </summary>
        public bool TryRestoreEmployee(
            EmployeeRoleData roleData,
            RoomGrid roomGrid,
            string spawnPointId,
            string employeeInstanceId,
            out Employee employee)
        {
            // Stays null whenever the hiring service is missing, which is the case before Start.
            employee = null;
            return _employeeHiringService != null
                && _employeeHiringService.TryRestoreAndAssign(
                    roleData,
                    roomGrid,
                    spawnPointId,
                    employeeInstanceId,
                    out employee);
        }

        /// <summary>
        /// Awake runs before Start on this object, so both components exist by the time Start calls
        /// their Initialize. They are added at runtime when the scene does not already contain
        /// them.
        /// </summary>
        private void Awake()
        {
            _employeeRegistry = GetComponent<EmployeeRegistry>();
            if (_employeeRegistry == null)
            {
                _employeeRegistry = gameObject.AddComponent<EmployeeRegistry>();
            }

            _saveGameController = GetComponent<global::Landenia.Saving.SaveGameController>();
            if (_saveGameController == null)
            {
                _saveGameController = gameObject.AddComponent<global::Landenia.Saving.SaveGameController>();
            }
        }

        /// <summary>
        /// Both controllers must be assigned in the inspector, or these subscriptions throw a
        /// NullReferenceException.
        /// </summary>
        private void OnEnable()
        {
            _placementController.PlacementActiveChanged += OnPlacementActiveChanged;
            _placementController.ItemPlaced += OnItemPlaced;
            _placementController.ItemPurchased += OnItemPurchased;
            _selectionController.SelectionChanged += OnSelectionChanged;
        }

        private void OnDisable()
        {
            _placementController.PlacementActiveChanged -= OnPlacementActiveChanged;
            _placementController.ItemPlaced -= OnItemPlaced;
            _placementController.ItemPurchased -= OnItemPurchased;
            _selectionController.SelectionChanged -= OnSelectionChanged;
        }

        /// <summary>
        /// The null checks are needed because these objects are created in Start, and the object
        /// can be destroyed before Start ever runs. Placement and selection handlers are removed in
        /// OnDisable instead.
        /// </summary>
        private void OnDestroy()
        {
            _employeeVisualService?.Dispose();
            _employeePrestigeService?.Dispose();
            if (_prestige != null)
            {
                _prestige.PointsChanged -= OnPrestigeChanged;
            }

            if (_roomRepairService != null)
            {
                _roomRepairService.Repaired -= OnRoomRepaired;
            }

            if (_worldClock != null)
            {
                _worldClock.WeekChanged -= ChargeWeekSalaries;
            }
        }

        /// <summary>
        /// Order matters here. Economy and prestige come first because most services take them.
        /// _roomGrids must be filled before purchase seeding and before anything enumerates
        /// GetRooms. Storage must exist before production, contracts and the free-stock wrapper.
        /// Both production systems must exist before the sale service and before
        /// RegisterExistingProductionItems. The save controller is initialized only after every
        /// system is in place.
        /// </summary>
        private void Start()
        {
            _economy = new Economy(_startingMoney);
            _prestige = new Prestige(_startingPrestigePoints);
            _placedItemPrestigeService = new PlacedItemPrestigeService(_prestige);
            _placedItemMoveService = new PlacedItemMoveService();
            _placementController.Initialize(_economy, _placedItemMoveService);

            EnsureBuildGridOverlay();

            // Inactive grids are included, so rooms that are disabled at startup still count
            // toward capacity, workforce and shop checks.
            _roomGrids = Object.FindObjectsByType<RoomGrid>(FindObjectsInactive.Include);

            _placeablePurchaseRegistry = new PlaceablePurchaseRegistry();
            // Counts the items already placed in the scene, so the purchase registry starts out
            // agreeing with the layout that is present.
            SeedExistingPlaceablePurchases();

            // With no catalog controller, null is passed in place of the starting shop items.
            _placeableUnlockRegistry = new PlaceableUnlockRegistry(
                _buildCatalogController != null ? _buildCatalogController.StartingShopItems : null);
            // GetRooms is passed as a delegate, so shop access reads the rooms each time it
            // enumerates them instead of holding a snapshot.
            _placeableShopAccess = new PlaceableShopAccess(
                _placeableUnlockRegistry,
                _prestige,
                _economy,
                GetRooms,
                _placeablePurchaseRegistry);
            // The shop is refreshed on every prestige change, because shop access is built on the
            // prestige points.
            _prestige.PointsChanged += OnPrestigeChanged;
            _buildCatalogController.Initialize(_economy, _placeableShopAccess);

            _roomRepairService = new RoomRepairService(_economy, _prestige, GetRooms);
            _roomRepairService.Repaired += OnRoomRepaired;
            _roomRepairController.Initialize(_roomRepairService);

            // The same array instance goes to the workforce, employee assignment and storage
            // capacity objects.
            RoomGrid[] roomGrids = _roomGrids;
            _operationalWorkforceService = new OperationalWorkforceService(roomGrids);
            // Stockman role data drives the shipment rate and seller role data drives sales
            // capacity, both read through the same operational workforce service.
            _shipmentRateService = new ShipmentRateService(_operationalWorkforceService, _stockmanRoleData);
            _salesCapacityService = new SalesCapacityService(_operationalWorkforceService, _sellerRoleData);
            _warehouseLogisticsService = new WarehouseLogisticsService(_shipmentRateService);

            _employeeRoster = new EmployeeRoster();
            _employeeRegistry.Initialize(_employeeRoster);
            _employeeAssignmentService = new EmployeeAssignmentService();
            _employeeVisualService = new EmployeeVisualService(_employeeRegistry);
            _employeePrestigeService = new EmployeePrestigeService(_prestige, _employeeRegistry);
            _employeeHiringService = new EmployeeHiringService(
                _economy,
                _employeeRoster,
                _employeeAssignmentService,
                _employeeVisualService);
            // The employee controllers are optional. With no assignment-mode controller, the
            // catalog controller receives null.
            _employeeAssignmentModeController?.Initialize(_employeeHiringService, roomGrids);
            _employeeCatalogController?.Initialize(_economy, _employeeAssignmentModeController);

            _roomStorageCapacitySource = new RoomStorageCapacitySource(_baseStorageCapacity, roomGrids);
            _storage = new Storage(_roomStorageCapacitySource);
            _warehousePanelController?.Initialize(_storage, _warehouseLogisticsService);

            _monsterUnlockSource = FindUnlockSource();

            _productionSystem = new ProductionSystem(_storage, _monsterUnlockSource);

            // Contracts pay into the economy and take delivered monsters out of storage.
            _contractSystem = new ContractSystem(_clients, _economy, _storage);

            // Mutation production reads free monsters from a LabMonsterWarehouse when the scene
            // has one, and from storage otherwise.
            IFreeMonsterStock freeStock = CreateFreeMonsterStock(_storage);
            _mutationProductionSystem = new MutationProductionSystem(
                freeStock,
                _warehouseLogisticsService,
                _shipmentRateService,
                _monsterUnlockSource);

            _placedItemSaleService = new PlacedItemSaleService(
                _economy,
                _storage,
                _productionSystem,
                _mutationProductionSystem,
                _saleCoefficient,
                _placedItemPrestigeService);
            _placeItemMenuController?.Initialize(_placedItemSaleService);
            RegisterExistingProductionItems();

            // A missing game clock turns every tick delta into 0, so nothing advances.
            _gameClock = WorldClockGameClock.Resolve();
            // Each week change charges the week salaries of the whole roster.
            _worldClock = WorldClock.Resolve();
            // Without a WorldClock no salaries are ever charged.
            if (_worldClock != null)
            {
                _worldClock.WeekChanged += ChargeWeekSalaries;
            }

            _saveGameController.Initialize(this);

            // The final refresh shows the shop once purchases, unlocks and rooms are all set up.
            _buildCatalogController.RefreshShop();
        }

        /// <summary>
        /// A lazy iterator, so each enumeration reads the current Room of every grid. It is empty
        /// before Start and skips null grids and grids with no Room.
        /// </summary>
        private IEnumerable<Room> GetRooms()
        {
            if (_roomGrids == null)
            {
                yield break;
            }

            for (int i = 0; i < _roomGrids.Length; i++)
            {
                RoomGrid grid = _roomGrids[i];
                if (grid != null && grid.Room != null)
                {
                    yield return grid.Room;
                }
            }
        }

        /// <summary>
        /// A balance short of the salaries goes down to zero, as a contract penalty does.
        /// </summary>
        private void ChargeWeekSalaries()
        {
            // Sums WeekSalary over the whole roster. For example, employees at 30 and 20 give 50;
            // with 35 money the call becomes Pay(35).
            double salaries = 0d;
            foreach (Employee employee in _employeeRoster.Employees)
            {
                salaries += employee.RoleData.WeekSalary;
            }

            _economy.Pay(Math.Min(salaries, _economy.Money));
        }

        private void OnPrestigeChanged(int points)
        {
            _buildCatalogController?.RefreshShop();
        }

        private void OnRoomRepaired(Room repairedRoom)
        {
            _buildCatalogController?.RefreshShop();
        }

        private void Update()
        {
            // A null clock or a null system makes this a no-op. Before Start both systems are
            // null.
            _productionSystem?.Tick(_gameClock?.DeltaGameSeconds ?? 0d);
            // Contracts tick after production, so a monster finished this frame can be delivered.
            _contractSystem?.Tick(_gameClock?.DeltaGameSeconds ?? 0d);
        }

        /// <summary>
        /// LateUpdate runs after every Update, so logistics and mutation production see the frame's
        /// production and contract results. Logistics runs before mutation production within the
        /// frame.
        /// </summary>
        private void LateUpdate()
        {
            double deltaGameSeconds = _gameClock?.DeltaGameSeconds ?? 0d;
            _warehouseLogisticsService?.Tick(deltaGameSeconds);
            _mutationProductionSystem?.Tick(deltaGameSeconds);
        }

        /// <summary>
        /// Uses an overlay on the placement controller's object, then any overlay in the scene, and
        /// adds one to the placement controller only when neither exists. Whichever is found is
        /// then initialized with the placement controller.
        /// </summary>
        private void EnsureBuildGridOverlay()
        {
            if (_placementController == null)
            {
                return;
            }

            BuildGridOverlay existingOverlay = _placementController.GetComponent<BuildGridOverlay>();
            if (existingOverlay == null)
            {
                existingOverlay = FindFirstObjectByType<BuildGridOverlay>();
            }

            if (existingOverlay == null)
            {
                existingOverlay = _placementController.gameObject.AddComponent<BuildGridOverlay>();
            }

            existingOverlay.Initialize(_placementController);
        }

        /// <summary>
        /// Camera interaction is off while placement is active and comes back when placement ends.
        /// The selection is cleared on both transitions.
        /// </summary>
        private void OnPlacementActiveChanged(bool isPlacementActive)
        {
            _cameraController.SetInteractionState(!isPlacementActive);
            _selectionController.ClearSelection();
        }

        /// <summary>
        /// Selecting a placed cradle binds and opens its panel; any other selection closes it.
        /// </summary>
        private void OnSelectionChanged(IInteractable selected)
        {
            if (_cradlePanelView != null)
            {
                if (selected is CradleView cradleView && cradleView.Cradle != null)
                    _cradlePanelView.Bind(cradleView.Cradle, _productionSystem);
                else
                    _cradlePanelView.Unbind();
            }

            if (_mutationCradlePanelView != null)
            {
                if (selected is MutationCradleView mutationCradleView && mutationCradleView.Cradle != null)
                    _mutationCradlePanelView.Bind(mutationCradleView.Cradle, _mutationProductionSystem);
                else
                    _mutationCradlePanelView.Unbind();
            }
        }

        /// <summary>
        /// Prestige for the placement is applied before the item is registered for production.
        /// </summary>
        private void OnItemPlaced(PlacedItem item)
        {
            if (item == null)
            {
                return;
            }

            _placedItemPrestigeService.TryApplyOnPlacement(item);
            TryRegisterProductionItem(item);
        }

        /// <summary>
        /// The purchase is counted, the shop is refreshed to reflect the new count, and then the
        /// catalog is reopened.
        /// </summary>
        private void OnItemPurchased(PlacedItem item)
        {
            if (item?.Data == null || _placeablePurchaseRegistry == null)
            {
                return;
            }

            _placeablePurchaseRegistry.TryRecordPurchase(item.Data);
            _buildCatalogController?.RefreshShop();
            _buildCatalogController?.ReopenAfterPurchase();
        }

        /// <summary>
        /// Counts placed items per PlaceableData across all grids; for example, three placed items
        /// of the same data give a count of 3. The totals then go to Restore in a single call.
        /// </summary>
        private void SeedExistingPlaceablePurchases()
        {
            if (_roomGrids == null || _placeablePurchaseRegistry == null)
            {
                return;
            }

            Dictionary<PlaceableData, int> counts = new Dictionary<PlaceableData, int>();
            for (int i = 0; i < _roomGrids.Length; i++)
            {
                RoomGrid grid = _roomGrids[i];
                if (grid == null)
                {
                    continue;
                }

                foreach (PlacedItem placedItem in grid.PlacedItems)
                {
                    if (placedItem?.Data == null)
                    {
                        continue;
                    }

                    counts.TryGetValue(placedItem.Data, out int current);
                    counts[placedItem.Data] = current + 1;
                }
            }

            _placeablePurchaseRegistry.Restore(counts);
        }

        /// <summary>
        /// Before Start the registry is null, so only the shop refresh is attempted.
        /// </summary>
        public void RestorePlaceablePurchases(IReadOnlyDictionary<PlaceableData, int> counts)
        {
            _placeablePurchaseRegistry?.Restore(counts);
            _buildCatalogController?.RefreshShop();
        }

        /// <summary>
        /// A MutationCradleView is checked first, so an item that has one never reaches the
        /// CradleView branch. Initialize creates a cradle only when none exists, so calling this
        /// again reuses the same cradle. CanRunProduction is passed as a delegate, so the room
        /// check runs later, not now. The method returns false when the relevant production system
        /// has not been built yet.
        /// </summary>
        public bool TryRegisterProductionItem(PlacedItem item)
        {
            if (item == null)
            {
                return false;
            }

            if (item.TryGetComponent(out MutationCradleView mutationCradleView))
            {
                mutationCradleView.Initialize();
                return _mutationProductionSystem != null
                    && mutationCradleView.Cradle != null
                    && _mutationProductionSystem.TryAddCradle(
                        mutationCradleView.Cradle,
                        mutationCradleView.CanRunProduction);
            }

            if (!item.TryGetComponent(out CradleView cradleView))
            {
                return false;
            }

            cradleView.Initialize();
            return _productionSystem != null
                && cradleView.Cradle != null
                && _productionSystem.TryAddCradle(cradleView.Cradle, cradleView.CanRunProduction);
        }

        /// <summary>
        /// Run from Start so that cradles placed in the scene before play also enter production.
        /// </summary>
        private void RegisterExistingProductionItems()
        {
            if (_roomGrids == null)
            {
                return;
            }

            for (int gridIndex = 0; gridIndex < _roomGrids.Length; gridIndex++)
            {
                RoomGrid roomGrid = _roomGrids[gridIndex];
                if (roomGrid == null)
                {
                    continue;
                }

                foreach (PlacedItem placedItem in roomGrid.PlacedItems)
                {
                    TryRegisterProductionItem(placedItem);
                }
            }
        }

        /// <summary>
        /// The lab warehouse wrapper takes priority whenever one exists anywhere in the scene.
        /// </summary>
        private static IFreeMonsterStock CreateFreeMonsterStock(Storage storage)
        {
            LabMonsterWarehouse warehouse = UnityEngine.Object.FindFirstObjectByType<LabMonsterWarehouse>();
            if (warehouse != null)
            {
                return new LabWarehouseFreeMonsterStock(warehouse);
            }

            return new StorageFreeMonsterStock(storage);
        }

        /// <summary>
        /// Returns the first MonoBehaviour that implements the interface, or null when none does.
        /// FindObjectsSortMode.None gives no defined order, so with several candidates the choice
        /// is arbitrary.
        /// </summary>
        private static IMonsterUnlockSource FindUnlockSource()
        {
            MonoBehaviour[] behaviours = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
            for (int i = 0; i < behaviours.Length; i++)
            {
                if (behaviours[i] is IMonsterUnlockSource source)
                {
                    return source;
                }
            }

            return null;
        }
    }
}
