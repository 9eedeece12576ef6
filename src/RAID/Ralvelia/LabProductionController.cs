/*
 * Runs lab production in two stages. First a warehouse logistics process brings donor monsters
 * from stock to the lab. Then a coroutine advances research by game time and adds one result
 * monster to the warehouse. StartProductionIfPossible works out costs and duration and registers a
 * SelectionWarehouseProcess; its progress callback updates the delivered counts, and the logistics
 * ProcessCompleted event starts RunResearch. If the warehouse refuses the result, it is held as
 * pending and retried on the warehouse StockChanged event and on a timed poll in Update. Phase is
 * derived from the pending result, IsRunning and the delivery process, and TryRestoreState can
 * rebuild any phase from saved values.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Landenia;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Координатор производства в лаборатории: складист доставляет доноров со склада,
    /// затем идёт исследование нового монстра, результат кладётся на склад.
    /// Стоимость донора и длительность исследования — из каталога,
    /// фоллбек — Inspector-поля ниже.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LabProductionController : MonoBehaviour
    {
        /// <summary>
        /// Supplies donor stock and takes the finished monster. When left empty it is found by type
        /// in Awake and again, lazily, wherever it is needed.
        /// </summary>
        [Header("Warehouse")]
        [SerializeField] private LabMonsterWarehouse _warehouse;

        /// <summary>
        /// Each completed result is passed to Unlock in CompleteResearchSuccess; the registry is
        /// looked up again there if still missing.
        /// </summary>
        [Header("Unlocked")]
        [SerializeField] private LabMonsterUnlockRegistry _unlockRegistry;

        /// <summary>
        /// Gives the donor cost per monster and the research duration per result. The fallback
        /// fields below are read only when no catalog object exists at all.
        /// </summary>
        [Header("Catalog")]
        [SerializeField] private LabMonsterGeneCatalog _geneCatalog;

        [Header("UI")]
        [SerializeField] private Text _sourceDeliveredText;
        /// <summary>
        /// Both texts show "delivered/required", with required shown as at least 1, so an idle lab
        /// reads "0/1".
        /// </summary>
        [SerializeField] private Text _antipodeDeliveredText;
        /// <summary>
        /// Hidden during donor delivery and shown from the start of research until the result is
        /// stored; its value runs from 0 to 1.
        /// </summary>
        [SerializeField] private Slider _progressSlider;
        /// <summary>
        /// Receives every message and the completion notice; it is looked up lazily by Notify and
        /// NotifyResearchCompleted if missing.
        /// </summary>
        [SerializeField] private LabResearchToast _researchToast;

        /// <summary>
        /// With a catalog present, a zero cost from it is raised to 1 by ResolveDonorCost and this
        /// field is not consulted.
        /// </summary>
        [Header("Fallback (если у монстра в каталоге 0)")]
        [SerializeField] private int _fallbackDonorCost = 3;

        /// <summary>
        /// Clamped to at least 0.1 by ResolveResearchDuration.
        /// </summary>
        [Tooltip("Длительность исследования в ИГРОВЫХ секундах. Игровые сутки = 86400.")]
        [SerializeField] private float _fallbackResearchGameSeconds = 86400f;

        /// <summary>
        /// Update clamps this interval to at least 0.1 and measures it with Time.deltaTime. The
        /// polling only runs while a result is pending.
        /// </summary>
        [Header("Material")]
        [Tooltip("Пока результат ждёт место на складе — как часто проверять. Реальные секунды, не игровые.")]
        [SerializeField] private float _pendingWarehousePollSeconds = 0.75f;

        /// <summary>
        /// Handle of the RunResearch coroutine; it is non-null only while research is counting, and
        /// StopRunningRoutine clears it.
        /// </summary>
        private Coroutine _routine;
        /// <summary>
        /// The selection that started or restored production. It is told to refresh its UI on
        /// progress and to reset or unlock when production ends.
        /// </summary>
        private LabSelectionController _selection;
        private GameManager _gameManager;
        /// <summary>
        /// Subscribed to ProcessCompleted by ConnectLogistics; DisconnectLogistics unsubscribes and
        /// clears it.
        /// </summary>
        private WarehouseLogisticsService _logistics;
        /// <summary>
        /// Whether this is non-null while running is what separates DeliveringDonors from
        /// Researching in Phase. It is cleared on completion, cancel and abort.
        /// </summary>
        private SelectionWarehouseProcess _deliveryProcess;
        /// <summary>
        /// Source of queue indexes for new delivery processes. A restore raises it to at least the
        /// restored index: with serial 3 and restored index 7 it becomes 7, so the next new process
        /// gets 8.
        /// </summary>
        private int _deliveryProcessSerial;
        private MonsterData _activeSource;
        private MonsterData _activeAntipode;
        private MonsterData _predictedResult;
        private string _sourceGene;
        private string _antipodeGene;
        /// <summary>
        /// Both counts come from ResolveDonorCost and are therefore at least 1 after a start.
        /// </summary>
        private int _requiredSource;
        private int _requiredAntipode;
        /// <summary>
        /// Both values are game seconds. Elapsed is kept up to date each frame, so
        /// RemainingResearchSeconds can be saved and passed back to TryRestoreState.
        /// </summary>
        private float _researchDuration;
        private float _researchElapsedSeconds;
        /// <summary>
        /// Set by the delivery progress callback and zeroed by ResetProgressUi and RefundDelivered.
        /// </summary>
        private int _deliveredSource;
        private int _deliveredAntipode;
        /// <summary>
        /// Finished result that the warehouse could not take yet. While it is set, Phase reports
        /// PendingWarehouseDelivery and IsBusy stays true.
        /// </summary>
        private MonsterData _pendingWarehouseDelivery;
        /// <summary>
        /// Accumulates Time.deltaTime between pending-delivery retries in Update.
        /// </summary>
        private float _pendingPollTimer;
        /// <summary>
        /// Ensures StockChanged is subscribed only once; it is reset in UnsubscribeWarehouse.
        /// </summary>
        private bool _warehouseSubscribed;

        /// <summary>True пока идёт доставка или исследование.</summary>
        public bool IsRunning { get; private set; }

        /// <summary>Происходит при успешном запуске производства.</summary>
        public event Action ProductionStarted;

        /// <summary>
        /// Checks run in order: a pending result wins, then not running means Idle, and otherwise
        /// an existing delivery process means donors are still travelling.
        /// </summary>
        public LabProductionPhase Phase
        {
            get
            {
                if (_pendingWarehouseDelivery != null)
                {
                    return LabProductionPhase.PendingWarehouseDelivery;
                }

                if (!IsRunning)
                {
                    return LabProductionPhase.Idle;
                }

                return _deliveryProcess != null
                    ? LabProductionPhase.DeliveringDonors
                    : LabProductionPhase.Researching;
            }
        }

        public MonsterData ActiveSource => _activeSource;

        public MonsterData ActiveAntipode => _activeAntipode;

        public MonsterData PredictedResult => _predictedResult;

        public string SourceGene => _sourceGene;

        public string AntipodeGene => _antipodeGene;

        public int RequiredSource => _requiredSource;

        public int RequiredAntipode => _requiredAntipode;

        public int DeliveredSource => _deliveredSource;

        public int DeliveredAntipode => _deliveredAntipode;

        public float ResearchDurationSeconds => _researchDuration;

        /// <summary>
        /// Zero outside research. For example, with duration 86400 and elapsed 86000 it returns
        /// 400.
        /// </summary>
        public float RemainingResearchSeconds =>
            Phase != LabProductionPhase.Researching
                ? 0f
                : Mathf.Max(0f, _researchDuration - _researchElapsedSeconds);

        public SelectionWarehouseProcess DeliveryProcess => _deliveryProcess;

        /// <summary>
        /// Stays true after research ends until the result finds warehouse space, which keeps
        /// IsBusy true as well.
        /// </summary>
        public bool HasPendingWarehouseDelivery => _pendingWarehouseDelivery != null;

        /// <summary>True пока идёт доставка, исследование или ждём склад — блокируй выбор в колбах.</summary>
        public bool IsBusy => IsRunning || HasPendingWarehouseDelivery;

        /// <summary>
        /// Fills any unassigned references by searching the scene; GameManager is always searched.
        /// The slider starts at 0 and hidden.
        /// </summary>
        private void Awake()
        {
            if (_warehouse == null)
            {
                _warehouse = FindFirstObjectByType<LabMonsterWarehouse>();
            }

            if (_unlockRegistry == null)
            {
                _unlockRegistry = FindFirstObjectByType<LabMonsterUnlockRegistry>();
            }

            if (_geneCatalog == null)
            {
                _geneCatalog = FindFirstObjectByType<LabMonsterGeneCatalog>();
            }

            if (_researchToast == null)
            {
                _researchToast = FindFirstObjectByType<LabResearchToast>();
            }

            _gameManager = FindFirstObjectByType<GameManager>();

            ResetProgressUi();
            SetProgressVisible(false);
        }

        /// <summary>
        /// Subscribes to stock changes and logistics, then retries a pending result right away
        /// instead of waiting for the first poll.
        /// </summary>
        private void OnEnable()
        {
            EnsureWarehouseSubscription();
            ConnectLogistics();
            TryFlushPendingWarehouseDelivery();
        }

        /// <summary>
        /// A running production is aborted with a refund and no message. A pending result is not
        /// cleared, so OnEnable retries it later.
        /// </summary>
        private void OnDisable()
        {
            UnsubscribeWarehouse();

            if (IsRunning)
            {
                AbortResearch(refund: true, notifyMessage: null);
            }
            else
            {
                StopRunningRoutine();
            }

            DisconnectLogistics();
        }

        /// <summary>
        /// Does nothing unless a result waits for space.
        /// </summary>
        private void Update()
        {
            if (_pendingWarehouseDelivery == null)
            {
                return;
            }

            // The 0.1 floor keeps a zero or negative setting from retrying on every frame.
            float interval = Mathf.Max(0.1f, _pendingWarehousePollSeconds);
            _pendingPollTimer += Time.deltaTime;
            if (_pendingPollTimer < interval)
            {
                return;
            }

            // Resets the timer before the attempt, so a failed retry waits a full interval again.
            _pendingPollTimer = 0f;
            TryFlushPendingWarehouseDelivery();
        }

        /// <summary>
        /// Returns false without starting anything if an argument or colb monster is missing, the
        /// lab is busy, no warehouse is found, or no stockman is working. Donor stock itself is not
        /// checked here; the delivery process waits for it.
        /// </summary>
        public bool StartProductionIfPossible(
            MonsterData predictedResult,
            ColbSelectable sourceColb,
            ColbSelectable antipodeColb,
            LabSelectionController selection)
        {
            if (predictedResult == null
                || sourceColb == null
                || antipodeColb == null
                || selection == null)
            {
                return false;
            }

            // A pending result counts as busy, so a new production cannot start until the previous
            // result is stored.
            if (IsBusy)
            {
                return false;
            }

            MonsterData source = sourceColb.AssignedMonster;
            MonsterData antipode = antipodeColb.AssignedMonster;
            if (source == null || antipode == null)
            {
                return false;
            }

            if (_warehouse == null)
            {
                _warehouse = FindFirstObjectByType<LabMonsterWarehouse>();
            }

            if (_warehouse == null)
            {
                return false;
            }

            if (_geneCatalog == null)
            {
                _geneCatalog = FindFirstObjectByType<LabMonsterGeneCatalog>();
            }

            // HasAvailableStockman needs GameManager's ShipmentRateService to report at least one
            // operational stockman.
            if (!HasAvailableStockman())
            {
                Notify("Нужен работающий складист: он возит доноров в колбы");
                return false;
            }

            _requiredSource = ResolveDonorCost(source);
            _requiredAntipode = ResolveDonorCost(antipode);
            _researchDuration = ResolveResearchDuration(predictedResult);
            _selection = selection;
            _activeSource = source;
            _activeAntipode = antipode;
            _predictedResult = predictedResult;
            _sourceGene = sourceColb.SelectedGene;
            _antipodeGene = antipodeColb.SelectedGene;
            // ResetProgressUi also zeroes the delivered counts, so UpdateCountsUi then shows
            // "0/required".
            _researchElapsedSeconds = 0f;
            ResetProgressUi();
            SetProgressVisible(false);
            UpdateCountsUi();
            // Set before the process exists, because OnLogisticsProcessCompleted starts research
            // only while IsRunning is true.
            IsRunning = true;
            // On failure the selection, monsters and genes are rolled back; the resolved counts
            // and duration remain until the next start.
            if (!StartDonorDelivery())
            {
                IsRunning = false;
                _selection = null;
                _activeSource = null;
                _activeAntipode = null;
                _predictedResult = null;
                _sourceGene = null;
                _antipodeGene = null;
                return false;
            }

            _selection?.RefreshPredictionUi();
            ProductionStarted?.Invoke();
            return true;
        }

        /// <summary>
        /// Returns empty outside DeliveringDonors. The first wording is used when the process
        /// reports that the stock cannot cover what is still needed; otherwise the second is shown.
        /// </summary>
        public string GetDeliveryWaitMessage()
        {
            if (Phase != LabProductionPhase.DeliveringDonors
                || _activeSource == null
                || _activeAntipode == null)
            {
                return string.Empty;
            }

            if (_deliveryProcess != null && !_deliveryProcess.HasFullRemainingStock)
            {
                // When both colbs hold the same monster the counts are summed. With costs 3 and 3
                // and 2 delivered so far, the text reads "2/6".
                if (_activeSource == _activeAntipode)
                {
                    int combinedDelivered = _deliveredSource + _deliveredAntipode;
                    int combinedRequired = Mathf.Max(1, _requiredSource) + Mathf.Max(1, _requiredAntipode);
                    return $"Ожидает монстров\n{DisplayName(_activeSource)} {combinedDelivered}/{combinedRequired}";
                }

                return "Ожидает монстров\n" +
                    $"{DisplayName(_activeSource)} {_deliveredSource}/{Mathf.Max(1, _requiredSource)}, " +
                    $"{DisplayName(_activeAntipode)} {_deliveredAntipode}/{Mathf.Max(1, _requiredAntipode)}";
            }

            if (_activeSource == _activeAntipode)
            {
                int combinedDelivered = _deliveredSource + _deliveredAntipode;
                int combinedRequired = Mathf.Max(1, _requiredSource) + Mathf.Max(1, _requiredAntipode);
                return $"Ждём доноров со склада\n{DisplayName(_activeSource)} {combinedDelivered}/{combinedRequired}";
            }

            return "Ждём доноров со склада\n" +
                $"{DisplayName(_activeSource)} {_deliveredSource}/{Mathf.Max(1, _requiredSource)}, " +
                $"{DisplayName(_activeAntipode)} {_deliveredAntipode}/{Mathf.Max(1, _requiredAntipode)}";
        }
        /// <summary>
        /// True only while donors are being delivered and the warehouse can take back what was
        /// already delivered. With nothing delivered it needs any free space; with 2+1 delivered it
        /// needs FreeSlots of at least 3.
        /// </summary>
        public bool CanCancelDelivery
        {
            get
            {
                if (HasPendingWarehouseDelivery
                    || Phase != LabProductionPhase.DeliveringDonors
                    || _deliveryProcess == null)
                {
                    return false;
                }

                if (_warehouse == null)
                {
                    _warehouse = FindFirstObjectByType<LabMonsterWarehouse>();
                }

                if (_warehouse == null)
                {
                    return false;
                }

                int refundedDonors = Mathf.Max(0, _deliveredSource)
                    + Mathf.Max(0, _deliveredAntipode);
                if (refundedDonors <= 0)
                {
                    return _warehouse.HasSpace;
                }

                return _warehouse.FreeSlots >= refundedDonors;
            }
        }

        /// <summary>
        /// Empty unless a result is waiting for warehouse space.
        /// </summary>
        public string GetPendingWarehouseWaitMessage()
        {
            if (Phase != LabProductionPhase.PendingWarehouseDelivery
                || _pendingWarehouseDelivery == null)
            {
                return string.Empty;
            }

            return "Склад полон — ждём место\n" + DisplayName(_pendingWarehouseDelivery);
        }

        /// <summary>
        /// Cancels the process first so no further progress callbacks change the counts, then
        /// returns delivered donors and clears the production.
        /// </summary>
        public bool TryCancelDelivery()
        {
            if (!CanCancelDelivery)
            {
                return false;
            }

            UnregisterDeliveryProcess();
            // Must run while _activeSource and _activeAntipode are still set, because they decide
            // which stock receives the donors.
            RefundDelivered();
            StopRunningRoutine();
            ResetProgressUi();
            SetProgressVisible(false);
            _activeSource = null;
            _activeAntipode = null;
            _predictedResult = null;
            _sourceGene = null;
            _antipodeGene = null;
            _requiredSource = 0;
            _requiredAntipode = 0;
            _researchElapsedSeconds = 0f;
            UpdateCountsUi();
            // The field is cleared before the callback, so the selection sees this controller
            // already free. The selection is unlocked here, unlike the reset used after research
            // ends.
            LabSelectionController selection = _selection;
            _selection = null;
            selection?.UnlockAfterDeliveryCancel();
            Notify("Селекция отменена");
            return true;
        }

        /// <summary>
        /// Looks up GameManager lazily; a missing manager or rate service counts as no stockman.
        /// </summary>
        public bool HasAvailableStockman()
        {
            if (_gameManager == null)
            {
                _gameManager = FindFirstObjectByType<GameManager>();
            }

            ShipmentRateService rates = _gameManager != null
                ? _gameManager.ShipmentRateService
                : null;
            return rates != null && rates.GetOperationalStockmanCount() > 0;
        }

        /// <summary>
        /// Rebuilds a saved phase. State is cleared first, so any false return leaves the
        /// controller Idle; Idle itself succeeds immediately.
        /// </summary>
        public bool TryRestoreState(
            LabProductionPhase phase,
            MonsterData source,
            string sourceGene,
            MonsterData antipode,
            string antipodeGene,
            MonsterData result,
            int requiredSource,
            int requiredAntipode,
            int deliveredSource,
            int deliveredAntipode,
            float researchDurationSeconds,
            float remainingResearchSeconds,
            string deliveryProcessId,
            long deliveryQueueIndex,
            LabSelectionController selection)
        {
            if (!Enum.IsDefined(typeof(LabProductionPhase), phase))
            {
                return false;
            }

            ClearStateForRestore();

            if (phase == LabProductionPhase.Idle)
            {
                return true;
            }

            // Every non-Idle phase needs all monsters, genes and the selection, positive required
            // counts, delivered counts within 0..required, and a finite positive duration.
            if (source == null
                || antipode == null
                || result == null
                || selection == null
                || string.IsNullOrWhiteSpace(sourceGene)
                || string.IsNullOrWhiteSpace(antipodeGene)
                || requiredSource <= 0
                || requiredAntipode <= 0
                || deliveredSource < 0
                || deliveredSource > requiredSource
                || deliveredAntipode < 0
                || deliveredAntipode > requiredAntipode
                || float.IsNaN(researchDurationSeconds)
                || float.IsInfinity(researchDurationSeconds)
                || researchDurationSeconds <= 0f)
            {
                return false;
            }

            // The selection must accept the same monsters, genes and result, or the restore stops
            // here.
            if (!selection.TryRestoreProductionSelection(
                source,
                sourceGene,
                antipode,
                antipodeGene,
                result))
            {
                return false;
            }

            _selection = selection;
            _activeSource = source;
            _activeAntipode = antipode;
            _predictedResult = result;
            _sourceGene = sourceGene;
            _antipodeGene = antipodeGene;
            _requiredSource = requiredSource;
            _requiredAntipode = requiredAntipode;
            _deliveredSource = deliveredSource;
            _deliveredAntipode = deliveredAntipode;
            _researchDuration = researchDurationSeconds;
            _researchElapsedSeconds = 0f;
            UpdateCountsUi();
            // Subscribing here lets a restored pending result be retried when stock changes.
            EnsureWarehouseSubscription();

            switch (phase)
            {
                // Needs a saved process id, a non-negative queue index and at least one side still
                // short. The process is recreated with the saved id, index and counts.
                case LabProductionPhase.DeliveringDonors:
                    if (string.IsNullOrWhiteSpace(deliveryProcessId)
                        || deliveryQueueIndex < 0L
                        || (deliveredSource >= requiredSource
                            && deliveredAntipode >= requiredAntipode))
                    {
                        ClearStateForRestore();
                        return false;
                    }

                    IsRunning = true;
                    SetProgressVisible(false);
                    if (!StartDonorDelivery(
                        deliveryProcessId,
                        deliveryQueueIndex,
                        deliveredSource,
                        deliveredAntipode))
                    {
                        ClearStateForRestore();
                        return false;
                    }

                    return true;

                // Needs complete donors and 0 < remaining <= duration. For example, with duration
                // 86400 and remaining 21600, elapsed becomes 64800 and the slider resumes at 0.75.
                case LabProductionPhase.Researching:
                    if (deliveredSource != requiredSource
                        || deliveredAntipode != requiredAntipode
                        || float.IsNaN(remainingResearchSeconds)
                        || float.IsInfinity(remainingResearchSeconds)
                        || remainingResearchSeconds <= 0f
                        || remainingResearchSeconds > researchDurationSeconds)
                    {
                        ClearStateForRestore();
                        return false;
                    }

                    _researchElapsedSeconds = researchDurationSeconds - remainingResearchSeconds;
                    IsRunning = true;
                    _routine = StartCoroutine(RunResearch(result));
                    return true;

                // No coroutine runs here; the result waits for the Update poll or a StockChanged
                // event.
                case LabProductionPhase.PendingWarehouseDelivery:
                    _pendingWarehouseDelivery = result;
                    _pendingPollTimer = 0f;
                    IsRunning = false;
                    SetProgressVisible(false);
                    return true;

                default:
                    ClearStateForRestore();
                    return false;
            }
        }

        /// <summary>
        /// Returns empty when stock covers both costs or when no warehouse can be found; otherwise
        /// it returns a message with free stock against the required counts.
        /// </summary>
        public string GetDonorShortageMessage(MonsterData source, MonsterData antipode)
        {
            if (source == null || antipode == null)
            {
                return string.Empty;
            }

            if (_warehouse == null)
            {
                _warehouse = FindFirstObjectByType<LabMonsterWarehouse>();
            }

            if (_warehouse == null)
            {
                return string.Empty;
            }

            if (_geneCatalog == null)
            {
                _geneCatalog = FindFirstObjectByType<LabMonsterGeneCatalog>();
            }

            int requiredSource = ResolveDonorCost(source);
            int requiredAntipode = ResolveDonorCost(antipode);
            if (HasEnoughDonors(source, requiredSource, antipode, requiredAntipode))
            {
                return string.Empty;
            }

            return BuildMissingDonorsMessage(source, requiredSource, antipode, requiredAntipode);
        }

        /// <summary>
        /// Uses free stock. When source and antipode are the same monster both costs come from one
        /// pile: costs 3 and 3 need 6 free.
        /// </summary>
        private bool HasEnoughDonors(
            MonsterData source,
            int requiredSource,
            MonsterData antipode,
            int requiredAntipode)
        {
            requiredSource = Mathf.Max(1, requiredSource);
            requiredAntipode = Mathf.Max(1, requiredAntipode);

            if (source == antipode)
            {
                int combined = requiredSource + requiredAntipode;
                return _warehouse.GetFreeStock(source) >= combined;
            }

            return _warehouse.GetFreeStock(source) >= requiredSource
                && _warehouse.GetFreeStock(antipode) >= requiredAntipode;
        }

        /// <summary>
        /// Mirrors HasEnoughDonors: one combined count for the same monster, otherwise one count
        /// per monster.
        /// </summary>
        private string BuildMissingDonorsMessage(
            MonsterData source,
            int requiredSource,
            MonsterData antipode,
            int requiredAntipode)
        {
            if (source == antipode)
            {
                int have = _warehouse.GetFreeStock(source);
                int total = requiredSource + requiredAntipode;
                string name = DisplayName(source);
                return $"Недостаточно доноров: {name} {have}/{total}";
            }

            int haveSource = _warehouse.GetFreeStock(source);
            int haveAntipode = _warehouse.GetFreeStock(antipode);
            return $"Недостаточно доноров: {DisplayName(source)} {haveSource}/{requiredSource}, "
                + $"{DisplayName(antipode)} {haveAntipode}/{requiredAntipode}";
        }

        /// <summary>
        /// Falls back to the asset name when DisplayName is blank, and to "?" when there is no
        /// monster.
        /// </summary>
        private static string DisplayName(MonsterData monster)
        {
            if (monster == null)
            {
                return "?";
            }

            return string.IsNullOrWhiteSpace(monster.DisplayName)
                ? monster.name
                : monster.DisplayName;
        }

        /// <summary>
        /// A no-op when neither running nor counting. It does not touch a pending result or the
        /// required counts.
        /// </summary>
        private void AbortResearch(bool refund, string notifyMessage)
        {
            if (!IsRunning && _routine == null)
            {
                return;
            }

            UnregisterDeliveryProcess();

            if (refund)
            {
                // Refunds before the monsters are cleared below, since RefundDelivered needs them.
                RefundDelivered();
            }

            StopRunningRoutine();
            ResetProgressUi();
            SetProgressVisible(false);
            UpdateCountsUi();

            _activeSource = null;
            _activeAntipode = null;
            _predictedResult = null;
            _sourceGene = null;
            _antipodeGene = null;
            _researchElapsedSeconds = 0f;

            if (!string.IsNullOrWhiteSpace(notifyMessage))
            {
                Notify(notifyMessage);
            }

            // The selection is reset as after finished research, not unlocked as on a delivery
            // cancel.
            _selection?.ResetResearchAfterProduction();
            _selection = null;
        }

        /// <summary>
        /// Adds delivered donors back with AddStock and zeroes both counts. If no warehouse exists
        /// the counts are left as they are.
        /// </summary>
        private void RefundDelivered()
        {
            if (_warehouse == null)
            {
                return;
            }

            if (_activeSource != null && _deliveredSource > 0)
            {
                _warehouse.AddStock(_activeSource, _deliveredSource);
            }

            if (_activeAntipode != null && _deliveredAntipode > 0)
            {
                _warehouse.AddStock(_activeAntipode, _deliveredAntipode);
            }

            _deliveredSource = 0;
            _deliveredAntipode = 0;
        }

        /// <summary>
        /// Idempotent: once connected it returns true at once, so ProcessCompleted is subscribed
        /// only once.
        /// </summary>
        private bool ConnectLogistics()
        {
            if (_logistics != null)
            {
                return true;
            }

            if (_gameManager == null)
            {
                _gameManager = FindFirstObjectByType<GameManager>();
            }

            _logistics = _gameManager != null
                ? _gameManager.WarehouseLogisticsService
                : null;
            if (_logistics == null)
            {
                return false;
            }

            _logistics.ProcessCompleted += OnLogisticsProcessCompleted;
            return true;
        }

        /// <summary>
        /// Unregisters any active process before dropping the service, so no process outlives the
        /// connection.
        /// </summary>
        private void DisconnectLogistics()
        {
            UnregisterDeliveryProcess();
            if (_logistics != null)
            {
                _logistics.ProcessCompleted -= OnLogisticsProcessCompleted;
            }

            _logistics = null;
        }

        /// <summary>
        /// With no restored id, the serial is bumped and a fresh id of "selection:" plus a GUID in
        /// "N" format is made. Otherwise the saved id and index are reused. Returns false if the
        /// process rejects the restored counts or registration fails; the process is stored only on
        /// success.
        /// </summary>
        private bool StartDonorDelivery(
            string restoredProcessId = null,
            long restoredQueueIndex = -1L,
            int restoredSourceDelivered = 0,
            int restoredAntipodeDelivered = 0)
        {
            if (!ConnectLogistics()
                || _warehouse == null
                || _activeSource == null
                || _activeAntipode == null)
            {
                return false;
            }

            long queueIndex;
            string processId;
            if (string.IsNullOrWhiteSpace(restoredProcessId))
            {
                _deliveryProcessSerial++;
                queueIndex = _deliveryProcessSerial;
                processId = $"selection:{Guid.NewGuid():N}";
            }
            else
            {
                queueIndex = restoredQueueIndex;
                processId = restoredProcessId;
                // Index is capped at int.MaxValue before narrowing, so a large saved long cannot
                // wrap negative.
                _deliveryProcessSerial = Math.Max(
                    _deliveryProcessSerial,
                    (int)Math.Min(int.MaxValue, queueIndex));
            }

            // OnDonorDeliveryProgressChanged is passed as the process's progress callback, which
            // keeps the delivered counts in step.
            var process = new SelectionWarehouseProcess(
                processId,
                queueIndex,
                _warehouse,
                _activeSource,
                _requiredSource,
                _activeAntipode,
                _requiredAntipode,
                OnDonorDeliveryProgressChanged);
            if (!process.TryRestoreDelivered(
                    restoredSourceDelivered,
                    restoredAntipodeDelivered)
                || !_logistics.TryRegisterProcess(process))
            {
                return false;
            }

            _deliveryProcess = process;
            _logistics.TryFocusProcess(process);
            return true;
        }

        /// <summary>
        /// Cancels the process, then removes it from logistics if connected.
        /// </summary>
        private void UnregisterDeliveryProcess()
        {
            if (_deliveryProcess == null)
            {
                return;
            }

            _deliveryProcess.Cancel();
            _logistics?.TryUnregisterProcess(_deliveryProcess);
            _deliveryProcess = null;
        }

        /// <summary>
        /// Mirrors the process counts into this controller and the UI; this is the only path that
        /// raises delivered counts while donors are being delivered.
        /// </summary>
        private void OnDonorDeliveryProgressChanged(int sourceDelivered, int antipodeDelivered)
        {
            _deliveredSource = sourceDelivered;
            _deliveredAntipode = antipodeDelivered;
            UpdateCountsUi();
            _selection?.RefreshPredictionUi();
        }

        /// <summary>
        /// Events for other processes are ignored. The final counts are copied and the process is
        /// cleared, which turns Phase into Researching.
        /// </summary>
        private void OnLogisticsProcessCompleted(IWarehouseProcess process)
        {
            if (!ReferenceEquals(process, _deliveryProcess))
            {
                return;
            }

            _deliveredSource = _deliveryProcess.DeliveredSource;
            _deliveredAntipode = _deliveryProcess.DeliveredAntipode;
            _deliveryProcess = null;
            UpdateCountsUi();
            // If production was aborted meanwhile, only the counts are kept and research does not
            // start.
            if (!IsRunning || _predictedResult == null)
            {
                return;
            }

            FmodAudioService.Resolve()?.PlaySelectionStart();
            _selection?.RefreshPredictionUi();
            _routine = StartCoroutine(RunResearch(_predictedResult));
        }
        /// <summary>
        /// Example: a catalog cost of 0 gives 1. Without a catalog, the fallback of 3 gives 3, and
        /// a fallback of 0 gives 1.
        /// </summary>
        private int ResolveDonorCost(MonsterData monster)
        {
            if (_geneCatalog != null)
            {
                return Mathf.Max(1, _geneCatalog.GetDonorMaterialCost(monster));
            }

            return Mathf.Max(1, _fallbackDonorCost);
        }

        /// <summary>
        /// Zero when no WorldClock exists, so research makes no progress until one appears.
        /// </summary>
        private static float GameDeltaSeconds =>
            WorldClock.Instance != null
                ? WorldClock.Instance.DeltaGameSeconds
                : 0f;

        /// <summary>
        /// At least 0.1 game seconds, whether the value comes from the catalog or the fallback.
        /// </summary>
        private float ResolveResearchDuration(MonsterData result)
        {
            if (_geneCatalog != null)
            {
                return Mathf.Max(0.1f, _geneCatalog.GetResearchDurationSeconds(result));
            }

            return Mathf.Max(0.1f, _fallbackResearchGameSeconds);
        }

        /// <summary>
        /// Resumes from _researchElapsedSeconds, so restored research continues where it stopped.
        /// Once time is up, the result goes to the warehouse or becomes pending.
        /// </summary>
        private IEnumerator RunResearch(MonsterData predictedResult)
        {
            if (_progressSlider != null)
            {
                _progressSlider.value = 0f;
            }

            SetProgressVisible(true);

            float duration = Mathf.Max(0.01f, _researchDuration);

            // Наращиваем игровое время, пока не пройдём длительность исследования.
            float t = Mathf.Clamp(_researchElapsedSeconds, 0f, duration);
            if (_progressSlider != null)
            {
                _progressSlider.value = Mathf.Clamp01(t / duration);
            }

            // The slider can end a frame short of 1 before the loop exits; it is set to 1
            // explicitly after the loop.
            while (t < duration)
            {
                t += GameDeltaSeconds;
                _researchElapsedSeconds = Mathf.Min(t, duration);

                float progress = Mathf.Clamp01(t / duration);
                if (_progressSlider != null)
                {
                    _progressSlider.value = progress;
                }

                yield return null;
            }

            if (_progressSlider != null)
            {
                _progressSlider.value = 1f;
            }

            // A full warehouse moves production to PendingWarehouseDelivery instead of dropping
            // the result.
            if (!TryDeliverResultToWarehouse(predictedResult))
            {
                EnterPendingWarehouseDelivery(predictedResult);
                yield break;
            }

            CompleteResearchSuccess(predictedResult);
        }

        /// <summary>
        /// Reached from the coroutine or from a pending-delivery flush. It unlocks the monster,
        /// counts one produced, shows the toast, plays audio and clears all production state.
        /// </summary>
        private void CompleteResearchSuccess(MonsterData result)
        {
            if (_unlockRegistry == null)
            {
                _unlockRegistry = FindFirstObjectByType<LabMonsterUnlockRegistry>();
            }

            _unlockRegistry?.Unlock(result);

            PeriodStatsTracker.Resolve()?.NotifyMonstersProduced(1);

            string monsterName = string.IsNullOrWhiteSpace(result.DisplayName)
                ? result.name
                : result.DisplayName;
            Debug.Log(
                $"[Lab] Изучен {monsterName} (доноры {_requiredSource}/{_requiredAntipode})",
                this);
            NotifyResearchCompleted(monsterName);

            FmodAudioService.Resolve()?.PlaySelectionComplete();
            FinishAndResetResearch();
        }

        /// <summary>
        /// Subscribes before adding, so a refused result is retried on the next stock change. Only
        /// TryAddStock's answer decides success.
        /// </summary>
        private bool TryDeliverResultToWarehouse(MonsterData result)
        {
            if (result == null)
            {
                return false;
            }

            if (_warehouse == null)
            {
                _warehouse = FindFirstObjectByType<LabMonsterWarehouse>();
            }

            if (_warehouse == null)
            {
                return false;
            }

            EnsureWarehouseSubscription();
            return _warehouse.TryAddStock(result, 1);
        }

        /// <summary>
        /// Called from inside RunResearch, which stops its own coroutine here and then yields out.
        /// IsRunning is cleared but the slider stays full and visible.
        /// </summary>
        private void EnterPendingWarehouseDelivery(MonsterData result)
        {
            if (_routine != null)
            {
                StopCoroutine(_routine);
                _routine = null;
            }

            IsRunning = false;
            _pendingWarehouseDelivery = result;
            _pendingPollTimer = 0f;

            if (_progressSlider != null)
            {
                _progressSlider.value = 1f;
            }

            SetProgressVisible(true);

            string monsterName = string.IsNullOrWhiteSpace(result.DisplayName)
                ? result.name
                : result.DisplayName;
            Notify($"Склад полон — ждём место для: {monsterName}");
            Debug.LogWarning(
                $"[Lab] Прогресс 100%, ждём место на складе: {monsterName}",
                this);

            _selection?.RefreshPredictionUi();
        }

        /// <summary>
        /// Flushes any pending result first, then refreshes the selection UI only while delivery
        /// counts or the pending state could be affected.
        /// </summary>
        private void OnWarehouseStockChanged()
        {
            TryFlushPendingWarehouseDelivery();
            if (Phase == LabProductionPhase.DeliveringDonors || HasPendingWarehouseDelivery)
            {
                _selection?.RefreshPredictionUi();
            }
        }

        /// <summary>
        /// The field is cleared before the attempt, so any re-entrant call made while the add runs
        /// finds nothing pending and cannot store the result twice. On failure it is put back.
        /// </summary>
        private void TryFlushPendingWarehouseDelivery()
        {
            if (_pendingWarehouseDelivery == null)
            {
                return;
            }

            MonsterData result = _pendingWarehouseDelivery;
            _pendingWarehouseDelivery = null;

            if (!TryDeliverResultToWarehouse(result))
            {
                _pendingWarehouseDelivery = result;
                if (_progressSlider != null)
                {
                    _progressSlider.value = 1f;
                }

                SetProgressVisible(true);
                _selection?.RefreshPredictionUi();
                return;
            }

            _pendingPollTimer = 0f;
            CompleteResearchSuccess(result);
        }

        /// <summary>
        /// Clears the pending result and stops the coroutine. Required counts and duration are kept
        /// until the next start.
        /// </summary>
        private void FinishAndResetResearch()
        {
            _pendingWarehouseDelivery = null;
            StopRunningRoutine();
            ResetProgressUi();
            SetProgressVisible(false);
            UpdateCountsUi();

            _activeSource = null;
            _activeAntipode = null;
            _predictedResult = null;
            _sourceGene = null;
            _antipodeGene = null;
            _researchElapsedSeconds = 0f;
            _selection?.ResetResearchAfterProduction();
            _selection = null;
        }

        /// <summary>
        /// Resets every production field, including counts and duration. The selection is reset
        /// after its field is cleared.
        /// </summary>
        private void ClearStateForRestore()
        {
            UnregisterDeliveryProcess();
            StopRunningRoutine();
            LabSelectionController selection = _selection;
            _selection = null;
            _activeSource = null;
            _activeAntipode = null;
            _predictedResult = null;
            _sourceGene = null;
            _antipodeGene = null;
            _requiredSource = 0;
            _requiredAntipode = 0;
            _deliveredSource = 0;
            _deliveredAntipode = 0;
            _researchDuration = 0f;
            _researchElapsedSeconds = 0f;
            _pendingWarehouseDelivery = null;
            _pendingPollTimer = 0f;
            ResetProgressUi();
            SetProgressVisible(false);
            selection?.ResetResearchAfterProduction();
        }

        /// <summary>
        /// Always clears IsRunning, even when no coroutine exists.
        /// </summary>
        private void StopRunningRoutine()
        {
            if (_routine != null)
            {
                StopCoroutine(_routine);
                _routine = null;
            }

            IsRunning = false;
        }

        /// <summary>
        /// Looks up the warehouse if missing; the flag keeps the handler from being added twice.
        /// </summary>
        private void EnsureWarehouseSubscription()
        {
            if (_warehouse == null)
            {
                _warehouse = FindFirstObjectByType<LabMonsterWarehouse>();
            }

            if (_warehouse == null || _warehouseSubscribed)
            {
                return;
            }

            _warehouse.StockChanged += OnWarehouseStockChanged;
            _warehouseSubscribed = true;
        }

        /// <summary>
        /// Without a warehouse there is nothing to remove, so only the flag is reset.
        /// </summary>
        private void UnsubscribeWarehouse()
        {
            if (!_warehouseSubscribed || _warehouse == null)
            {
                _warehouseSubscribed = false;
                return;
            }

            _warehouse.StockChanged -= OnWarehouseStockChanged;
            _warehouseSubscribed = false;
        }

        /// <summary>
        /// Also zeroes the delivered counts, so any refund must happen before this call.
        /// </summary>
        private void ResetProgressUi()
        {
            _deliveredSource = 0;
            _deliveredAntipode = 0;

            if (_progressSlider != null)
            {
                _progressSlider.value = 0f;
            }
        }

        /// <summary>
        /// Toggles the object only when its state differs from the requested one.
        /// </summary>
        private void SetProgressVisible(bool visible)
        {
            if (_progressSlider == null)
            {
                return;
            }

            if (_progressSlider.gameObject.activeSelf != visible)
            {
                _progressSlider.gameObject.SetActive(visible);
            }
        }

        private void UpdateCountsUi()
        {
            if (_sourceDeliveredText != null)
            {
                _sourceDeliveredText.text =
                    $"{_deliveredSource}/{Mathf.Max(1, _requiredSource)}";
            }

            if (_antipodeDeliveredText != null)
            {
                _antipodeDeliveredText.text =
                    $"{_deliveredAntipode}/{Mathf.Max(1, _requiredAntipode)}";
            }
        }

        /// <summary>
        /// Looks up the toast lazily and stays silent if none exists.
        /// </summary>
        private void NotifyResearchCompleted(string monsterName)
        {
            if (_researchToast == null)
            {
                _researchToast = FindFirstObjectByType<LabResearchToast>();
            }

            _researchToast?.ShowResearchCompleted(monsterName);
        }

        /// <summary>
        /// Same lazy lookup as NotifyResearchCompleted, but shows a plain message.
        /// </summary>
        private void Notify(string message)
        {
            if (_researchToast == null)
            {
                _researchToast = FindFirstObjectByType<LabResearchToast>();
            }

            _researchToast?.ShowMessage(message);
        }
    }
}
