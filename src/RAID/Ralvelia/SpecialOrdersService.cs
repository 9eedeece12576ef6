/*
 * Runs the lab's special orders: it keeps the active order list, fills free slots from a catalog
 * when the day phase begins, counts down each order's deadline in game seconds, and either pays
 * out a completed order or fails an expired one. Failing an order returns its reserved monsters to
 * the warehouse and applies a prestige penalty. Each active order that is not fully complete is
 * mirrored by a warehouse process registered with the logistics service and tracked in a
 * dictionary keyed by the order. Slot count is derived from prestige points through the catalog's
 * slot tiers. Saves are restored by building orders with TryCreateRestoredOrder and passing them
 * to TryRestoreState, which only works after Start has run. Changed fires after nearly every
 * mutation so listeners can redraw.
 */
using System;
using System.Collections.Generic;
using Landenia;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Execution order 110 makes Awake, Start and Update run after components with a lower order,
    /// such as those left at the default of zero.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(110)]
    public sealed class SpecialOrdersService : MonoBehaviour
    {
        /// <summary>
        /// The live list itself is exposed through a read-only interface, so callers see additions
        /// and removals as they happen.
        /// </summary>
        public IReadOnlyList<SpecialOrderRuntime> ActiveOrders => _active;

        /// <summary>
        /// Raised from TryDeliver after rewards are applied and the order is removed from the
        /// active list.
        /// </summary>
        public event Action<SpecialOrderRuntime> OrderDelivered;
        /// <summary>
        /// Raised from FailOrder after the penalty is applied and the order is removed, so handlers
        /// see the post-failure state.
        /// </summary>
        public event Action<SpecialOrderRuntime> OrderFailed;
        /// <summary>
        /// Fired on almost every change, including logistics updates and each frame in which any
        /// order's remaining days moved, so handlers should be cheap.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// Used only when its Orders list has at least one entry; otherwise RebuildCatalog falls
        /// back to the demo catalog or to an empty one.
        /// </summary>
        [SerializeField] private SpecialOrderCatalog _catalogAsset;

        [Tooltip("Если каталог-ассет пуст — собрать демо-пулы/цепочки в runtime.")]
        [SerializeField] private bool _useBuiltInDemoCatalog = true;
        /// <summary>
        /// A non-empty array overrides the asset's DefaultOpenPools; for the demo catalog an empty
        /// or null array becomes pool 1.
        /// </summary>
        [SerializeField] private int[] _openPools = { 1 };
        /// <summary>
        /// Passed with the current prestige points to the catalog's ResolveSlotCount; the result,
        /// not this field, is what SlotCount reports.
        /// </summary>
        [SerializeField] private int _slotCount = 2;
        [Tooltip("Цепочка: после сдачи или провала шага открыть только пул следующего шага. Выкл. — пул следующего шага добавляется к уже открытым. Провал даёт штраф ОП, но прогрессия цепочки/пула идёт дальше (без отката).")]
        [SerializeField] private bool _exclusivePoolSwitchOnChainAdvance = true;
        [Tooltip("Игровой день (1-based), с которого впервые выдаются особые заказы.")]
        [SerializeField, Min(1)] private int _firstOrdersDay = 2;

        /// <summary>
        /// Durations given to the demo experimental and research definitions when BuildDemoDefs
        /// builds them.
        /// </summary>
        [SerializeField, Min(1)] private int _demoExperimentalDays = 2;
        [SerializeField, Min(1)] private int _demoResearchDays = 3;

        [Header("Demo monsters / deadlines")]
        [SerializeField] private MonsterData _demoZombie;
        [SerializeField] private MonsterData _demoSkeleton;
        /// <summary>
        /// Scene references; each one left empty is looked up in Awake and again in Start.
        /// </summary>
        [SerializeField] private LabMonsterUnlockRegistry _unlockRegistry;
        [SerializeField] private LabMonsterWarehouse _warehouse;
        [SerializeField] private GameManager _gameManager;
        [SerializeField] private WorldClock _worldClock;
        [SerializeField] private LabResearchToast _toast;

        /// <summary>
        /// Order of insertion is kept; loops over it tolerate null entries.
        /// </summary>
        private readonly List<SpecialOrderRuntime> _active = new();
        /// <summary>
        /// At most one process per order; entries go away on delivery, failure, disconnect or when
        /// logistics reports the process finished.
        /// </summary>
        private readonly Dictionary<SpecialOrderRuntime, SpecialOrderWarehouseProcess> _processes = new();
        /// <summary>
        /// Economy and Prestige are pulled lazily from GameManager wherever they are needed,
        /// because GameManager may not expose them yet at Start.
        /// </summary>
        private Economy _economy;
        private Prestige _prestige;
        private readonly SpecialOrderCatalogState _catalog = new();
        /// <summary>
        /// Also acts as the connected flag: ConnectLogistics returns early while it is set, and
        /// DisconnectLogistics clears it.
        /// </summary>
        private WarehouseLogisticsService _logistics;
        /// <summary>
        /// Set by Start or by TrySpawnTutorialOrders; gates Update, the phase and prestige
        /// handlers, and TryRestoreState.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Starts at 2 so that the first RefreshSlotCountFromPrestige only logs when the resolved
        /// value differs from that.
        /// </summary>
        private int _resolvedSlotCount = 2;
        /// <summary>
        /// Incremented once per instantiated order; it forms the instance id suffix and the queue
        /// index, and is saved and restored.
        /// </summary>
        private int _spawnSerial;
        /// <summary>
        /// Ids of orders that already got the deadline toast, so crossing the one-day mark warns
        /// once; entries are dropped on delivery or failure.
        /// </summary>
        private readonly HashSet<string> _deadlineWarnedIds = new();

        /// <summary>
        /// Never reports fewer than one slot, even if the catalog resolves zero.
        /// </summary>
        public int SlotCount => Mathf.Max(1, _resolvedSlotCount);

        public int ActiveCount => _active.Count;

        /// <summary>
        /// Clamped at zero: three active orders with two slots give 0, not -1, which can happen
        /// after tutorial orders or a slot tier drop.
        /// </summary>
        public int FreeSlotCount => Mathf.Max(0, SlotCount - ActiveCount);

        /// <summary>
        /// These catalog views, SpawnSerial and DeadlineWarnedOrderIds are the values
        /// TryRestoreState takes back when loading a save.
        /// </summary>
        public IReadOnlyCollection<int> OpenPools => _catalog.OpenPools;
        public IReadOnlyList<SpecialOrderCustomerDef> Customers => _catalog.Customers;
        public IReadOnlyCollection<string> CompletedDefinitionIds => _catalog.CompletedDefIds;
        public IReadOnlyDictionary<string, int> CustomerLastSpawnDays => _catalog.LastSpawnDayByCustomer;
        public IReadOnlyCollection<string> DeadlineWarnedOrderIds => _deadlineWarnedIds;
        public int SpawnSerial => _spawnSerial;

        /// <summary>
        /// RebuildCatalog clears and refills the catalog state from the new asset, so open pools
        /// return to the starting set; active orders and their processes are left as they are.
        /// </summary>
        public void ApplyCatalogAsset(SpecialOrderCatalog catalog)
        {
            _catalogAsset = catalog;
            RebuildCatalog();
            RefreshSlotCountFromPrestige();
            Changed?.Invoke();
        }

        /// <summary>Выдать первую пару заказов из tutorial-каталога (обязательные темы урока).</summary>
        public bool TrySpawnTutorialOrders(string researchDefId, string experimentalDefId)
        {
            if (!_started)
            {
                RebuildCatalog();
                _started = true;
                ConnectLogistics();
            }

            // At least two slots are forced so both tutorial orders fit; the next
            // RefreshSlotCountFromPrestige that resolves a different value replaces this.
            RefreshSlotCountFromPrestige();
            if (_resolvedSlotCount < 2)
                _resolvedSlotCount = 2;

            // Each definition is resolved on its own, so when only one exists that one is spawned
            // alone and the method still returns true.
            var researchDef = ResolveTutorialDef(researchDefId, SpecialOrderType.Research);
            var experimentalDef = ResolveTutorialDef(experimentalDefId, SpecialOrderType.Experimental);
            if (researchDef == null && experimentalDef == null)
            {
                Debug.LogWarning(
                    $"[SpecialOrders] Нет defs для tutorial-заказов (research='{researchDefId}', experimental='{experimentalDefId}'). "
                    + "Проверь SpecialOrderCatalogTutorial / ids в LabTutorialConfig.", this);
                return false;
            }

            var names = new List<string>();
            var spawnedAny = false;

            // HasActiveDef keeps a repeated call from spawning a second copy of an order already
            // on the board.
            if (researchDef != null && !HasActiveDef(researchDef.Id))
            {
                var o = InstantiateFromDef(researchDef);
                if (o != null)
                {
                    // The order joins the list before its warehouse process is registered;
                    // registration is skipped until logistics is connected.
                    _active.Add(o);
                    RegisterOrderProcess(o);
                    spawnedAny = true;
                    if (o.Customer != null)
                        names.Add(o.Customer.DisplayName);
                }
            }

            if (experimentalDef != null && !HasActiveDef(experimentalDef.Id))
            {
                var o = InstantiateFromDef(experimentalDef);
                if (o != null)
                {
                    _active.Add(o);
                    RegisterOrderProcess(o);
                    spawnedAny = true;
                    if (o.Customer != null)
                        names.Add(o.Customer.DisplayName);
                }
            }

            // Toast and Changed happen only when something spawned; false is also returned when
            // both definitions were already active.
            if (spawnedAny)
            {
                NotifyOrdersArrived(names);
                Changed?.Invoke();
            }

            return spawnedAny;
        }

        /// <summary>
        /// Ordinal match on DefId; a blank id never matches.
        /// </summary>
        private bool HasActiveDef(string defId)
        {
            if (string.IsNullOrWhiteSpace(defId))
                return false;
            for (var i = 0; i < _active.Count; i++)
            {
                if (_active[i] != null && string.Equals(_active[i].DefId, defId, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Falls back in three steps: exact id, then the first enabled definition of the type, then
        /// the first definition of the type even if disabled. With a missing id and only disabled
        /// experimental definitions, the first disabled one is returned.
        /// </summary>
        private SpecialOrderDef ResolveTutorialDef(string preferredId, SpecialOrderType type)
        {
            if (!string.IsNullOrWhiteSpace(preferredId))
            {
                var byId = _catalog.Find(preferredId);
                if (byId != null)
                    return byId;
            }

            var defs = _catalog.Defs;
            if (defs == null)
                return null;

            for (var i = 0; i < defs.Count; i++)
            {
                var d = defs[i];
                if (d != null && d.Enabled && d.Type == type)
                    return d;
            }

            for (var i = 0; i < defs.Count; i++)
            {
                var d = defs[i];
                if (d != null && d.Type == type)
                    return d;
            }

            return null;
        }

        /// <summary>
        /// Runs before OnEnable, which binds the clock and prestige events, so the clock and
        /// GameManager must be found here; BindPrestige then reads Prestige through GameManager.
        /// </summary>
        private void Awake()
        {
            // Unity's overloaded null check, so an unassigned or destroyed reference is looked up
            // again here.
            if (_unlockRegistry == null)
                _unlockRegistry = FindFirstObjectByType<LabMonsterUnlockRegistry>();
            if (_warehouse == null)
                _warehouse = FindFirstObjectByType<LabMonsterWarehouse>();
            if (_gameManager == null)
                _gameManager = FindFirstObjectByType<GameManager>();
            if (_worldClock == null)
                _worldClock = WorldClock.Resolve();
            if (_toast == null)
                _toast = FindFirstObjectByType<LabResearchToast>();
        }

        /// <summary>
        /// Logistics is connected here only after Start, because the first connection happens at
        /// the end of Start; a re-enabled component reconnects and re-registers every active order.
        /// </summary>
        private void OnEnable()
        {
            BindClock(true);
            BindPrestige(true);
            if (_started)
                ConnectLogistics();
        }

        /// <summary>
        /// DisconnectLogistics unregisters all processes and clears the map; they are rebuilt from
        /// the active list on the next connect.
        /// </summary>
        private void OnDisable()
        {
            DisconnectLogistics();
            BindClock(false);
            BindPrestige(false);
        }

        /// <summary>
        /// Looks references up again because objects may have been created after Awake; the
        /// repeated BindClock and BindPrestige add no second handler, since each removes before
        /// adding.
        /// </summary>
        private void Start()
        {
            _started = true;
            if (_unlockRegistry == null)
                _unlockRegistry = FindFirstObjectByType<LabMonsterUnlockRegistry>();
            if (_warehouse == null)
                _warehouse = FindFirstObjectByType<LabMonsterWarehouse>();
            if (_gameManager == null)
                _gameManager = FindFirstObjectByType<GameManager>();
            if (_worldClock == null)
                _worldClock = WorldClock.Resolve();
            if (_toast == null)
                _toast = FindFirstObjectByType<LabResearchToast>();

            _economy = _gameManager != null ? _gameManager.Economy : null;
            _prestige = _gameManager != null ? _gameManager.Prestige : null;
            BindClock(true);
            BindPrestige(true);

            RebuildCatalog();
            RefreshSlotCountFromPrestige();
            // Without a clock, orders are filled at once; with one, only when Start happens during
            // the day phase, and later fills come from OnPhaseHintChanged.
            if (_worldClock == null || _worldClock.PhaseFromClock == DayPhase.Day)
                TryFillIfUnlocked();

            // Connecting after the fill matters: orders spawned while logistics was null got no
            // process, and ConnectLogistics registers every active order.
            ConnectLogistics();
            Changed?.Invoke();
        }

        /// <summary>
        /// Ticks deadlines, warns when an order drops under one day, then fails expired orders,
        /// raising Changed once for the tick.
        /// </summary>
        private void Update()
        {
            if (!_started)
                return;

            // Picks up Economy and Prestige once GameManager provides them, so deliveries and
            // penalties made later find them.
            if (_economy == null && _gameManager != null)
                _economy = _gameManager.Economy;
            if (_prestige == null && _gameManager != null)
                _prestige = _gameManager.Prestige;

            if (_active.Count == 0)
                return;

            var changed = false;
            // Without a clock the delta is zero, so deadlines never advance and nothing expires.
            var gameDelta = _worldClock != null ? _worldClock.DeltaGameSeconds : 0f;
            for (var i = 0; i < _active.Count; i++)
            {
                var order = _active[i];
                if (order == null)
                    continue;
                // Before and after values decide both the redraw flag and the warning: 1.02
                // falling to 0.98 fires NotifyDeadlineSoon, while an order already under one day
                // never does.
                var before = order.RemainingDays;
                order.TickGameSeconds(gameDelta);
                if (!Mathf.Approximately(before, order.RemainingDays))
                    changed = true;
                if (before >= 1f && order.RemainingDays < 1f)
                    NotifyDeadlineSoon(order);
            }

            // Runs after all ticks; each failure also raises Changed from FailOrder, so several
            // events can fire in one frame.
            if (FailExpiredOrders())
                changed = true;

            if (changed)
                Changed?.Invoke();
        }

        /// <summary>
        /// When the catalog refuses, for example because the pool is already open, no log or event
        /// happens.
        /// </summary>
        public bool UnlockPool(int pool)
        {
            if (!_catalog.UnlockPool(pool))
                return false;
            Debug.Log($"[SpecialOrders] Открыт пул {pool}. Открыты: {FormatOpenPools()}", this);
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Same contract as UnlockPool, but the catalog replaces the open set instead of adding to
        /// it.
        /// </summary>
        public bool SwitchToPool(int pool)
        {
            if (!_catalog.SwitchToPool(pool))
                return false;
            Debug.Log($"[SpecialOrders] Переключение на пул {pool}. Открыты: {FormatOpenPools()}", this);
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Returns to the pools remembered at the last RebuildCatalog.
        /// </summary>
        public bool ResetPoolsToStarting()
        {
            if (!_catalog.ResetOpenPoolsToStarting())
                return false;
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Inspector context menu entries for trying pool changes in the editor.
        /// </summary>
        [ContextMenu("Unlock Pool 2")]
        private void ContextUnlockPool2() => UnlockPool(2);

        [ContextMenu("Unlock Pool 3")]
        private void ContextUnlockPool3() => UnlockPool(3);

        [ContextMenu("Switch To Pool 1")]
        private void ContextSwitchToPool1() => SwitchToPool(1);

        [ContextMenu("Switch To Pool 2")]
        private void ContextSwitchToPool2() => SwitchToPool(2);

        [ContextMenu("Reset Pools To Starting")]
        private void ContextResetPoolsToStarting() => ResetPoolsToStarting();

        /// <summary>
        /// Returns a new list of unlocked monsters with nulls dropped, or an empty array when no
        /// registry can be found.
        /// </summary>
        public IReadOnlyList<MonsterData> GetSelectableMonsters()
        {
            if (_unlockRegistry == null)
                _unlockRegistry = FindFirstObjectByType<LabMonsterUnlockRegistry>();
            if (_unlockRegistry == null)
                return Array.Empty<MonsterData>();

            var result = new List<MonsterData>();
            foreach (var m in _unlockRegistry.GetUnlocked())
            {
                if (m != null)
                    result.Add(m);
            }

            return result;
        }

        /// <summary>
        /// Resolves the unresolved position of an experimental order; a null monster uses
        /// fallbackName as its label. A process is registered only if the order has none yet, since
        /// RegisterOrderProcess skips orders already in the map.
        /// </summary>
        public bool TryPickMonster(SpecialOrderRuntime order, MonsterData monster, string fallbackName = null)
        {
            if (order == null)
                return false;
            var label = monster != null ? monster.DisplayName : fallbackName;
            if (!order.TryResolveExperimental(monster, label))
                return false;

            RegisterOrderProcess(order);
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Only an order that is in the active list and fully complete can be delivered; anything
        /// else returns false with no side effects.
        /// </summary>
        public bool TryDeliver(SpecialOrderRuntime order)
        {
            if (order == null || !_active.Contains(order) || !order.IsFullyComplete)
                return false;

            if (_economy == null && _gameManager != null)
                _economy = _gameManager.Economy;
            if (_prestige == null && _gameManager != null)
                _prestige = _gameManager.Prestige;

            // Money is paid even when prestige is missing; a missing Economy only logs, and the
            // order is still removed as delivered.
            if (_economy != null)
                _economy.Receive(order.RewardMoney);
            else
                Debug.LogWarning("[SpecialOrders] Economy недоступна — деньги не начислены.", this);

            var gainedOp = 0;
            if (order.RewardPrestige > 0)
            {
                if (_prestige != null)
                {
                    // The gain is measured as the actual change in points, so if Gain adds less
                    // than the reward, the log shows the real amount.
                    var before = _prestige.Points;
                    _prestige.Gain(order.RewardPrestige);
                    gainedOp = Math.Max(0, _prestige.Points - before);
                }
                else
                {
                    Debug.LogWarning("[SpecialOrders] Prestige недоступен — ОП за успех не начислены.", this);
                }
            }

            // The catalog hears of the success first, then the warning id, process and list entry
            // are removed; slot count is refreshed because points may have changed. Delivery does
            // not refill slots, which happens at the next day phase.
            _catalog.NotifySucceeded(order.DefId);
            _deadlineWarnedIds.Remove(order.Id);
            UnregisterOrderProcess(order);
            _active.Remove(order);
            RefreshSlotCountFromPrestige();
            if (_toast == null)
                _toast = FindFirstObjectByType<LabResearchToast>();
            _toast?.ShowSpecialOrderCompleted(order.SuccessReport);
            Debug.Log(
                $"[SpecialOrders] Сдан «{order.Customer.DisplayName}» (def={order.DefId}), +{order.RewardMoney:F0}"
                + (gainedOp > 0 ? $", +{gainedOp} ОП" : ""), this);
            // Events fire after removal, so handlers reading ActiveOrders no longer see the
            // delivered order.
            OrderDelivered?.Invoke(order);
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// False for blank ids and for ids the current catalog does not contain.
        /// </summary>
        public bool HasDefinition(string definitionId)
        {
            return !string.IsNullOrWhiteSpace(definitionId) && _catalog.Find(definitionId) != null;
        }

        /// <summary>
        /// Builds one saved order without adding it anywhere; the caller collects such orders and
        /// hands them to TryRestoreState. Unknown definitions, blank instance ids, empty positions
        /// and customer ids the catalog lacks all reject the order.
        /// </summary>
        public bool TryCreateRestoredOrder(
            string instanceId,
            string definitionId,
            string customerId,
            int pool,
            string chainId,
            int chainStep,
            SpecialOrderType type,
            double rewardMoney,
            int rewardPrestige,
            int failPrestigePenalty,
            float remainingDays,
            int queueIndex,
            List<SpecialOrderPosition> positions,
            out SpecialOrderRuntime order)
        {
            order = null;
            var def = _catalog.Find(definitionId);
            if (def == null || string.IsNullOrWhiteSpace(instanceId) || positions == null || positions.Count == 0)
                return false;

            SpecialOrderCustomerInfo customer;
            if (!string.IsNullOrWhiteSpace(customerId))
            {
                var c = _catalog.FindCustomer(customerId);
                if (c == null)
                    return false;
                customer = new SpecialOrderCustomerInfo(c.DisplayName, c.PortraitHint, c.Id, c.Icon, c.Description, c.SuccessReport, c.FailReport);
            }
            else
            {
                // An empty saved customer id falls back to the customer the definition resolves
                // to.
                customer = BuildCustomerInfo(def);
            }

            // Keeps the duration from being shorter than the saved remaining time: a 3-day
            // definition with 4.2 days remaining gives a duration of 5.
            var durationDays = Math.Max(def.DurationDays, (int)Math.Ceiling(remainingDays));
            order = new SpecialOrderRuntime(
                instanceId,
                customer,
                type,
                def.FlavorText,
                rewardMoney,
                durationDays,
                positions,
                definitionId,
                pool,
                string.IsNullOrWhiteSpace(chainId) ? null : chainId,
                chainStep,
                failPrestigePenalty,
                rewardPrestige,
                string.IsNullOrWhiteSpace(def.SuccessReportOverride) ? null : def.SuccessReportOverride,
                string.IsNullOrWhiteSpace(def.FailReportOverride) ? null : def.FailReportOverride,
                queueIndex);

            // The out value is set only when the remaining time is accepted; on refusal it is null
            // again.
            if (order.TryRestoreRemainingDays(remainingDays))
                return true;

            order = null;
            return false;
        }

        /// <summary>
        /// False when the order has no live process, for example because it is fully complete or
        /// its process already finished.
        /// </summary>
        public bool TryGetWarehouseProcess(SpecialOrderRuntime order, out SpecialOrderWarehouseProcess process)
        {
            process = null;
            return order != null && _processes.TryGetValue(order, out process);
        }

        /// <summary>
        /// Replaces the whole runtime state with saved data; it needs Start to have run and both
        /// warehouse and logistics to be reachable.
        /// </summary>
        public bool TryRestoreState(
            IReadOnlyList<SpecialOrderRuntime> orders,
            int spawnSerial,
            IReadOnlyCollection<int> openPools,
            IReadOnlyCollection<string> completedDefinitionIds,
            IReadOnlyDictionary<string, int> customerLastSpawnDays,
            IReadOnlyCollection<string> deadlineWarnedOrderIds)
        {
            if (!_started || orders == null || spawnSerial < 0 || openPools == null || completedDefinitionIds == null || customerLastSpawnDays == null || deadlineWarnedOrderIds == null)
                return false;

            if (_warehouse == null)
                _warehouse = FindAnyObjectByType<LabMonsterWarehouse>();
            if (_gameManager == null)
                _gameManager = FindAnyObjectByType<GameManager>();
            _economy = _gameManager != null ? _gameManager.Economy : null;
            _prestige = _gameManager != null ? _gameManager.Prestige : null;
            if (_logistics == null)
                _logistics = _gameManager != null ? _gameManager.WarehouseLogisticsService : null;
            // Both are required because every restored order that is not complete gets a warehouse
            // process.
            if (_warehouse == null || _logistics == null)
                return false;

            // Every saved order must be non-null and not expired, and the catalog state must be
            // valid; both are checked before anything is wiped, so a rejected save changes nothing.
            for (var i = 0; i < orders.Count; i++)
            {
                if (orders[i] == null || orders[i].IsExpired)
                    return false;
            }

            if (!_catalog.CanRestoreRuntimeState(openPools, completedDefinitionIds, customerLastSpawnDays))
                return false;

            // Old processes are unregistered before the map and lists are wiped, so logistics
            // keeps no process for a discarded order.
            foreach (var process in _processes.Values)
                _logistics.TryUnregisterProcess(process);
            _processes.Clear();
            _active.Clear();
            _deadlineWarnedIds.Clear();

            // The catalog is reset to its starting configuration before saved open pools,
            // completed ids and customer spawn days are applied on top.
            RebuildCatalog();
            if (!_catalog.TryRestoreRuntimeState(openPools, completedDefinitionIds, customerLastSpawnDays))
                return false;

            // Saved orders keep their saved order; beyond the earlier null and expiry check they
            // are taken as given.
            for (var i = 0; i < orders.Count; i++)
                _active.Add(orders[i]);

            // Blank ids are dropped so they cannot be matched later.
            foreach (var id in deadlineWarnedOrderIds)
            {
                if (!string.IsNullOrWhiteSpace(id))
                    _deadlineWarnedIds.Add(id);
            }

            // Restoring the serial makes newly spawned instance ids continue after the saved ones
            // instead of starting again at 1.
            _spawnSerial = spawnSerial;
            RefreshSlotCountFromPrestige();
            // Registration comes after all orders are in place; RegisterOrderProcess skips fully
            // complete ones.
            for (var i = 0; i < _active.Count; i++)
                RegisterOrderProcess(_active[i]);

            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Chooses one of three sources: a non-empty asset, the built-in demo data, or slot tiers
        /// alone with pool 1 and no definitions.
        /// </summary>
        private void RebuildCatalog()
        {
            _catalog.Clear();
            _catalog.ExclusivePoolSwitchOnChainAdvance = _exclusivePoolSwitchOnChainAdvance;
            // An asset with customers but no orders is treated as empty and falls through to the
            // demo branch.
            if (_catalogAsset != null && _catalogAsset.Orders != null && _catalogAsset.Orders.Count > 0)
            {
                _catalog.SetCustomers(_catalogAsset.Customers);
                _catalog.SetSlotTiers(_catalogAsset.SlotTiers);
                _catalog.SetDefs(_catalogAsset.Orders);
                if (_openPools != null && _openPools.Length > 0)
                    _catalog.SetOpenPools(_openPools);
                else
                    _catalog.SetOpenPools(_catalogAsset.DefaultOpenPools);
            }
            else if (_useBuiltInDemoCatalog)
            {
                _catalog.SetCustomers(BuildDemoCustomers());
                _catalog.SetSlotTiers(BuildDemoSlotTiers());
                _catalog.SetDefs(BuildDemoDefs());
                _catalog.SetOpenPools(_openPools != null && _openPools.Length > 0 ? _openPools : new[] { 1 });
            }
            else
            {
                _catalog.SetSlotTiers(BuildDemoSlotTiers());
                _catalog.SetOpenPools(new[] { 1 });
            }

            // Records the pools just set as the set ResetPoolsToStarting returns to.
            _catalog.RememberStartingOpenPools();
            Debug.Log(
                $"[SpecialOrders] Каталог: {_catalog.Defs.Count} заказов, {_catalog.Customers.Count} заказчиков, пулы [{FormatOpenPools()}] "
                + $"(старт [{FormatPools(_catalog.StartingOpenPools)}], {(_exclusivePoolSwitchOnChainAdvance ? "switch" : "unlock")} по цепочке)",
                this);
        }

        /// <summary>
        /// Remove-then-add leaves exactly one handler when subscribing and none when unsubscribing;
        /// with no prestige yet, the later call from Start binds it.
        /// </summary>
        private void BindPrestige(bool subscribe)
        {
            if (_prestige == null && _gameManager != null)
                _prestige = _gameManager.Prestige;
            if (_prestige == null)
                return;
            _prestige.PointsChanged -= OnPrestigeChanged;
            if (subscribe)
                _prestige.PointsChanged += OnPrestigeChanged;
        }

        /// <summary>
        /// A prestige change can alter the slot count, but new slots are only filled at the next
        /// day phase.
        /// </summary>
        private void OnPrestigeChanged(int _)
        {
            if (!_started)
                return;
            if (RefreshSlotCountFromPrestige())
                Changed?.Invoke();
        }

        /// <returns>true если число слотов изменилось.</returns>
        private bool RefreshSlotCountFromPrestige()
        {
            var score = _prestige != null ? _prestige.Points : 0;
            var resolved = _catalog.ResolveSlotCount(score, _slotCount);
            if (resolved == _resolvedSlotCount)
                return false;
            _resolvedSlotCount = resolved;
            Debug.Log($"[SpecialOrders] Слоты по ОП ({score}): {_resolvedSlotCount}", this);
            return true;
        }

        /// <summary>
        /// Same remove-then-add pattern as BindPrestige, for the clock's phase hint.
        /// </summary>
        private void BindClock(bool subscribe)
        {
            if (_worldClock == null)
                _worldClock = WorldClock.Resolve();
            if (_worldClock == null)
                return;
            _worldClock.PhaseHintChanged -= OnPhaseHintChanged;
            if (subscribe)
                _worldClock.PhaseHintChanged += OnPhaseHintChanged;
        }

        /// <summary>
        /// Only the start of the day phase refills slots; Changed is raised even when nothing was
        /// spawned.
        /// </summary>
        private void OnPhaseHintChanged(DayPhase phase)
        {
            if (!_started || phase != DayPhase.Day)
                return;
            RefreshSlotCountFromPrestige();
            TryFillIfUnlocked();
            Changed?.Invoke();
        }

        /// <summary>
        /// The tutorial's SuppressUpkeep flag and the first-orders day both block random orders;
        /// with _firstOrdersDay 2, day 1 returns without spawning.
        /// </summary>
        private void TryFillIfUnlocked()
        {
            if (LabTutorialProgress.SuppressUpkeep)
                return;
            var day = _worldClock != null ? _worldClock.DayNumber : 1;
            if (day < Mathf.Max(1, _firstOrdersDay))
                return;
            FillFreeSlots();
        }

        /// <summary>
        /// Repeats the day check so it holds even when called on its own.
        /// </summary>
        private void FillFreeSlots()
        {
            var day = _worldClock != null ? _worldClock.DayNumber : 1;
            if (day < Mathf.Max(1, _firstOrdersDay))
                return;
            RefreshSlotCountFromPrestige();
            var free = FreeSlotCount;
            if (free <= 0)
                return;

            var score = _prestige != null ? _prestige.Points : 0;
            // Definition ids are compared ordinally and customer keys ignoring case; the key is
            // the customer id, or its display name when the id is blank.
            var occupiedDefIds = new HashSet<string>(StringComparer.Ordinal);
            var occupiedCustomerKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < _active.Count; i++)
            {
                var existing = _active[i];
                if (existing == null)
                    continue;
                if (!string.IsNullOrEmpty(existing.DefId))
                    occupiedDefIds.Add(existing.DefId);
                var key = existing.Customer != null && !string.IsNullOrWhiteSpace(existing.Customer.Id)
                    ? existing.Customer.Id
                    : existing.Customer?.DisplayName;
                if (!string.IsNullOrWhiteSpace(key))
                    occupiedCustomerKeys.Add(key);
            }

            var spawned = 0;
            var spawnedNames = new List<string>();
            // Eligibility is collected again each pass because the occupied sets grow; three free
            // slots with two eligible definitions for different customers spawn two orders and
            // stop.
            while (spawned < free)
            {
                var eligible = _catalog.CollectEligible(occupiedDefIds, occupiedCustomerKeys, score, day);
                if (eligible.Count == 0)
                    break;

                var def = _catalog.PickWeighted(eligible);
                var order = InstantiateFromDef(def);
                // A null order stops filling for this pass so the loop cannot spin on the same
                // definition.
                if (order == null)
                    break;

                _active.Add(order);
                RegisterOrderProcess(order);
                occupiedDefIds.Add(def.Id);
                // The spawn day is stored in the catalog state, which is saved through
                // CustomerLastSpawnDays.
                var customerKey = _catalog.ResolveCustomerKey(def, null);
                if (!string.IsNullOrWhiteSpace(customerKey))
                {
                    occupiedCustomerKeys.Add(customerKey);
                    _catalog.MarkCustomerSpawned(customerKey, day);
                }

                spawned++;
                if (order.Customer != null && !string.IsNullOrWhiteSpace(order.Customer.DisplayName))
                    spawnedNames.Add(order.Customer.DisplayName);
                Debug.Log(
                    $"[SpecialOrders] Выдача: «{order.Customer.DisplayName}» def={def.Id} пул={def.Pool}"
                    + (def.HasChain ? $" цепочка={def.ChainId}#{def.ChainStep}" : ""), this);
            }

            if (spawned > 0)
                NotifyOrdersArrived(spawnedNames);
        }

        /// <summary>
        /// An empty list shows nothing; with no toast the count is only logged.
        /// </summary>
        private void NotifyOrdersArrived(List<string> customerNames)
        {
            if (customerNames == null || customerNames.Count == 0)
                return;
            if (_toast == null)
                _toast = FindFirstObjectByType<LabResearchToast>();
            if (_toast != null)
            {
                _toast.ShowSpecialOrdersArrived(customerNames);
                return;
            }

            Debug.LogWarning($"[SpecialOrders] Нет LabResearchToast — пришло заказов: {customerNames.Count}", this);
        }

        /// <summary>
        /// Turns a definition into a runtime order with fresh positions. Experimental definitions,
        /// or a single unresolved position, get one unresolved position; otherwise each defined
        /// position is copied, null entries skipped, a missing monster guessed from its label and
        /// Required raised to at least 1, so 0 becomes 1.
        /// </summary>
        private SpecialOrderRuntime InstantiateFromDef(SpecialOrderDef def)
        {
            if (def == null)
                return null;

            var zombie = _demoZombie;
            var skeleton = _demoSkeleton;
            ResolveDemoMonsters(ref zombie, ref skeleton);

            var positions = new List<SpecialOrderPosition>();
            if (def.Type == SpecialOrderType.Experimental
                || (def.Positions != null && def.Positions.Length == 1 && def.Positions[0] != null && def.Positions[0].Unresolved))
            {
                positions.Add(SpecialOrderPosition.CreateUnresolved());
            }
            else if (def.Positions != null && def.Positions.Length > 0)
            {
                for (var i = 0; i < def.Positions.Length; i++)
                {
                    var pdef = def.Positions[i];
                    if (pdef == null)
                        continue;
                    if (pdef.Unresolved)
                    {
                        positions.Add(SpecialOrderPosition.CreateUnresolved());
                        continue;
                    }

                    var monster = pdef.Monster;
                    if (monster == null)
                        monster = GuessMonster(pdef.DisplayLabel, zombie, skeleton);

                    var label = string.IsNullOrWhiteSpace(pdef.DisplayLabel)
                        ? (monster != null ? monster.DisplayName : "Монстр")
                        : pdef.DisplayLabel;
                    positions.Add(new SpecialOrderPosition(monster, label, Mathf.Max(1, pdef.Required)));
                }
            }

            // A definition that yields no positions still gets one: unresolved for experimental,
            // else two of the resolved zombie, or two with no monster and a default label.
            if (positions.Count == 0)
            {
                if (def.Type == SpecialOrderType.Experimental)
                    positions.Add(SpecialOrderPosition.CreateUnresolved());
                else if (zombie != null)
                    positions.Add(new SpecialOrderPosition(zombie, zombie.DisplayName, 2));
                else
                    positions.Add(new SpecialOrderPosition(null, "Обычный зомби", 2));
            }

            var customer = BuildCustomerInfo(def);
            // The serial is incremented before use, so the first order of "val-research-1" gets id
            // "val-research-1-1" and queue index 1.
            _spawnSerial++;
            return new SpecialOrderRuntime(
                $"{def.Id}-{_spawnSerial}",
                customer,
                def.Type,
                def.FlavorText,
                def.RewardMoney,
                def.DurationDays,
                positions,
                def.Id,
                def.Pool,
                def.HasChain ? def.ChainId : null,
                def.HasChain ? def.ChainStep : 0,
                def.FailPrestigePenalty,
                def.RewardPrestige,
                string.IsNullOrWhiteSpace(def.SuccessReportOverride) ? null : def.SuccessReportOverride,
                string.IsNullOrWhiteSpace(def.FailReportOverride) ? null : def.FailReportOverride,
                _spawnSerial);
        }

        /// <summary>
        /// A catalog customer is copied with icon, description and reports; without one, name,
        /// portrait hint and id come from the definition and the rest stay null.
        /// </summary>
        private SpecialOrderCustomerInfo BuildCustomerInfo(SpecialOrderDef def)
        {
            var customer = _catalog.ResolveCustomer(def);
            if (customer != null)
            {
                return new SpecialOrderCustomerInfo(
                    customer.DisplayName,
                    customer.PortraitHint,
                    customer.Id,
                    customer.Icon,
                    customer.Description,
                    customer.SuccessReport,
                    customer.FailReport);
            }

            return new SpecialOrderCustomerInfo(def.CustomerName, def.PortraitHint, def.CustomerId, null, null, null, null);
        }

        /// <summary>
        /// A blank label prefers the zombie; a skeleton word in the label picks the skeleton, a
        /// zombie word the zombie, anything else the zombie. Each choice falls back to the other
        /// monster when its own is null.
        /// </summary>
        private static MonsterData GuessMonster(string label, MonsterData zombie, MonsterData skeleton)
        {
            if (string.IsNullOrWhiteSpace(label))
                return zombie ?? skeleton;

            if (label.IndexOf("скелет", StringComparison.OrdinalIgnoreCase) >= 0)
                return skeleton ?? zombie;
            if (label.IndexOf("зомб", StringComparison.OrdinalIgnoreCase) >= 0)
                return zombie ?? skeleton;

            return zombie ?? skeleton;
        }

        /// <summary>
        /// Walks backwards because FailOrder removes the order from the list being iterated.
        /// </summary>
        private bool FailExpiredOrders()
        {
            var changed = false;
            for (var i = _active.Count - 1; i >= 0; i--)
            {
                var order = _active[i];
                if (order == null || !order.IsExpired)
                    continue;

                FailOrder(order, "просрочка");
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Reserved monsters go back to the warehouse before anything else, then the penalty is
        /// applied and the catalog told of the failure. Cleanup and events follow the same order as
        /// in TryDeliver.
        /// </summary>
        private void FailOrder(SpecialOrderRuntime order, string reason)
        {
            if (order == null)
                return;

            ReturnPocketToWarehouse(order);
            var lostOp = ApplyFailPrestigePenalty(order);

            _catalog.NotifyFailed(order.DefId);
            _deadlineWarnedIds.Remove(order.Id);
            UnregisterOrderProcess(order);
            _active.Remove(order);
            RefreshSlotCountFromPrestige();
            if (_toast == null)
                _toast = FindFirstObjectByType<LabResearchToast>();
            _toast?.ShowSpecialOrderFailed(order.FailReport);
            Debug.Log(
                $"[SpecialOrders] Провал «{order.Customer.DisplayName}» def={order.DefId} ({reason}): награда 0"
                + (lostOp > 0 ? $", −{lostOp} ОП." : "."), this);
            OrderFailed?.Invoke(order);
            Changed?.Invoke();
        }

        /// <returns>Фактически списано ОП.</returns>
        private int ApplyFailPrestigePenalty(SpecialOrderRuntime order)
        {
            var penalty = order != null ? order.FailPrestigePenalty : 0;
            if (penalty <= 0)
                return 0;

            if (_prestige == null && _gameManager != null)
                _prestige = _gameManager.Prestige;
            if (_prestige == null)
            {
                Debug.LogWarning("[SpecialOrders] Prestige недоступен — штраф ОП не списан.", this);
                return 0;
            }

            var before = _prestige.Points;
            _prestige.Lose(penalty);
            return Math.Max(0, before - _prestige.Points);
        }

        /// <summary>
        /// HashSet.Add returning false means this order was already warned; orders with a blank id
        /// are never warned.
        /// </summary>
        private void NotifyDeadlineSoon(SpecialOrderRuntime order)
        {
            if (order == null || string.IsNullOrEmpty(order.Id))
                return;
            if (!_deadlineWarnedIds.Add(order.Id))
                return;

            var customer = order.Customer != null ? order.Customer.DisplayName : null;
            if (_toast == null)
                _toast = FindFirstObjectByType<LabResearchToast>();
            if (_toast != null)
            {
                _toast.ShowSpecialOrderDeadlineSoon(customer);
                return;
            }

            Debug.LogWarning(
                $"[SpecialOrders] Нет LabResearchToast — «Особый заказ скоро закончится: {customer ?? "заказчик"}»",
                this);
        }

        /// <summary>
        /// For each position with a monster and a positive reservation, the reservation is cleared
        /// first, then as many as fit are stocked and the rest counted as lost. Reserved 5 with 3
        /// free warehouse slots stocks 3 and reports "label × 2"; if TryAddStock refuses, all 5 are
        /// lost.
        /// </summary>
        private void ReturnPocketToWarehouse(SpecialOrderRuntime order)
        {
            if (order == null || _warehouse == null)
                return;

            var dropped = new List<string>();
            for (var i = 0; i < order.Positions.Count; i++)
            {
                var pos = order.Positions[i];
                if (pos == null || pos.Monster == null || pos.Reserved <= 0)
                    continue;

                var stored = pos.Reserved;
                pos.SetReserved(0);
                var freeSlots = Mathf.Min(stored, _warehouse.FreeSlots);
                var added = freeSlots > 0 && _warehouse.TryAddStock(pos.Monster, freeSlots) ? freeSlots : 0;
                var lost = stored - added;
                if (lost > 0)
                    dropped.Add($"{pos.DisplayLabel} × {lost}");
            }

            if (dropped.Count > 0)
            {
                var msg = "На складе не хватило места. Уничтожено: " + string.Join(", ", dropped);
                if (_toast == null)
                    _toast = FindFirstObjectByType<LabResearchToast>();
                if (_toast != null)
                    _toast.ShowMessage(msg);
                else
                    Debug.LogWarning($"[SpecialOrders] {msg}", this);
            }
        }

        /// <summary>
        /// Subscribes first, then registers a process for every active order, covering orders
        /// spawned while logistics was unavailable.
        /// </summary>
        private void ConnectLogistics()
        {
            if (_logistics != null)
                return;

            if (_gameManager == null)
                _gameManager = FindFirstObjectByType<GameManager>();
            _logistics = _gameManager != null ? _gameManager.WarehouseLogisticsService : null;
            if (_logistics == null)
                return;

            _logistics.Changed += OnLogisticsChanged;
            _logistics.ProcessCompleted += OnLogisticsProcessCompleted;
            for (var i = 0; i < _active.Count; i++)
                RegisterOrderProcess(_active[i]);
        }

        /// <summary>
        /// Clears the map even when logistics was never found, so a later connect starts fresh.
        /// </summary>
        private void DisconnectLogistics()
        {
            if (_logistics != null)
            {
                _logistics.Changed -= OnLogisticsChanged;
                _logistics.ProcessCompleted -= OnLogisticsProcessCompleted;
                foreach (var process in _processes.Values)
                    _logistics.TryUnregisterProcess(process);
            }

            _processes.Clear();
            _logistics = null;
        }

        /// <summary>
        /// Only connected, not fully complete orders with no existing entry get a process; the map
        /// entry is added only when logistics accepts it. CanProduceMonster is handed to the
        /// process as its check.
        /// </summary>
        private void RegisterOrderProcess(SpecialOrderRuntime order)
        {
            if (_logistics == null || _warehouse == null || order == null || order.IsFullyComplete)
                return;
            if (_processes.ContainsKey(order))
                return;

            var process = new SpecialOrderWarehouseProcess(order, _warehouse, CanProduceMonster);
            if (_logistics.TryRegisterProcess(process))
                _processes.Add(order, process);
        }

        /// <summary>
        /// Removing from the map first makes a repeated call a no-op.
        /// </summary>
        private void UnregisterOrderProcess(SpecialOrderRuntime order)
        {
            if (order == null || !_processes.Remove(order, out var process))
                return;
            _logistics?.TryUnregisterProcess(process);
        }

        private void OnLogisticsChanged()
        {
            Changed?.Invoke();
        }

        /// <summary>
        /// Ignores other process types and stale processes that are no longer the one mapped to
        /// their order. The map entry is removed without unregistering, and the order stays active
        /// until delivered or failed.
        /// </summary>
        private void OnLogisticsProcessCompleted(IWarehouseProcess process)
        {
            if (process is not SpecialOrderWarehouseProcess orderProcess)
                return;

            var order = orderProcess.Order;
            if (!_processes.TryGetValue(order, out var registered) || !ReferenceEquals(registered, orderProcess))
                return;

            _processes.Remove(order);
            Changed?.Invoke();
        }

        /// <summary>
        /// Without a registry any non-null monster counts as producible.
        /// </summary>
        private bool CanProduceMonster(MonsterData monster)
        {
            return monster != null && (_unlockRegistry == null || _unlockRegistry.IsUnlocked(monster));
        }

        /// <summary>
        /// Three demo customers whose ids match the CustomerId values used by BuildDemoDefs; the
        /// third requires 20 prestige.
        /// </summary>
        private static List<SpecialOrderCustomerDef> BuildDemoCustomers()
        {
            return new List<SpecialOrderCustomerDef>
            {
                new()
                {
                    Id = "morningstar",
                    DisplayName = "ЛЕДИ МОРНИНГСТАР",
                    Description = "Экстравагантный клиент вспышек и полевых испытаний.",
                    PortraitHint = "LM",
                    RequiredPrestige = 0,
                    SpawnWeight = 3,
                    MinDaysBetweenOrders = 0,
                    AllowsResearch = true,
                    AllowsExperimental = true,
                    SuccessReport = "Морнингстар довольна. Контракт закрыт.",
                    FailReport = "Морнингстар разъярена. Репутация подпорчена."
                },
                new()
                {
                    Id = "valentine",
                    DisplayName = "ДОКТОР ВАЛЕНТАЙН",
                    Description = "Исследователь, платит хорошо за точные партии.",
                    PortraitHint = "DV",
                    RequiredPrestige = 0,
                    SpawnWeight = 2,
                    MinDaysBetweenOrders = 1,
                    AllowsResearch = true,
                    AllowsExperimental = false,
                    SuccessReport = "Валентайн принял партию. Данные записаны.",
                    FailReport = "Валентайн отменил приёмку. Срок сорван."
                },
                new()
                {
                    Id = "crow",
                    DisplayName = "БАРОН КРОУ",
                    Description = "Статусный заказчик ночных патрулей. Открывается по ОП.",
                    PortraitHint = "BK",
                    RequiredPrestige = 20,
                    SpawnWeight = 2,
                    MinDaysBetweenOrders = 2,
                    AllowsResearch = true,
                    AllowsExperimental = false,
                    SuccessReport = "Кроу кивает. Патруль укомплектован.",
                    FailReport = "Кроу молчит. Это хуже крика."
                }
            };
        }

        /// <summary>
        /// Demo tier data: thresholds 0, 25 and 60 paired with 2, 3 and 4 slots.
        /// </summary>
        private static List<SpecialOrderSlotTier> BuildDemoSlotTiers()
        {
            return new List<SpecialOrderSlotTier>
            {
                new() { RequiredPrestige = 0, SlotCount = 2 },
                new() { RequiredPrestige = 25, SlotCount = 3 },
                new() { RequiredPrestige = 60, SlotCount = 4 }
            };
        }

        /// <summary>
        /// Demo definitions: a three-step chain spread over pools 1 to 3, with steps 2 and 3
        /// disabled, plus a research order in pool 1 and one in pool 2. Monsters are resolved once
        /// here; positions left without a monster are guessed again from their label in
        /// InstantiateFromDef.
        /// </summary>
        private List<SpecialOrderDef> BuildDemoDefs()
        {
            var zombie = _demoZombie;
            var skeleton = _demoSkeleton;
            ResolveDemoMonsters(ref zombie, ref skeleton);

            return new List<SpecialOrderDef>
            {
                new()
                {
                    Id = "ms-chain-1",
                    CustomerId = "morningstar",
                    CustomerName = "ЛЕДИ МОРНИНГСТАР",
                    PortraitHint = "LM",
                    Type = SpecialOrderType.Experimental,
                    Pool = 1,
                    IsChain = true,
                    ChainId = "morningstar",
                    ChainStep = 1,
                    Enabled = true,
                    FlavorText = "Мне нужен не просто мертвец. Он должен пережить вспышку и продолжить идти",
                    RewardMoney = 350,
                    RewardPrestige = 4,
                    FailPrestigePenalty = 8,
                    DurationDays = _demoExperimentalDays,
                    Positions = new[] { new SpecialOrderPositionDef { Unresolved = true, Required = 1 } }
                },
                new()
                {
                    Id = "val-research-1",
                    CustomerId = "valentine",
                    CustomerName = "ДОКТОР ВАЛЕНТАЙН",
                    PortraitHint = "DV",
                    Type = SpecialOrderType.Research,
                    Pool = 1,
                    IsChain = false,
                    Enabled = true,
                    FlavorText = "Доставьте партию для полевых испытаний.",
                    RewardMoney = 520,
                    RewardPrestige = 5,
                    FailPrestigePenalty = 5,
                    DurationDays = _demoResearchDays,
                    Positions = BuildResearchPositions(zombie, skeleton, 2, 2)
                },
                new()
                {
                    Id = "ms-chain-2",
                    CustomerId = "morningstar",
                    CustomerName = "ЛЕДИ МОРНИНГСТАР",
                    PortraitHint = "LM",
                    Type = SpecialOrderType.Research,
                    Pool = 2,
                    IsChain = true,
                    ChainId = "morningstar",
                    ChainStep = 2,
                    Enabled = false,
                    FlavorText = "Тот вид сработал. Теперь партия для полевых вспышек.",
                    RewardMoney = 640,
                    RewardPrestige = 8,
                    FailPrestigePenalty = 10,
                    DurationDays = _demoResearchDays,
                    Positions = BuildResearchPositions(zombie, null, 3, 0)
                },
                new()
                {
                    Id = "crow-patrol-1",
                    CustomerId = "crow",
                    CustomerName = "БАРОН КРОУ",
                    PortraitHint = "BK",
                    Type = SpecialOrderType.Research,
                    Pool = 2,
                    IsChain = false,
                    Enabled = true,
                    FlavorText = "Нужна партия для ночного патруля. Без сюрпризов.",
                    RewardMoney = 280,
                    RewardPrestige = 6,
                    FailPrestigePenalty = 5,
                    DurationDays = _demoResearchDays,
                    Positions = BuildResearchPositions(zombie, null, 3, 0)
                },
                new()
                {
                    Id = "ms-chain-3",
                    CustomerId = "morningstar",
                    CustomerName = "ЛЕДИ МОРНИНГСТАР",
                    PortraitHint = "LM",
                    Type = SpecialOrderType.Research,
                    Pool = 3,
                    IsChain = true,
                    ChainId = "morningstar",
                    ChainStep = 3,
                    Enabled = false,
                    FlavorText = "Финал. Мне нужна смешанная партия — и без опозданий.",
                    RewardMoney = 900,
                    RewardPrestige = 12,
                    FailPrestigePenalty = 15,
                    DurationDays = _demoResearchDays,
                    Positions = BuildResearchPositions(zombie, skeleton, 2, 2)
                }
            };
        }

        /// <summary>
        /// Adds a zombie position and a skeleton position only for counts above zero; with both
        /// zero, a single unnamed two-monster zombie position is returned.
        /// </summary>
        private static SpecialOrderPositionDef[] BuildResearchPositions(
            MonsterData zombie,
            MonsterData skeleton,
            int zombieCount,
            int skeletonCount)
        {
            var list = new List<SpecialOrderPositionDef>();
            if (zombieCount > 0)
            {
                list.Add(new SpecialOrderPositionDef
                {
                    Monster = zombie,
                    DisplayLabel = zombie != null ? zombie.DisplayName : "Обычный зомби",
                    Required = zombieCount
                });
            }

            if (skeletonCount > 0)
            {
                list.Add(new SpecialOrderPositionDef
                {
                    Monster = skeleton,
                    DisplayLabel = skeleton != null ? skeleton.DisplayName : "Скелет",
                    Required = skeletonCount
                });
            }

            if (list.Count == 0)
            {
                list.Add(new SpecialOrderPositionDef { DisplayLabel = "Обычный зомби", Required = 2 });
            }

            return list.ToArray();
        }

        /// <summary>
        /// Fills only the slots still empty, first from unlocked monsters, then from warehouse
        /// stock, so assigned serialized monsters keep priority.
        /// </summary>
        private void ResolveDemoMonsters(ref MonsterData zombie, ref MonsterData skeleton)
        {
            if (_unlockRegistry == null)
                _unlockRegistry = FindFirstObjectByType<LabMonsterUnlockRegistry>();

            if (_unlockRegistry != null)
            {
                foreach (var m in _unlockRegistry.GetUnlocked())
                    AssignByName(m, ref zombie, ref skeleton);
            }

            if (_warehouse == null)
                return;

            var stocked = _warehouse.GetMonstersWithStock();
            foreach (var m in stocked)
                AssignByName(m, ref zombie, ref skeleton);
        }

        /// <summary>
        /// Name matches come first; otherwise any monster fills an empty zombie slot, and a later
        /// different monster fills the skeleton slot. A non-matching monster followed by a skeleton
        /// yields that monster as zombie and the skeleton as skeleton.
        /// </summary>
        private static void AssignByName(MonsterData monster, ref MonsterData zombie, ref MonsterData skeleton)
        {
            if (monster == null)
                return;

            // Falls back to the asset name when DisplayName is null.
            var name = monster.DisplayName ?? monster.name;
            if (zombie == null && name.IndexOf("зомб", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                zombie = monster;
                return;
            }

            if (skeleton == null && name.IndexOf("скелет", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                skeleton = monster;
                return;
            }

            if (zombie == null)
            {
                zombie = monster;
                return;
            }

            if (skeleton == null && monster != zombie)
                skeleton = monster;
        }

        private string FormatOpenPools()
        {
            return FormatPools(_catalog.OpenPools);
        }

        /// <summary>
        /// Sorts a copy, so pools {3, 1} print as "1, 3"; null or empty input gives an empty
        /// string.
        /// </summary>
        private static string FormatPools(IEnumerable<int> pools)
        {
            var sorted = new List<int>();
            if (pools != null)
            {
                foreach (var p in pools)
                    sorted.Add(p);
            }

            sorted.Sort();
            return string.Join(", ", sorted);
        }
    }
}
