/*
 * Keeps a steady supply of basic sell orders with no deadlines, one open slot per seller capacity
 * unit, and pays the reward when warehouse logistics reports an order's process as complete. Each
 * frame, Update ages the active orders, counts down the pending arrival timers, then calls
 * RefreshOrderCapacity. That method reads seller capacity, schedules arrival timers for new slots,
 * drops unstarted orders that no longer fit, and turns due timers into generated orders. Every
 * active order gets its own BasicOrderWarehouseProcess registered with the logistics service, and
 * the order list, timers and process map are shared by all these steps. A save facade lets a
 * loader read the timers and replace the whole state once Start has run.
 */
using System;
using System.Collections.Generic;
using Landenia;
using UnityEngine;
using UnityEngine.Serialization;


namespace RAID.Ralvelia
{
    /// <summary>
    /// Базовые заказы — бесконечная подача заказов без дедлайнов и без истечения.
    /// Выполнение заказов выполняет логистика склада, количество мест задаёт ёмкость продавцов.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(120)]
    public sealed class BasicOrdersService : MonoBehaviour
    {
        /// <summary>
        /// Awake, Start and TryRestoreState look up the warehouse, game manager and catalog in the
        /// scene if they are left unassigned here.
        /// </summary>
        [SerializeField] private LabMonsterWarehouse _warehouse;
        [SerializeField] private GameManager _gameManager;
        [SerializeField] private BuildCatalogController _buildCatalogController;
        /// <summary>
        /// When false, RefreshOrderCapacity clears every pending arrival and generates nothing, but
        /// orders already active stay and can still be delivered.
        /// </summary>
        [FormerlySerializedAs("_seedDemoOrders")]
        [SerializeField] private bool _generateOrders = true;
        
        /// <summary>
        /// With the default 1800 and a day of 86400 game seconds, a free slot fills half an hour of
        /// game time after it opens.
        /// </summary>
        [Header("Generation")]
        [Tooltip("Задержка в ИГРОВЫХ секундах перед заполнением свободных мест новыми базовыми заказами. Игровые сутки = 86400.")]
        [SerializeField, Min(0f)] private float _newOrderDelayGameSeconds = 1800f;
        /// <summary>
        /// IsOld compares each order's waiting time against this value, clamped to at least 0; the
        /// result reaches logistics through the process's IsOld callback.
        /// </summary>
        [Tooltip("Через сколько игровых секунд базовый заказ получает повышенный приоритет.")]
        [SerializeField, Min(0f)] private float _oldOrderAfterGameSeconds = 86400f;
        [Tooltip("Общий список организаций, выдающих обычные заказы.")]
        [SerializeField] private BasicOrderCustomerCatalog _customerCatalog;
        /// <summary>
        /// TryGetCurrentPhaseRange turns this 1-based phase into an index into _phaseRanges.
        /// </summary>
        [Tooltip("Временный номер фазы игры. Первая фаза = 1.")]
        [SerializeField, Min(1)] private int _currentGamePhase = 1;
        [Tooltip("Диапазоны количества по фазам. Если фаза выше списка, используется последний диапазон.")]
        [SerializeField] private List<BasicOrderPhaseRange> _phaseRanges = new List<BasicOrderPhaseRange>();
        /// <summary>
        /// When on, TryPickUnlockedMonster weights each candidate by 1 plus its free warehouse
        /// stock; when off, or with no warehouse, the pick is uniform.
        /// </summary>
        [Tooltip("Чем больше свободный запас вида на складе, тем выше шанс заказа на него.")]
        [SerializeField] private bool _weightMonstersByFreeStock = true;

        /// <summary>
        /// Fetched from the game manager on Start and again lazily whenever it is still null, so a
        /// late Economy is still picked up for rewards.
        /// </summary>
        private Economy _economy;
        /// <summary>
        /// Orders in arrival order, newest last; cancellation and replacement both walk from the
        /// end, so the newest unstarted orders go first.
        /// </summary>
        private readonly List<BasicOrderRuntime> _active = new List<BasicOrderRuntime>();
        private LabMonsterUnlockRegistry _unlockRegistry;
        /// <summary>
        /// Maps each monster to the room types of catalog items whose cradle can produce it; a null
        /// room type in a list means no room is needed.
        /// </summary>
        private readonly Dictionary<MonsterData, List<RoomTypeData>> _productionRoomTypesByMonster = new();
        /// <summary>
        /// Remaining game seconds before each scheduled order arrives; an entry at 0 is due but
        /// waits while every slot is taken.
        /// </summary>
        private readonly List<float> _pendingOrderArrivals = new List<float>();
        /// <summary>
        /// The three cached values start at -1 so the first refresh counts as a change and
        /// schedules every slot.
        /// </summary>
        private int _lastOrderCapacity = -1;
        private int _lastOperationalSellerCount = -1;
        private int _lastCapacityPerSeller = -1;
        /// <summary>
        /// Grows by one for each generated order and supplies both the order id suffix and its
        /// queue index.
        /// </summary>
        private int _nextQueueIndex;
        private WarehouseLogisticsService _logistics;
        private SalesCapacityService _salesCapacity;
        /// <summary>
        /// One process per active order, present only if logistics accepted the registration;
        /// completion events are matched against this map.
        /// </summary>
        private readonly Dictionary<BasicOrderRuntime, BasicOrderWarehouseProcess> _processes = new();
        /// <summary>
        /// Set in Start so OnEnable does not connect logistics before Start has resolved
        /// references.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Snapshot taken by RebuildProductionAvailability; rooms whose views appear later are not
        /// seen until the next rebuild.
        /// </summary>
        private RoomView[] _roomViews = Array.Empty<RoomView>();

        public IReadOnlyList<BasicOrderRuntime> ActiveOrders => _active;
        public int NextQueueIndex => _nextQueueIndex;

        /// <summary>
        /// Raised when the order list, the old-order status or logistics state changes.
        /// </summary>
        public event Action Changed;
        /// <summary>
        /// Raised after the reward has been paid and the order has left the active list.
        /// </summary>
        public event Action<BasicOrderRuntime> OrderDelivered;

        private void Awake()
        {
            // Fills unassigned references early; Start repeats the lookups in case the objects did
            // not exist yet.
            if (_warehouse == null) _warehouse = FindFirstObjectByType<LabMonsterWarehouse>();
            if (_gameManager == null) _gameManager = FindFirstObjectByType<GameManager>();
            if (_buildCatalogController == null) _buildCatalogController = FindFirstObjectByType<BuildCatalogController>();
            _unlockRegistry = FindFirstObjectByType<LabMonsterUnlockRegistry>();
        }

        private void OnEnable()
        {
            if (_started)
            {
                // Re-enabling after Start reconnects and re-registers processes for all active
                // orders, since OnDisable dropped them.
                ConnectLogistics();
            }
        }

        private void OnDisable()
        {
            // Unsubscribes and unregisters every order process, so a disabled service neither gets
            // completions nor pays rewards.
            DisconnectLogistics();
        }

        private void Start()
        {
            _started = true;
            if (_warehouse == null) _warehouse = FindFirstObjectByType<LabMonsterWarehouse>();
            if (_gameManager == null) _gameManager = FindFirstObjectByType<GameManager>();
            if (_buildCatalogController == null) _buildCatalogController = FindFirstObjectByType<BuildCatalogController>();
            // Economy and sales capacity come from the game manager; with no game manager both
            // stay null and capacity reads as 0.
            _economy = _gameManager != null ? _gameManager.Economy : null;
            _salesCapacity = _gameManager != null ? _gameManager.SalesCapacityService : null;
            if (_unlockRegistry == null) _unlockRegistry = FindFirstObjectByType<LabMonsterUnlockRegistry>();
            // Production data must be built before the first refresh, since order generation
            // checks CanProduceMonster.
            RebuildProductionAvailability();
            ConnectLogistics();
            // The first refresh sees the -1 caches and schedules arrival timers for every seller
            // slot.
            RefreshOrderCapacity();
            Changed?.Invoke();
        }

        private void Update()
        {
            if (!_started) return;
            // Re-reads Economy each frame until it is available.
            if (_economy == null && _gameManager != null) _economy = _gameManager.Economy;
            // Aging runs before the arrival countdown and the capacity refresh, so the refresh
            // sees this frame's ages and timers.
            AdvanceOrderAges();
            AdvancePendingOrderArrivals();
            RefreshOrderCapacity();
        }

        /// <summary>Игровые секунды, прошедшие за кадр; без игровых часов — 0.</summary>
        private static float GameDeltaSeconds => WorldClock.Instance != null
            ? WorldClock.Instance.DeltaGameSeconds
            : 0f;

        private void AdvancePendingOrderArrivals()
        {
            float delta = GameDeltaSeconds;
            // With no world clock, or a paused one, the delta is 0 and no timer moves.
            if (delta <= 0f || _pendingOrderArrivals.Count == 0) return;

            for (int i = 0; i < _pendingOrderArrivals.Count; i++)
            {
                // Timers stop at 0 rather than going negative, so sorting keeps due entries in
                // schedule order and saved values stay non-negative.
                _pendingOrderArrivals[i] = Math.Max(0f, _pendingOrderArrivals[i] - delta);
            }
        }

        private void ConnectLogistics()
        {
            // Already connected: return so handlers are not subscribed twice.
            if (_logistics != null) return;
            if (_gameManager == null) _gameManager = FindFirstObjectByType<GameManager>();
            if (_salesCapacity == null) _salesCapacity = _gameManager != null ? _gameManager.SalesCapacityService : null;
            _logistics = _gameManager != null ? _gameManager.WarehouseLogisticsService : null;
            if (_logistics == null) return;

            _logistics.Changed += OnLogisticsChanged;
            _logistics.ProcessCompleted += OnLogisticsProcessCompleted;
            // Iterates a copy of the list; registration only fills _processes, and orders already
            // in the map are skipped.
            foreach (BasicOrderRuntime order in _active.ToArray())
            {
                RegisterOrderProcess(order);
            }
        }

        private void DisconnectLogistics()
        {
            if (_logistics != null)
            {
                _logistics.Changed -= OnLogisticsChanged;
                _logistics.ProcessCompleted -= OnLogisticsProcessCompleted;
                // The map is cleared even without logistics, so a later connect rebuilds every
                // process from scratch.
                foreach (BasicOrderWarehouseProcess process in _processes.Values)
                {
                    _logistics.TryUnregisterProcess(process);
                }
            }

            _processes.Clear();
            _logistics = null;
        }

        private void RegisterOrderProcess(BasicOrderRuntime order)
        {
            // Completed orders and a missing warehouse or logistics service get no process.
            if (_logistics == null || _warehouse == null || order == null || order.IsComplete)
            {
                return;
            }

            if (_processes.ContainsKey(order)) return;
            // The process is given CanProduceMonster and an IsOld closure for this order, so it
            // reads production and age live, not as a snapshot.
            var process = new BasicOrderWarehouseProcess(order, _warehouse, CanProduceMonster, () => IsOld(order));
            if (_logistics.TryRegisterProcess(process))
            {
                // Only accepted processes are tracked; a rejected order stays active with no
                // process until ConnectLogistics runs again.
                _processes.Add(order, process);
            }
        }

        private void OnLogisticsChanged()
        {
            Changed?.Invoke();
        }

        private void OnLogisticsProcessCompleted(IWarehouseProcess process)
        {
            if (process is not BasicOrderWarehouseProcess orderProcess) return;
            BasicOrderRuntime order = orderProcess.Order;
            // Skips completions for orders no longer tracked or for a process replaced by a newer
            // one, so a stale process cannot pay twice.
            if (!_processes.TryGetValue(order, out BasicOrderWarehouseProcess tracked) || !ReferenceEquals(tracked, orderProcess)) return;
            
            _processes.Remove(order);

            // An order already removed by cancellation or restore pays nothing.
            if (!_active.Remove(order)) return;

            if (_economy == null && _gameManager != null) _economy = _gameManager.Economy;
            if (_economy != null)
            {
                // The reward is the money fixed at creation: the monster's sale price times the
                // quantity.
                _economy.Receive(order.RewardMoney);
            }
            else
            {
                Debug.LogWarning("[BasicOrders] Economy недоступна — награда не начислена.", this);
            }

            Debug.Log($"[BasicOrders] Автоматически отгружен «{order.ClientLabel}»: " +
                      $"{order.MonsterLabel} x{order.Required}, +{order.RewardMoney:F0}", this);
            OrderDelivered?.Invoke(order);
            Changed?.Invoke();
        }

        private void AdvanceOrderAges()
        {
            // Uses the same game delta as the arrival timers, so order age and arrival delays stay
            // in the same time base.
            double delta = GameDeltaSeconds;
            bool anyBecameOld = false;
            for (int i = 0; i < _active.Count; i++)
            {
                BasicOrderRuntime order = _active[i];
                bool wasOld = IsOld(order);
                order.AdvanceWaitingTime(delta);
                // Only a change in old status counts, so Changed is not raised every frame just
                // because orders age.
                if (wasOld != IsOld(order))
                {
                    anyBecameOld = true;
                }
            }

            if (anyBecameOld)
            {
                Changed?.Invoke();
            }
        }

        private bool IsOld(BasicOrderRuntime order)
        {
            // A null order is never old.
            return order != null && order.WaitingGameSeconds >= Math.Max(0f, _oldOrderAfterGameSeconds);
        }

        private bool CanProduceMonster(MonsterData monster)
        {
            // A monster not unlocked in the registry cannot be produced; with no registry this
            // check is skipped.
            if (monster == null || (_unlockRegistry != null && !_unlockRegistry.IsUnlocked(monster))) return false;
            // Monsters with no cradle in the catalog have no entry and cannot be produced.
            if (!_productionRoomTypesByMonster.TryGetValue(monster, out List<RoomTypeData> roomTypes)) return false;
            for (int i = 0; i < roomTypes.Count; i++)
            {
                RoomTypeData roomType = roomTypes[i];
                // One unlocked room type is enough; a null type needs no room.
                if (roomType == null || IsRoomTypeUnlocked(roomType)) return true;
            }

            return false;
        }

        private bool IsRoomTypeUnlocked(RoomTypeData roomType)
        {
            if (roomType == null) return true;
            for (int i = 0; i < _roomViews.Length; i++)
            {
                RoomView view = _roomViews[i];
                Room room = view != null ? view.Room : null;
                // Any room of the type whose access state is not LockedByProgression counts,
                // whether or not others of that type are still locked.
                if (room?.RoomData?.RoomType != roomType || room.AccessState == RoomAccessState.LockedByProgression) continue;
                return true;
            }

            return false;
        }

        private void RebuildProductionAvailability()
        {
            _productionRoomTypesByMonster.Clear();
            // Inactive room views are included, so rooms whose objects are disabled still count.
            _roomViews = FindObjectsByType<RoomView>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (_buildCatalogController == null) _buildCatalogController = FindFirstObjectByType<BuildCatalogController>();
            IReadOnlyList<PlaceableData> items = _buildCatalogController != null ? _buildCatalogController.AvailableItems : null;
            if (items == null) return;

            for (int itemIndex = 0; itemIndex < items.Count; itemIndex++)
            {
                PlaceableData item = items[itemIndex];
                GameObject prefab = item != null ? item.PlaceablePrefab : null;
                // Cradles are searched in inactive children of the prefab too.
                CradleView cradle = prefab != null ? prefab.GetComponentInChildren<CradleView>(true) : null;
                IReadOnlyList<MonsterData> possibleMonsters = cradle?.Data?.PossibleMonsters;
                if (possibleMonsters == null) continue;
                for (int monsterIndex = 0; monsterIndex < possibleMonsters.Count; monsterIndex++)
                {
                    MonsterData monster = possibleMonsters[monsterIndex];
                    if (monster == null) continue;
                    if (!_productionRoomTypesByMonster.TryGetValue(monster, out List<RoomTypeData> roomTypes))
                    {
                        roomTypes = new List<RoomTypeData>();
                        _productionRoomTypesByMonster.Add(monster, roomTypes);
                    }
                    // Each room type is stored once per monster even if several catalog items need
                    // it.
                    if (!roomTypes.Contains(item.RequiredRoomType))
                    {
                        roomTypes.Add(item.RequiredRoomType);
                    }
                }
            }
        }

        /// <summary>
        /// Пересчитывает доступные слоты по свежей ёмкости и добирает новые заказы не
        /// сразу, а со временем, по мере истечения задержек прихода.
        /// </summary>
        private void RefreshOrderCapacity()
        {
            // Capacity is sellers times slots per seller, e.g. 3 sellers with 2 slots each give 6.
            int sellerCount = GetOperationalSellerCount();
            int capacityPerSeller = GetCapacityPerSeller();
            int capacity = sellerCount * capacityPerSeller;
            bool changed = false;

            // Slot scheduling runs before the capacity check so the new slots' timers exist before
            // trimming.
            ScheduleNewSellerSlots(sellerCount, capacityPerSeller);

            if (capacity != _lastOrderCapacity)
            {
                // Неначатые заказы выбывают лишь при реальном уменьшении; добавление ёмкости ждёт паузу.
                _lastOrderCapacity = capacity;
                changed |= CancelExcessUnstartedOrders(capacity);
            }

            // Keeps at most capacity minus active timers, dropping the latest-arriving ones.
            TrimPendingOrderArrivals(capacity);
            if (!_generateOrders || capacity <= 0)
            {
                _pendingOrderArrivals.Clear();
                if (changed)
                {
                    Changed?.Invoke();
                }
                return;
            }

            // Runs before arrivals are processed so slots freed here can be taken by producible
            // orders.
            changed |= ReplaceUnproducibleOrdersWhenCapacityIsFull(sellerCount, capacity);
            changed |= ProcessDueOrderArrivals(capacity);
            // Runs last so every slot still empty has a timer for the next refresh.
            EnsureReplacementArrivals(capacity);

            if (changed)
            {
                Changed?.Invoke();
            }
        }

        /// <summary>Планирует приходы для новых продавцов и для новых слотов на продавца.
        /// Слоты одного продавца приходят по очереди: первый — через задержку, второй — ещё
        /// через задержку и так далее.</summary>
        private void ScheduleNewSellerSlots(int sellerCount, int capacityPerSeller)
        {
            // Only on the first refresh: every seller gets its full set of slots.
            if (_lastOperationalSellerCount < 0)
            {
                ScheduleSellerSlots(sellerCount, 0, capacityPerSeller);
            }
            else if (sellerCount > _lastOperationalSellerCount)
            {
                // New sellers get full slot sets, e.g. going from 2 to 3 sellers schedules slots
                // for one seller.
                ScheduleSellerSlots(sellerCount - _lastOperationalSellerCount, 0, capacityPerSeller);
            }

            if (_lastCapacityPerSeller >= 0 && capacityPerSeller > _lastCapacityPerSeller)
            {
                // The count of sellers that already existed; new sellers already got the extra
                // slots above. E.g. 2 sellers with 1 slot becoming 3 with 2 slots gives one seller
                // slots at d and 2d, plus one slot at d for each of the 2 older sellers.
                int firstExtraSlot = Math.Min(sellerCount, Math.Max(0, _lastOperationalSellerCount));
                ScheduleSellerSlots(firstExtraSlot, _lastCapacityPerSeller, capacityPerSeller);
            }

            _lastOperationalSellerCount = sellerCount;
            _lastCapacityPerSeller = capacityPerSeller;
        }

        private void ScheduleSellerSlots(int sellerCount, int firstSlotIndex, int capacityPerSeller)
        {
            // This parameter is a seller count, not an id; nothing is scheduled if there are no
            // sellers or no slots above the first index.
            if (sellerCount <= 0 || firstSlotIndex >= capacityPerSeller) return;
            float seat = Math.Max(0f, _newOrderDelayGameSeconds);
            for (int seller = 0; seller < sellerCount; seller++)
            {
                for (int slot = firstSlotIndex; slot < capacityPerSeller; slot++)
                {
                    int slotNumber = slot - firstSlotIndex + 1;
                    // Delays stack by slot position: with 1800 and slots 0 to 2, the timers are
                    // 1800, 3600 and 5400.
                    _pendingOrderArrivals.Add(seat * slotNumber);
                }
            }
        }

        /// <summary>Забирает все приходы, у которых истекла задержка, в порядке прихода
        /// (по возрастанию оставшегося времени). Пока есть свободный слот — приход превращается
        /// в настоящий заказ; при полном капе ждёт дальше, как остальные.</summary>
        private bool ProcessDueOrderArrivals(int capacity)
        {
            if (_pendingOrderArrivals.Count == 0 || _active.Count >= capacity) return false;
            // Sorting puts the soonest timers first, so the loop only has to look at index 0.
            _pendingOrderArrivals.Sort();
            bool changed = false;
            while (_pendingOrderArrivals.Count > 0
                   && _pendingOrderArrivals[0] <= 0f
                   && _active.Count < capacity)
            {
                // The timer is spent even if generation fails; EnsureReplacementArrivals then
                // gives the slot a fresh full delay.
                _pendingOrderArrivals.RemoveAt(0);
                changed |= TryAddGeneratedOrder();
            }
            return changed;
        }

        /// <summary>Для каждого свободного места без ожидаемого прихода планирует новый
        /// приход через обычную задержку.</summary>
        private void EnsureReplacementArrivals(int capacity)
        {
            // E.g. capacity 4 with 2 active orders and 1 timer leaves 1 slot to schedule.
            int vacancies = capacity - _active.Count - _pendingOrderArrivals.Count;
            if (vacancies <= 0) return;

            float seat = Math.Max(0f, _newOrderDelayGameSeconds);
            for (int i = 0; i < vacancies; i++)
            {
                _pendingOrderArrivals.Add(seat);
            }
        }

        private void TrimPendingOrderArrivals(int capacity)
        {
            int maximum = Math.Max(0, capacity - _active.Count);
            if (_pendingOrderArrivals.Count <= maximum) return;
            _pendingOrderArrivals.Sort();
            // After sorting, removing from the end keeps the soonest arrivals.
            _pendingOrderArrivals.RemoveRange(maximum, _pendingOrderArrivals.Count - maximum);
        }

        /// <summary>Удаляет с конца очереди не начатые заказы, пока их больше ёмкости.
        /// Начатые заказы остаются.</summary>
        private bool CancelExcessUnstartedOrders(int capacity)
        {
            bool removed = false;
            // The loop stops as soon as the count fits; if started orders remain, the list can
            // stay above capacity.
            for (int i = _active.Count - 1; i >= 0 && _active.Count > capacity; i--)
            {
                BasicOrderRuntime order = _active[i];
                if (HasStarted(order)) continue;

                // The process is unregistered so logistics stops working on a removed order.
                if (_processes.Remove(order, out BasicOrderWarehouseProcess process))
                {
                    _logistics?.TryUnregisterProcess(process);
                }

                _active.RemoveAt(i);
                removed = true;
            }

            return removed;
        }

        private bool HasStarted(BasicOrderRuntime order)
        {
            if (order == null) return false;
            // An order counts as started once it has reserved stock or a stockman is assigned to
            // its process.
            if (order.Reserved > 0) return true;
            return _logistics != null
                   && _processes.TryGetValue(order, out BasicOrderWarehouseProcess process)
                   && _logistics.GetAssignedStockmanCount(process) > 0;
        }
        /// <summary>
        /// Добавляет один сгенерированный заказ на изученный вид монстра.
        /// </summary>
        private bool TryAddGeneratedOrder()
        {
            if (!TryPickOrganization(out string organization))
            {
                Debug.LogWarning("[BasicOrders] Список организаций пуст — заказ не создан.", this);
                return false;
            }

            // Until there is one producible order per seller, only producible monsters are picked;
            // after that any unlocked monster can be ordered.
            bool requireProducibleMonster = CountProducibleOrders() < GetOperationalSellerCount();
            if (!TryPickUnlockedMonster(requireProducibleMonster, out MonsterData monster))
            {
                string reason = requireProducibleMonster
                    ? "Нет изученного монстра с разблокированной производственной комнатой"
                    : "Нет открытых видов монстров";
                Debug.LogWarning($"[BasicOrders] {reason} — заказ не создан.", this);
                return false;
            }

            if (!TryGetCurrentPhaseRange(out BasicOrderPhaseRange phaseRange))
            {
                Debug.LogWarning("[BasicOrders] Не настроены диапазоны количества по фазам.", this);
                return false;
            }

            int minimum = phaseRange.MinimumAmount;
            int maximum = phaseRange.MaximumAmount;
            // The integer Random.Range excludes its upper bound, so adding 1 makes the maximum
            // reachable: 2 to 4 gives 2, 3 or 4.
            int quantity = UnityEngine.Random.Range(minimum, maximum + 1);
            // Money is fixed now, so a later price change does not alter this order's reward.
            double money = monster.SalePrice * quantity;
            // Post-increment: the first order gets index 0 and the counter moves to 1.
            int queueIndex = _nextQueueIndex++;
            AddGeneratedOrder(new BasicOrderRuntime(
                $"basic-generated-{queueIndex}",
                organization,
                monster,
                monster.DisplayName,
                quantity,
                0,
                money,
                queueIndex));
            return true;
        }
        /// <summary>Выбирает случайную организацию, предпочитая те, у которых нет активного заказа.</summary>
        private bool TryPickOrganization(out string organization)
        {
            organization = null;
            IReadOnlyList<string> allOrganizations = _customerCatalog != null ? _customerCatalog.Organizations : null;
            if (allOrganizations == null || allOrganizations.Count == 0)
            {
                return false;
            }

            var activeCandidates = new List<string>();
            var freeCandidates = new List<string>();
            for (int i = 0; i < allOrganizations.Count; i++)
            {
                // Names are trimmed; blank entries and repeats that differ only by case are
                // skipped.
                string candidate = allOrganizations[i]?.Trim();
                if (string.IsNullOrWhiteSpace(candidate) || ContainsOrganization(activeCandidates, candidate))
                {
                    continue;
                }

                // Despite its name, this list holds every distinct organization, busy or not; the
                // free list holds only those with no active order.
                activeCandidates.Add(candidate);
                if (!IsOrganizationActive(candidate))
                {
                    freeCandidates.Add(candidate);
                }
            }

            // При меньшем числе компаний, чем заявок, допускаем повтор, чтобы лишние слоты не простаивали.
            List<string> organizationPool = freeCandidates.Count > 0 ? freeCandidates : activeCandidates;
            if (organizationPool.Count == 0)
            {
                return false;
            }

            // Uniform choice within whichever pool was chosen.
            organization = organizationPool[UnityEngine.Random.Range(0, organizationPool.Count)];
            return true;
        }

        private bool IsOrganizationActive(string organization)
        {
            for (int i = 0; i < _active.Count; i++)
            {
                // Matching ignores case, as the catalog duplicate check does.
                if (string.Equals(
                        _active[i].ClientLabel,
                        organization,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool ContainsOrganization(List<string> organizations, string candidate)
        {
            for (int i = 0; i < organizations.Count; i++)
            {
                if (string.Equals(organizations[i], candidate, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Выбирает уже ИЗУЧЕННОГО (Unlocked) монстра из LabMonsterUnlockRegistry.
        /// Если реестр не назначен или пуст — заказ не создаётся.
        /// </summary>
        private bool TryPickUnlockedMonster(bool requireProducible, out MonsterData monster)
        {
            monster = null;

            var candidates = new List<MonsterData>();
            if (_unlockRegistry != null)
            {
                foreach (MonsterData unlocked in _unlockRegistry.GetUnlocked())
                {
                    // In producible mode, monsters without an unlocked production room are
                    // excluded.
                    if (unlocked == null || (requireProducible && !CanProduceMonster(unlocked))) continue;
                    if (!candidates.Contains(unlocked))
                    {
                        candidates.Add(unlocked);
                    }
                }
            }

            if (candidates.Count == 0)
            {
                return false;
            }

            if (!_weightMonstersByFreeStock || _warehouse == null)
            {
                monster = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                return true;
            }

            long totalWeight = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                // Adding 1 gives monsters with no free stock a nonzero chance.
                totalWeight += 1L + _warehouse.GetFreeStock(candidates[i]);
            }

            // E.g. free stock 3 and 0 give weights 4 and 1, total 5; a value below 4 picks the
            // first, 4 up to 5 picks the second.
            double value = UnityEngine.Random.value * totalWeight;
            long cumulative = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                cumulative += 1L + _warehouse.GetFreeStock(candidates[i]);
                if (value < cumulative)
                {
                    monster = candidates[i];
                    return true;
                }
            }
            // Random.value can return exactly 1, making value equal to the total and skipping the
            // loop, so the last candidate is taken.
            monster = candidates[candidates.Count - 1];
            return true;
        }

        private int CountProducibleOrders()
        {
            int count = 0;
            for (int i = 0; i < _active.Count; i++)
            {
                BasicOrderRuntime order = _active[i];
                // Availability is checked now, so an order can stop counting when its room becomes
                // locked.
                if (order != null && CanProduceMonster(order.Monster)) count++;
            }

            return count;
        }

        /// <summary>
        /// При полной ёмкости, если производимых заказов меньше, чем продавцов, убирает
        /// не начатые заказы на виды без доступного производства, освобождая место под производимые.
        /// </summary>
        private bool ReplaceUnproducibleOrdersWhenCapacityIsFull(int sellerCount, int capacity)
        {
            // Runs only when every slot is taken, since free slots will get producible orders
            // anyway through TryAddGeneratedOrder.
            if (sellerCount <= 0 || capacity <= 0 || _active.Count < capacity) return false;
            // E.g. 3 sellers and 1 producible order means up to 2 unproducible orders are removed.
            int missingProducible = sellerCount - CountProducibleOrders();
            if (missingProducible <= 0) return false;

            bool changed = false;
            // Заявки, на которых уже работает склад, не удаляются.
            for (int i = _active.Count - 1; i >= 0 && missingProducible > 0; i--)
            {
                BasicOrderRuntime order = _active[i];
                // Orders that can be produced, or that the warehouse has started, are kept.
                if (CanProduceMonster(order.Monster) || HasStarted(order)) continue;
                if (_processes.Remove(order, out BasicOrderWarehouseProcess process))
                {
                    _logistics?.TryUnregisterProcess(process);
                }

                _active.RemoveAt(i);
                missingProducible--;
                changed = true;
            }

            return changed;
        }

        private bool TryGetCurrentPhaseRange(out BasicOrderPhaseRange phaseRange)
        {
            phaseRange = null;
            if (_phaseRanges == null || _phaseRanges.Count == 0)
            {
                return false;
            }

            // A phase past the end uses the last range, and values below 1 use the first: with 3
            // ranges, phase 5 gives index 2.
            int index = Mathf.Clamp(_currentGamePhase - 1, 0, _phaseRanges.Count - 1);
            phaseRange = _phaseRanges[index];
            // A null entry for the phase counts as not configured.
            return phaseRange != null;
        }

        private void AddGeneratedOrder(BasicOrderRuntime order)
        {
            _active.Add(order);
            // The order is active even if logistics rejects its process.
            RegisterOrderProcess(order);
        }

        #region Фасад сохранения

        public void CapturePendingArrivalSeconds(List<float> target)
        {
            if (target == null) return;
            target.Clear();
            for (int i = 0; i < _pendingOrderArrivals.Count; i++)
            {
                // Copies are clamped at 0 and sorted, so saved data matches the countdown's own
                // rules.
                target.Add(Math.Max(0f, _pendingOrderArrivals[i]));
            }
            target.Sort();
        }

        public bool TryGetWarehouseProcess(BasicOrderRuntime order, out BasicOrderWarehouseProcess process)
        {
            process = null;
            // Lets the save code reach an order's process state; false for null or untracked
            // orders.
            return order != null && _processes.TryGetValue(order, out process);
        }

        /// <summary>Полностью заменяет активные заказы и ожидаемые приходы сохранёнными.
        /// Процессы склада регистрируются заново; при завершённом или пустом заказе либо
        /// некорректном времени прихода восстановление отклоняется.</summary>
        public bool TryRestoreState(IReadOnlyList<BasicOrderRuntime> orders,
            IReadOnlyList<float> pendingArrivalSeconds,
            int nextQueueIndex)
        {
            // Restore runs only after Start has resolved references and built the first state.
            if (!_started || orders == null || pendingArrivalSeconds == null || nextQueueIndex < 0) return false;
            if (_warehouse == null) _warehouse = FindAnyObjectByType<LabMonsterWarehouse>();
            if (_gameManager == null) _gameManager = FindAnyObjectByType<GameManager>();
            if (_buildCatalogController == null) _buildCatalogController = FindAnyObjectByType<BuildCatalogController>();
            _economy = _gameManager != null ? _gameManager.Economy : null;
            _salesCapacity = _gameManager != null ? _gameManager.SalesCapacityService : null;
            if (_logistics == null) ConnectLogistics();
            // Without a warehouse and logistics no process can be registered, so restore refuses
            // before touching current state.
            if (_warehouse == null || _logistics == null) return false;

            RebuildProductionAvailability();
            // Old processes are unregistered first so logistics does not keep working on orders
            // being replaced.
            foreach (BasicOrderWarehouseProcess process in _processes.Values)
            {
                _logistics.TryUnregisterProcess(process);
            }
            _processes.Clear();
            _active.Clear();
            _pendingOrderArrivals.Clear();
            for (int i = 0; i < orders.Count; i++)
            {
                BasicOrderRuntime order = orders[i];
                // A null or completed order stops the restore with false.
                if (order == null || order.IsComplete) return false;
                _active.Add(order);
            }
            for (int i = 0; i < pendingArrivalSeconds.Count; i++)
            {
                float remaining = pendingArrivalSeconds[i];
                // NaN, infinite or negative timers stop the restore.
                if (float.IsNaN(remaining) || float.IsInfinity(remaining) || remaining < 0f) return false;
                _pendingOrderArrivals.Add(remaining);
            }

            _nextQueueIndex = nextQueueIndex;
            // The caches are set to current capacity so the next refresh sees no change and
            // neither schedules extra slots nor cancels restored orders.
            _lastOperationalSellerCount = GetOperationalSellerCount();
            _lastCapacityPerSeller = GetCapacityPerSeller();
            _lastOrderCapacity = _lastOperationalSellerCount * _lastCapacityPerSeller;
            for (int i = 0; i < _active.Count; i++)
            {
                // Processes are registered after the whole list is in place.
                RegisterOrderProcess(_active[i]);
            }
            Changed?.Invoke();
            return true;
        }

        #endregion

        #region Ёмкость продаж

        private void ResolveSalesCapacity()
        {
            if (_salesCapacity == null)
            {
                // Looked up again on each call until the service exists, so capacity stays 0 until
                // then.
                if (_gameManager == null) _gameManager = FindFirstObjectByType<GameManager>();
                _salesCapacity = _gameManager != null ? _gameManager.SalesCapacityService : null;
            }
        }

        private int GetOperationalSellerCount()
        {
            ResolveSalesCapacity();
            // Clamped at 0, so a missing service or a negative value gives zero capacity and no
            // generation.
            return Math.Max(0, _salesCapacity?.GetOperationalSellerCount() ?? 0);
        }

        private int GetCapacityPerSeller()
        {
            ResolveSalesCapacity();
            // Same clamping; zero slots per seller means zero capacity however many sellers there
            // are.
            return Math.Max(0, _salesCapacity?.GetActiveOrderCapacityPerSeller() ?? 0);
        }

        #endregion
    }
}
