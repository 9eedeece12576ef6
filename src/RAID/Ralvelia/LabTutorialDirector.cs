/*
 * Runs the lab tutorial as a step machine over TutorialStepId. EnterStep clears the previous
 * step's guidance and sets up the new one, and Update polls that step's Tick method until its
 * condition holds. Advance then moves to the next enum value, while Timeline markers can jump
 * straight to a step through OnNotify. During a run unopened rooms stay locked except those
 * released step by step, placement is filtered through TutorialBuildGate, each stage pays a
 * one-off money grant, and LateUpdate refunds weekly salary upkeep. Begin must run first, from
 * Start in the "LabTutorial" scene or with _forceRun, and CompleteTutorial marks progress and
 * loads the game scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landenia;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Playables;
using UnityEngine.SceneManagement;
using UnityEngine.Timeline;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Главный дирижёр стартового обучения в лаборатории.
    /// Шаги идут кодом или по маркерам Timeline (TutorialStepMarker).
    /// Затем возврат в основную игру (TestPelneniaScene).
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(50)]
    [RequireComponent(typeof(PlayableDirector))]
    public sealed class LabTutorialDirector : MonoBehaviour, INotificationReceiver
    {
        /// <summary>
        /// Begin refuses to start when _config or _speech is still null after ResolveRefs has
        /// searched for them, so these two are the only hard requirements.
        /// </summary>
        [Header("Config / UI")]
        [SerializeField] private LabTutorialConfig _config;
        /// <summary>
        /// When left empty, ResolveRefs looks these panels up among this object's children,
        /// inactive ones included.
        /// </summary>
        [SerializeField] private AssistantSpeechPanel _speech;
        [SerializeField] private TutorialTodoList _todo;
        [SerializeField] private TutorialRecapPanel _recap;
        [SerializeField] private TutorialHudHighlight _hudHighlight;

        [Header("World refs")]
        [SerializeField] private StrategyCameraController _camera;
        /// <summary>
        /// Fallback focus and outline source for the lab, which SelectRepairableLabTarget and
        /// BindRepairRoom may replace when the OpenLab step starts.
        /// </summary>
        [SerializeField] private LabInteractable _selectionLab;
        [SerializeField] private RoomGrid _labRoom;
        [SerializeField] private RoomGrid _warehouseRoom;
        [SerializeField] private RoomGrid _salesRoom;
        [SerializeField] private PlaceableData _storageTank;
        [SerializeField] private PlaceableData _sellerTable;
        [SerializeField] private LabProductionController _production;
        [SerializeField] private LabSelectionController _selection;
        [SerializeField] private SpecialOrdersService _specialOrders;
        [SerializeField] private SpecialOrdersHud _specialOrdersHud;
        [SerializeField] private SpecialOrdersPanel _specialOrdersPanel;
        [SerializeField] private GameManager _gameManager;
        [SerializeField] private PlacementController _placement;
        [SerializeField] private BuildCatalogHud _buildHud;
        [SerializeField] private BuildCatalogPanel _buildPanel;

        [Header("Manual lab target (override auto)")]
        [SerializeField] private bool _useManualLabTarget;
        [SerializeField] private LabInteractable _manualLabInteractable;
        [SerializeField] private RoomGrid _manualLabRoom;
        [SerializeField] private RoomDarkenVolume _manualLabDarkenVolume;
        /// <summary>
        /// Takes priority over every other source in TryGetLabLookPoint while manual targeting is
        /// on.
        /// </summary>
        [SerializeField] private Transform _manualLabFocusPoint;
        [Tooltip("Если не задано — берётся forward у focus point или lab.")]
        [SerializeField] private Transform _manualLabFaceDirection;

        [Header("Timeline")]
        [SerializeField] private PlayableDirector _timeline;
        [Tooltip("Название объекта в иерархии, который нужно подсветить для восстановления комнаты (Outline).")]
        [SerializeField] private string _labRepairTargetName = "Lab_Gothic";
        [Tooltip("Если выкл — шаги идут кодом, без PlayableDirector.")]
        [SerializeField] private bool _useTimeline = true;
        [Tooltip("Всегда запускать обучение (Editor).")]
        [SerializeField] private bool _forceRun;

        [Header("Options")]
        [SerializeField] private string _gameSceneName = "TestPelneniaScene";

        /// <summary>
        /// Starts as Done and _running as false, so Update, OnNotify and the room lock policy do
        /// nothing until Begin enters Welcome.
        /// </summary>
        private TutorialStepId _step = TutorialStepId.Done;
        private bool _running;
        /// <summary>
        /// Set by the lab room's Opened event and by TickOpenLab, but no shown step condition reads
        /// it.
        /// </summary>
        private bool _labOpenedSeen;
        /// <summary>
        /// Can be set by the ProductionStarted event or by polling in TickStartGrowing, so either
        /// source is enough to pass that step.
        /// </summary>
        private bool _productionStarted;
        private bool _specialPanelOpened;
        /// <summary>
        /// Set per order type by OnOrderDelivered and per definition id by
        /// ScanAlreadyDeliveredTutorialOrders.
        /// </summary>
        private bool _researchDelivered;
        private bool _experimentalDelivered;
        /// <summary>
        /// Prestige points at the moment PrestigeChallenge is entered, so GetPrestigeProgress can
        /// also count points earned since then.
        /// </summary>
        private int _prestigeBaseline;

        /// <summary>
        /// Camera state captured on entering each camera step. The camera ticks measure movement
        /// against these values.
        /// </summary>
        private Vector3 _panOrigin;
        private float _zoomOrigin;
        private float _yawOrigin;
        /// <summary>
        /// Stays false while intro pages are shown, so camera moves made while reading do not
        /// complete the step.
        /// </summary>
        private bool _listeningCamera;

        /// <summary>
        /// Each flag latches once its key is pressed and is cleared only by ResetWasdTracking when
        /// CameraPan is entered.
        /// </summary>
        private bool _keyW, _keyA, _keyS, _keyD;
        private OutlineHighlighter _labOutline;
        private OutlineHighlighter _labRepairOutline;
        private RoomDarkenVolume _labDarkenVolume;
        /// <summary>
        /// Every RoomAccessVisual whose forced hover was turned on, so ClearRepairHighlights can
        /// switch all of them off on each step change.
        /// </summary>
        private readonly List<RoomAccessVisual> _forcedRepairVisuals = new List<RoomAccessVisual>();
        /// <summary>
        /// Unopened rooms the tutorial currently lets the player repair. EnforceRoomLockPolicy
        /// relocks every other unopened room each LateUpdate.
        /// </summary>
        private readonly HashSet<Room> _repairAllowed = new HashSet<Room>();
        /// <summary>
        /// Refreshed by CacheRoomGrids, and on every 30th frame inside EnforceRoomLockPolicy so
        /// that grids created later are picked up.
        /// </summary>
        private RoomGrid[] _cachedRoomGrids;
        /// <summary>
        /// One flag per stage grant, so re-entering a step, for example through a Timeline marker,
        /// does not pay a second time.
        /// </summary>
        private bool _grantedLabMoney;
        private bool _grantedWarehouseMoney;
        private bool _grantedSalesMoney;
        private bool _grantedPrestigeMoney;
        private WorldClock _worldClock;
        /// <summary>
        /// Balance at the end of the previous LateUpdate or right after a grant. A week change is
        /// measured against it to find how much upkeep was taken.
        /// </summary>
        private double _lastMoneyForUpkeep;
        /// <summary>
        /// Set by WorldClock.WeekChanged and consumed by the next LateUpdate.
        /// </summary>
        private bool _refundUpkeepPending;

        /// <summary>
        /// Paging state for modal speech. A non-null _speechPagesDone means a modal sequence is
        /// still in progress, and AutoHideSpeechAfter checks that before hiding.
        /// </summary>
        private int _speechPageIndex;
        private AssistantSpeechLine[] _speechLines;
        private Action _speechPagesDone;
        private Coroutine _autoHideSpeechCo;
        /// <summary>
        /// Build and hire guidance share the single _hudHighlight, so turning one on turns the
        /// other off.
        /// </summary>
        private bool _buildGuidanceActive;
        private bool _hireGuidanceActive;
        /// <summary>
        /// Case-insensitive text searched in employee role views to decide which one pulses. It is
        /// kept when SetHireGuidance is called without a token.
        /// </summary>
        private string _hireRoleToken;
        private EmployeeCatalogController _employeeCatalog;

        public TutorialStepId CurrentStep => _step;
        public bool IsRunning => _running;

        /// <summary>
        /// ResolveRefs runs again in Start and Begin. Because it fills only empty references, later
        /// calls pick up objects that appear after Awake without replacing earlier ones.
        /// </summary>
        private void Awake()
        {
            EnsureEventSystemExists();
            EnsureTutorialCanvasOnTop();
            ResolveRefs();
        }

        /// <summary>
        /// Без EventSystem кнопки («Начать», «Дальше») не кликаются.
        /// Если EventSystem нет нигде, создаём его под Input System UI.
        /// </summary>
        private static void EnsureEventSystemExists()
        {
            // The include-inactive search below also finds an EventSystem that exists but is not
            // current, so a second one is not created.
            if (EventSystem.current != null)
            {
                return;
            }

            var existing = FindFirstObjectByType<EventSystem>(FindObjectsInactive.Include);
            if (existing != null)
            {
                return;
            }

            var go = new GameObject("EventSystem");
            go.AddComponent<EventSystem>();
            // The Input System UI module matches the rest of the class, which reads keys through
            // UnityEngine.InputSystem.Keyboard.
            go.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
        }

        /// <summary>
        /// Hooks are bound before the scene check. In other scenes the object is then deactivated,
        /// which stops Update and LateUpdate, while the event handlers stay subscribed until
        /// OnDestroy.
        /// </summary>
        private void Start()
        {
            EnsureTutorialCanvasOnTop();
            ResolveRefs();
            BindHooks(true);

            if (!IsTutorialScene() && !_forceRun)
            {
                gameObject.SetActive(false);
                return;
            }

            Begin();
        }

        private static bool IsTutorialScene()
        {
            // Exact, case-sensitive comparison with the active scene's name.
            return SceneManager.GetActiveScene().name == "LabTutorial";
        }

        /// <summary>
        /// SuppressUpkeep is a static flag, so it is reset here. Otherwise a destroyed tutorial
        /// would leave upkeep suppressed for whatever runs next.
        /// </summary>
        private void OnDestroy()
        {
            CancelAutoHideSpeech();
            BindHooks(false);
            BindUpkeepGuard(false);
            LabTutorialProgress.SuppressUpkeep = false;
        }

        /// <summary>
        /// Only steps with a pollable condition have a Tick. Welcome, SalesCycleIntro,
        /// OrdersMenuHint, Recap and Finale advance through speech or recap callbacks instead.
        /// </summary>
        private void Update()
        {
            if (!_running)
            {
                return;
            }

            switch (_step)
            {
                case TutorialStepId.CameraPan:
                    TickCameraPan();
                    break;

                case TutorialStepId.CameraZoom:
                    TickCameraZoom();
                    break;

                case TutorialStepId.CameraRotate:
                    TickCameraRotate();
                    break;

                case TutorialStepId.OpenLab:
                    TickOpenLab();
                    break;

                case TutorialStepId.LabSetupChecklist:
                    TickLabSetup();
                    break;

                case TutorialStepId.StartGrowing:
                    TickStartGrowing();
                    break;

                case TutorialStepId.OpenWarehouse:
                    TickOpenWarehouse();
                    break;

                case TutorialStepId.WarehouseSetup:
                    TickWarehouseSetup();
                    break;

                case TutorialStepId.OpenSales:
                    TickOpenSales();
                    break;

                case TutorialStepId.SalesSetup:
                    TickSalesSetup();
                    break;

                case TutorialStepId.PrestigeChallenge:
                    TickPrestige();
                    break;

                case TutorialStepId.SpecialOrdersIntro:
                    TickSpecialIntro();
                    break;

                case TutorialStepId.CompleteSpecialOrders:
                    TickSpecialComplete();
                    break;
            }
        }

        /// <summary>Запуск с самого начала.</summary>
        public void Begin()
        {
            EnsureTutorialCanvasOnTop();
            ResolveRefs();

            if (_config == null || _speech == null)
            {
                Debug.LogWarning("[Tutorial] Нет Config или AssistantSpeechPanel.", this);
                return;
            }

            // _running must be set before any step is entered, because Advance, OnNotify and
            // EnforceRoomLockPolicy all return early while it is false.
            _running = true;
            // Upkeep stays suppressed for the whole run, and the refund in LateUpdate applies only
            // while this flag is true.
            LabTutorialProgress.SuppressUpkeep = true;
            gameObject.SetActive(true);
            // Moves this object last among its siblings so its UI draws above them within the same
            // canvas.
            transform.SetAsLastSibling();

            ConfigureTimelineClock();
            // Resets money and locks every unopened room before Welcome, so the player cannot
            // repair rooms ahead of the steps that release them.
            PrepareTutorialEconomy();
            ApplyTutorialSpecialOrderCatalog();
            BindUpkeepGuard(true);

            EnterStep(TutorialStepId.Welcome);
        }

        /// <summary>
        /// Called at Begin and again when SpecialOrdersIntro starts, right before the two tutorial
        /// orders are spawned from the same catalog.
        /// </summary>
        private void ApplyTutorialSpecialOrderCatalog()
        {
            if (_config == null || _config.SpecialOrderCatalog == null)
            {
                return;
            }

            if (_specialOrders == null)
            {
                _specialOrders = FindFirstObjectByType<SpecialOrdersService>();
            }

            if (_specialOrders == null)
            {
                Debug.LogWarning("[Tutorial] SpecialOrdersService не найден — tutorial-каталог не применён.", this);
                return;
            }

            _specialOrders.ApplyCatalogAsset(_config.SpecialOrderCatalog);
            Debug.Log("[Tutorial] Каталог особых заказов: " + _config.SpecialOrderCatalog.name
                + " (research=" + _config.TutorialResearchDefId
                + ", experimental=" + _config.TutorialExperimentalDefId + ").", this);
        }

        /// <summary>
        /// Makes the tutorial UI a full-screen overlay. When no Canvas is found above it, it is
        /// moved under the first Canvas found, stretched to fill its parent, and given its own
        /// Canvas with override sorting. Order values of 200 or more are kept and lower ones are
        /// raised to 200, so 250 stays 250 and 10 becomes 200. A GraphicRaycaster is added because
        /// the buttons on this Canvas receive no clicks without one.
        /// </summary>
        private void EnsureTutorialCanvasOnTop()
        {
            Canvas masterCanvas = GetComponentInParent<Canvas>();
            if (masterCanvas == null)
            {
                masterCanvas = FindAnyObjectByType<Canvas>();
                if (masterCanvas != null && transform.parent != masterCanvas.transform)
                {
                    transform.SetParent(masterCanvas.transform, false);
                }
            }

            RectTransform rect = transform as RectTransform;
            if (rect != null)
            {
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = Vector2.zero;
                rect.sizeDelta = Vector2.zero;
                rect.localScale = Vector3.one;
                rect.localPosition = Vector3.zero;
            }

            Canvas own = GetComponent<Canvas>();
            if (own == null)
            {
                own = gameObject.AddComponent<Canvas>();
            }

            own.overrideSorting = true;
            if (own.sortingOrder < 200)
            {
                own.sortingOrder = 200;
            }

            if (GetComponent<GraphicRaycaster>() == null)
            {
                gameObject.AddComponent<GraphicRaycaster>();
            }
        }

        /// <summary>Вызывается Timeline с маркера шага.</summary>
        public void OnNotify(Playable origin, INotification notification, object context)
        {
            if (!_running)
            {
                return;
            }

            if (notification is not TutorialStepMarker marker)
            {
                return;
            }

            // A marker for the step already running is ignored, so passing it again does not
            // restart that step's setup.
            if (marker.Step == _step)
            {
                return;
            }

            if (_timeline != null)
            {
                _timeline.Pause();
            }

            EnterStep(marker.Step);
        }

        /// <summary>
        /// True only when the flag is on and the director actually has a playable asset.
        /// </summary>
        private bool UseTimeline => _useTimeline && _timeline != null && _timeline.playableAsset != null;

        /// <summary>
        /// Ends the tutorial with the same teardown as CompleteTutorial but without loading the
        /// game scene. EnterStep(Done) also lands here.
        /// </summary>
        public void SkipAndComplete()
        {
            CleanupVisuals();
            TutorialBuildGate.Clear();
            CancelAutoHideSpeech();
            DismissGameplayPanels();
            _running = false;
            _step = TutorialStepId.Done;
            LabTutorialProgress.MarkCompleted();
            LabTutorialProgress.SuppressUpkeep = false;
            BindUpkeepGuard(false);
            _speech?.HideImmediate();
            _todo?.HideImmediate();
            _recap?.HideImmediate();
            SetHudHighlight(false);
            StopTimeline();
        }

        /// <summary>
        /// Shared reset first: the auto-hide timer, HUD highlight, forced room highlights and both
        /// guidance modes from the previous step are cleared, and the timeline is seeked, before
        /// the step-specific setup runs.
        /// </summary>
        private void EnterStep(TutorialStepId step)
        {
            CancelAutoHideSpeech();
            _step = step;
            _listeningCamera = false;
            SetHudHighlight(false);
            ClearRepairHighlights();
            SetBuildGuidance(false);
            SetHireGuidance(false);
            SyncTimelineToStep(step);

            Debug.Log($"[Tutorial] Шаг: {step}", this);

            switch (step)
            {
                case TutorialStepId.Welcome:
                    BeginModalPages(_config.WelcomeLines, Advance);
                    break;

                case TutorialStepId.CameraPan:
                    CaptureCameraBaseline();
                    ResetWasdTracking();
                    // Listening starts only in the sticky callback, after the intro pages are
                    // closed.
                    BeginModalThenSticky(_config.CameraPanIntro, _config.CameraPan, () => _listeningCamera = true);
                    break;

                case TutorialStepId.CameraZoom:
                    // Zoom and rotate have no intro pages. The baseline is captured again so that
                    // movement from the previous step does not count.
                    CaptureCameraBaseline();
                    ShowSticky(_config.CameraZoom);
                    _listeningCamera = true;
                    break;

                case TutorialStepId.CameraRotate:
                    CaptureCameraBaseline();
                    ShowSticky(_config.CameraRotate);
                    _listeningCamera = true;
                    break;

                case TutorialStepId.SalesCycleIntro:
                    BeginModalPages(_config.SalesCycleLines, Advance);
                    break;

                case TutorialStepId.OpenLab:
                    // The lab target must be chosen before the unlock, grant, focus and highlight
                    // below, because they all read _labRoom or _selectionLab.
                    SelectRepairableLabTarget();
                    if (_labRoom == null)
                    {
                        Debug.LogWarning("[Tutorial] OpenLab: не найдена Lab_Gothic / _labRoom.", this);
                    }
                    // Nothing can be placed until the lab is open. LabSetupChecklist then narrows
                    // placement to the flask and terminal items.
                    TutorialBuildGate.BlockAll();
                    UnlockRoomForRepair(_labRoom);
                    GrantStageMoney(ref _grantedLabMoney, _config.MoneyLabStage);
                    FocusLab();
                    HighlightLab(true);
                    _labOpenedSeen = IsRoomOpen(_labRoom);
                    BeginModalThenSticky(_config.OpenLabIntro, _config.OpenLab, null);
                    break;

                case TutorialStepId.LabSetupChecklist:
                    HighlightLab(false);
                    TutorialBuildGate.AllowByName("колб", "терминал");
                    BeginModalThenSticky(_config.LabSetupIntro, _config.LabSetup, () =>
                    {
                        _todo?.Show("Лаборатория",
                            _config.TodoPlaceColb,
                            _config.TodoPlaceTerminal,
                            _config.TodoHireLabTech);
                        _speech?.BringToFront();
                        TickLabSetup();
                    });
                    break;

                case TutorialStepId.StartGrowing:
                    TutorialBuildGate.Clear();
                    // Seeded from the controller's current state, so production that is already
                    // running passes the step on its first tick.
                    _productionStarted = _production != null && _production.IsRunning;
                    BeginModalThenSticky(_config.StartGrowingIntro, _config.StartGrowing, null);
                    break;

                case TutorialStepId.OpenWarehouse:
                    // The support rooms are resolved before locking so that UnlockRoomForRepair
                    // gets a real grid. The lock policy runs once immediately instead of waiting
                    // for LateUpdate.
                    EnsureSupportRooms();
                    EnforceRoomLockPolicy();
                    TutorialBuildGate.BlockAll();
                    UnlockRoomForRepair(_warehouseRoom);
                    GrantStageMoney(ref _grantedWarehouseMoney, _config.MoneyWarehouseStage);
                    // The sales room highlight is switched off explicitly in case it was left on,
                    // for example after jumping back with a marker.
                    SetRepairRoomHighlight(_warehouseRoom, true);
                    SetRepairRoomHighlight(_salesRoom, false);
                    FocusRoom(_warehouseRoom);
                    BeginModalThenStickyAutoHide(_config.WarehouseIntro, _config.Warehouse, null);
                    break;

                case TutorialStepId.WarehouseSetup:
                    EnsureSupportRooms();
                    SetRepairRoomHighlight(_warehouseRoom, false);
                    // Only the storage tank, matched by reference or by the "хранилищ" name token,
                    // can be placed.
                    TutorialBuildGate.AllowOnly(_storageTank, "хранилищ");
                    BeginModalThenStickyAutoHide(_config.WarehouseSetupIntro, _config.WarehouseSetup, () =>
                    {
                        _todo?.Show("Склад",
                            _config.TodoPlaceTank,
                            _config.TodoHireStockman);
                        TickWarehouseSetup();
                    });
                    break;

                case TutorialStepId.OpenSales:
                    EnsureSupportRooms();
                    EnforceRoomLockPolicy();
                    TutorialBuildGate.BlockAll();
                    UnlockRoomForRepair(_salesRoom);
                    GrantStageMoney(ref _grantedSalesMoney, _config.MoneySalesStage);
                    SetRepairRoomHighlight(_warehouseRoom, false);
                    SetRepairRoomHighlight(_salesRoom, true);
                    FocusRoom(_salesRoom);
                    // OpenSales has no intro pages. Its sticky hint shows at once and hides after
                    // the configured delay.
                    ShowStickyThenAutoHide(_config.Sales, null);
                    break;

                case TutorialStepId.SalesSetup:
                    EnsureSupportRooms();
                    SetRepairRoomHighlight(_salesRoom, false);
                    TutorialBuildGate.AllowOnly(_sellerTable, "стол продаж");
                    BeginModalThenStickyAutoHide(_config.SalesSetupIntro, _config.SalesSetup, () =>
                    {
                        _todo?.Show("Отдел продаж",
                            _config.TodoPlaceSellerTable,
                            _config.TodoHireSeller);
                        TickSalesSetup();
                    });
                    break;

                case TutorialStepId.OrdersMenuHint:
                    TutorialBuildGate.Clear();
                    AssistantSpeechLine[] hintLines = SkipSpeechLines(_config.OrdersMenuLines, 1);
                    if (hintLines.Length > 0)
                    {
                        BeginModalPages(hintLines, Advance);
                    }
                    else
                    {
                        Advance();
                    }
                    break;

                case TutorialStepId.Recap:
                    _speech?.HideImmediate();
                    _todo?.HideImmediate();
                    _recap?.Show("Запомните", _config.RecapCards, Advance);
                    break;

                case TutorialStepId.PrestigeChallenge:
                    // From here on EnforceRoomLockPolicy permits prestige rooms, and
                    // UnlockPrestigeRooms adds every unopened room that can be unlocked to the
                    // allow set.
                    UnlockPrestigeRooms();
                    GrantStageMoney(ref _grantedPrestigeMoney, _config.MoneyPrestigeStage);
                    // Without a GameManager or prestige object the baseline is 0, so progress then
                    // equals the clamped total.
                    _prestigeBaseline = _gameManager != null && _gameManager.Prestige != null
                        ? _gameManager.Prestige.Points
                        : 0;
                    BeginModalThenStickyAutoHide(_config.PrestigeIntro, _config.Prestige, () =>
                    {
                        _todo?.Show("Очки понтов", FormatPrestigeTodo(GetPrestigeProgress()));
                        TutorialBuildGate.AllowPrestigeItems();
                        SetBuildGuidance(true);
                        TickPrestige();
                    });
                    break;

                case TutorialStepId.SpecialOrdersIntro:
                    TutorialBuildGate.Clear();
                    // Clears any prestige room highlights that are left, before the HUD highlight
                    // moves to the special orders button.
                    HighlightUnopenedPrestigeRooms(false);
                    ApplyTutorialSpecialOrderCatalog();
                    // Spawns the two tutorial orders by their configured definition ids. Nothing
                    // happens when the service was not found.
                    _specialOrders?.TrySpawnTutorialOrders(
                        _config.TutorialResearchDefId,
                        _config.TutorialExperimentalDefId);
                    // Seeded from the panel's current visibility, so an already open panel passes
                    // the step on its next tick.
                    _specialPanelOpened = _specialOrdersPanel != null && _specialOrdersPanel.IsShown;
                    SetHudHighlight(true);
                    BeginModalThenStickyAutoHide(_config.SpecialIntroLines, _config.SpecialIntro, () =>
                    {
                        _todo?.Show("Особые заказы", _config.TodoOpenSpecial);
                    });
                    break;

                case TutorialStepId.CompleteSpecialOrders:
                    SetHudHighlight(false);
                    // The flags are reset, then rebuilt from the service's completed ids, so
                    // orders handed in before this step still count.
                    _researchDelivered = false;
                    _experimentalDelivered = false;
                    ScanAlreadyDeliveredTutorialOrders();
                    ShowStickyThenAutoHide(_config.SpecialWait, () =>
                    {
                        _todo?.Show("Особые заказы",
                            _config.TodoSpecialResearch,
                            _config.TodoSpecialExperimental);
                        TickSpecialComplete();
                    });
                    break;

                case TutorialStepId.Finale:
                    // Finale ends in CompleteTutorial, not Advance, which also loads the game
                    // scene.
                    BeginModalPages(_config.FinaleLines, CompleteTutorial);
                    break;

                case TutorialStepId.Done:
                    SkipAndComplete();
                    break;
            }
        }

        /// <summary>
        /// The next step is the enum value one higher, so the declaration order of TutorialStepId
        /// is the step order. For example, CameraPan is followed by CameraZoom. Gameplay panels are
        /// closed before each transition, and from Finale or later the tutorial completes instead.
        /// </summary>
        private void Advance()
        {
            if (!_running)
            {
                return;
            }

            DismissGameplayPanels();

            if (_step >= TutorialStepId.Finale)
            {
                CompleteTutorial();
                return;
            }

            TutorialStepId next = _step + 1;
            EnterStep(next);
            if (UseTimeline)
            {
                // EnterStep has already seeked the director, so this repeats the same seek when
                // UseTimeline is true.
                SyncTimelineToStep(next);
            }
        }

        private static void DismissGameplayPanels()
        {
            UiExclusiveHub.HideAllStatic();
        }
        /// <summary>
        /// Unscaled time keeps the director independent of Time.timeScale, and Hold keeps the final
        /// frame's state after the asset ends.
        /// </summary>
        private void ConfigureTimelineClock()
        {
            if (_timeline == null)
            {
                return;
            }

            _timeline.playOnAwake = false;
            _timeline.timeUpdateMode = DirectorUpdateMode.UnscaledGameTime;
            _timeline.extrapolationMode = DirectorWrapMode.Hold;
        }

        /// <summary>
        /// Seeks to the step's marker, evaluates once so every track shows that moment, and leaves
        /// the director paused. Without the Evaluate call, the seek would not be applied until the
        /// next director update.
        /// </summary>
        private void SyncTimelineToStep(TutorialStepId step)
        {
            if (_timeline == null || _timeline.playableAsset == null)
            {
                return;
            }

            double time = FindMarkerTime(step);
            _timeline.time = time;
            _timeline.Evaluate();
            _timeline.Pause();
        }

        /// <summary>
        /// Returns the time of the first TutorialStepMarker for the step on the asset's marker
        /// track. Without a marker track or a matching marker, the enum's integer value is used as
        /// seconds, so a step valued 5 seeks to 5.0.
        /// </summary>
        private double FindMarkerTime(TutorialStepId step)
        {
            TimelineAsset asset = _timeline != null ? _timeline.playableAsset as TimelineAsset : null;
            if (asset == null || asset.markerTrack == null)
            {
                return (int)step;
            }

            foreach (IMarker marker in asset.markerTrack.GetMarkers())
            {
                if (marker is TutorialStepMarker tutorialMarker && tutorialMarker.Step == step)
                {
                    return marker.time;
                }
            }

            return (int)step;
        }

        private void StopTimeline()
        {
            if (_timeline == null)
            {
                return;
            }

            _timeline.Stop();
        }

        /// <summary>
        /// Teardown happens before the scene load: highlights, build gate, timers and panels are
        /// cleared, the run is marked complete, and upkeep suppression is lifted.
        /// </summary>
        private void CompleteTutorial()
        {
            CleanupVisuals();
            TutorialBuildGate.Clear();
            CancelAutoHideSpeech();
            DismissGameplayPanels();
            _running = false;
            _step = TutorialStepId.Done;
            LabTutorialProgress.MarkCompleted();
            LabTutorialProgress.SuppressUpkeep = false;
            BindUpkeepGuard(false);
            _speech?.HideImmediate();
            _todo?.HideImmediate();
            _recap?.HideImmediate();
            SetHudHighlight(false);
            StopTimeline();

            Debug.Log("[Tutorial] Обучение завершено — переход в игру.", this);

            string sceneName = string.IsNullOrWhiteSpace(_gameSceneName)
                ? "TestPelneniaScene"
                : _gameSceneName.Trim();
            // If the scene is missing from Build Settings, the player stays in this scene with
            // everything torn down, and only a warning is logged.
            if (Application.CanStreamedLevelBeLoaded(sceneName))
            {
                SceneLoadingService.Load(sceneName, "Особняк зла…");
            }
            else
            {
                Debug.LogWarning(
                    $"[Tutorial] Сцена «{sceneName}» не в Build Settings.", this);
            }
        }

        /// <summary>
        /// Starting a sequence replaces any pending callback, so the previous sequence's onDone is
        /// dropped without being called.
        /// </summary>
        private void BeginModalPages(AssistantSpeechLine[] lines, Action onDone)
        {
            CancelAutoHideSpeech();
            _speechLines = lines;
            _speechPageIndex = 0;
            _speechPagesDone = onDone;
            ShowSpeechPage();
        }

        /// <summary>
        /// Returns the first count lines. When count covers the whole array, the original array is
        /// returned rather than a copy. For 4 lines and count 1 the result is a new one-element
        /// array. Null, empty or non-positive input gives an empty array.
        /// </summary>
        private static AssistantSpeechLine[] TakeSpeechLines(AssistantSpeechLine[] lines, int count)
        {
            if (lines == null || lines.Length == 0 || count <= 0)
            {
                return Array.Empty<AssistantSpeechLine>();
            }

            int take = Mathf.Min(count, lines.Length);
            if (take == lines.Length)
            {
                return lines;
            }

            var copy = new AssistantSpeechLine[take];
            Array.Copy(lines, copy, take);
            return copy;
        }

        private static AssistantSpeechLine[] SkipSpeechLines(AssistantSpeechLine[] lines, int skip)
        {
            if (lines == null || lines.Length == 0 || skip <= 0)
            {
                return lines ?? Array.Empty<AssistantSpeechLine>();
            }

            if (skip >= lines.Length)
            {
                return Array.Empty<AssistantSpeechLine>();
            }

            int count = lines.Length - skip;
            var copy = new AssistantSpeechLine[count];
            Array.Copy(lines, skip, copy, 0, count);
            return copy;
        }

        private void BeginModalThenSticky(
            AssistantSpeechLine[] introLines,
            AssistantSpeechLine sticky,
            Action onStickyShown = null)
        {
            BeginModalPages(introLines, () =>
            {
                ShowSticky(sticky);
                onStickyShown?.Invoke();
            });
        }

        private void BeginModalThenStickyAutoHide(
            AssistantSpeechLine[] introLines,
            AssistantSpeechLine sticky,
            Action onStickyShown = null)
        {
            // The auto-hide timer starts only after the intro pages end, so the sticky hint is
            // visible for the full delay.
            BeginModalPages(introLines, () => ShowStickyThenAutoHide(sticky, onStickyShown));
        }

        /// <summary>Sticky-подсказка без кнопки «Дальше» — скрывается через TaskSpeechHideDelay.</summary>
        private void ShowStickyThenAutoHide(AssistantSpeechLine line, Action onShown = null)
        {
            // Cancelling first keeps at most one auto-hide coroutine alive.
            CancelAutoHideSpeech();
            ShowSticky(line);
            onShown?.Invoke();

            // 4.5 seconds is used when no config is present.
            float delay = _config != null ? _config.TaskSpeechHideDelay : 4.5f;
            if (delay <= 0f)
            {
                _speech?.HideImmediate();
                return;
            }

            _autoHideSpeechCo = StartCoroutine(AutoHideSpeechAfter(delay));
        }

        private IEnumerator AutoHideSpeechAfter(float delay)
        {
            // Realtime waiting keeps working when timeScale is 0, and the 0.01 floor keeps the
            // wait positive.
            yield return new WaitForSecondsRealtime(Mathf.Max(0.01f, delay));
            _autoHideSpeechCo = null;
            if (!_running)
            {
                yield break;
            }

            // Не перебьём идущий модальный диалог.
            if (_speechPagesDone != null)
            {
                yield break;
            }

            _speech?.HideImmediate();
        }

        private void CancelAutoHideSpeech()
        {
            if (_autoHideSpeechCo == null)
            {
                return;
            }

            StopCoroutine(_autoHideSpeechCo);
            _autoHideSpeechCo = null;
        }

        /// <summary>
        /// With null or empty lines the callback runs synchronously. Otherwise each page but the
        /// last steps the index and recurses, and the last one fires the callback. With 3 lines,
        /// pages 0 and 1 lead on and page 2 finishes. The callback is cleared before it is invoked
        /// so that it can start a new sequence.
        /// </summary>
        private void ShowSpeechPage()
        {
            if (_speechLines == null || _speechLines.Length == 0)
            {
                Action fn = _speechPagesDone;
                _speechPagesDone = null;
                fn?.Invoke();
                return;
            }

            // The clamp keeps the index inside the array if it ever runs past the end.
            int index = Mathf.Clamp(_speechPageIndex, 0, _speechLines.Length - 1);
            AssistantSpeechLine line = _speechLines[index];
            bool last = _speechPageIndex >= _speechLines.Length - 1;

            ShowModal(line, last
                ? () =>
                {
                    Action fn = _speechPagesDone;
                    _speechPagesDone = null;
                    fn?.Invoke();
                }
                : () =>
                {
                    _speechPageIndex++;
                    ShowSpeechPage();
                });
        }

        /// <summary>
        /// Reads _config without a null check, so it may only be called after Begin has confirmed a
        /// config exists.
        /// </summary>
        private void ShowModal(AssistantSpeechLine line, Action onContinue)
        {
            _speech?.Show(
                line.Text,
                _config.AssistantPortrait,
                _config.AssistantName,
                TutorialSpeechMode.Modal,
                line.Voice,
                onContinue);
        }

        /// <summary>
        /// Sticky mode with no continue callback. It stays visible until the panel is hidden or
        /// another line replaces it.
        /// </summary>
        private void ShowSticky(AssistantSpeechLine line)
        {
            _speech?.Show(
                line.Text,
                _config.AssistantPortrait,
                _config.AssistantName,
                TutorialSpeechMode.Sticky,
                line.Voice,
                null);
        }

        private void CaptureCameraBaseline()
        {
            if (_camera == null)
            {
                return;
            }

            _panOrigin = _camera.TargetPosition;
            _zoomOrigin = _camera.CurrentDistance;
            _yawOrigin = _camera.CurrentYaw;
        }

        private void ResetWasdTracking()
        {
            _keyW = _keyA = _keyS = _keyD = false;
        }

        /// <summary>
        /// All four keys must have been pressed at some point during the step, and the camera
        /// target must be at least PanDistanceMeters in a straight line from the baseline. With a 2
        /// m threshold, moving 3 m advances once W, A, S and D have all been pressed, in any order.
        /// </summary>
        private void TickCameraPan()
        {
            if (!_listeningCamera)
            {
                return;
            }

            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null)
            {
                if (kb.wKey.wasPressedThisFrame) _keyW = true;
                if (kb.aKey.wasPressedThisFrame) _keyA = true;
                if (kb.sKey.wasPressedThisFrame) _keyS = true;
                if (kb.dKey.wasPressedThisFrame) _keyD = true;
            }

            if (!_keyW || !_keyA || !_keyS || !_keyD)
            {
                return;
            }

            if (_camera == null)
            {
                return;
            }

            float dist = Vector3.Distance(_panOrigin, _camera.TargetPosition);
            if (dist >= _config.PanDistanceMeters)
            {
                Advance();
            }
        }

        /// <summary>
        /// The absolute change counts, so zooming in or out by ZoomDeltaMeters both pass the step.
        /// </summary>
        private void TickCameraZoom()
        {
            if (!_listeningCamera || _camera == null)
            {
                return;
            }

            if (Mathf.Abs(_camera.CurrentDistance - _zoomOrigin) >= _config.ZoomDeltaMeters)
            {
                Advance();
            }
        }

        private void TickCameraRotate()
        {
            if (!_listeningCamera || _camera == null)
            {
                return;
            }

            // DeltaAngle handles the wrap at 360, so turning from 350° to 10° counts as 20°, not
            // 340°.
            float yaw = Mathf.Abs(Mathf.DeltaAngle(_yawOrigin, _camera.CurrentYaw));
            if (yaw >= _config.RotateYawDegrees)
            {
                Advance();
            }
        }

        /// <summary>
        /// The highlight is reapplied every frame while the lab is closed and removed right before
        /// advancing.
        /// </summary>
        private void TickOpenLab()
        {
            if (IsRoomOpen(_labRoom))
            {
                if (!_labOpenedSeen)
                {
                    _labOpenedSeen = true;
                }
                HighlightLab(false);
                Advance();
                return;
            }

            HighlightLab(true);
        }

        private void TickLabSetup()
        {
            if (_todo == null || !_todo.IsShown)
            {
                return;
            }

            bool colb = LabHasPlaced<CradleView>() || LabHasPlaced<MutationCradleView>();
            bool terminal = LabHasPlaced<TerminalView>();
            bool labTech = _labRoom != null
                && _labRoom.Room != null
                && _labRoom.Room.AssignedEmployeeCount > 0;

            _todo.SetDone(0, colb);
            _todo.SetDone(1, terminal);
            _todo.SetDone(2, labTech);

            // Furniture guidance is shown until both items are placed. Only then does the
            // highlight switch to hiring, using the "лаборант" token.
            bool needFurniture = !colb || !terminal;
            SetBuildGuidance(needFurniture);
            SetHireGuidance(!needFurniture && !labTech, "лаборант");

            if (_todo.AreAllDone())
            {
                _todo.HideImmediate();
                Advance();
            }
        }

        /// <summary>
        /// The running flag of the controller and a scan of placed flasks are both checked, because
        /// production can start outside that controller.
        /// </summary>
        private void TickStartGrowing()
        {
            if (_production != null && _production.IsRunning)
            {
                _productionStarted = true;
            }

            if (!_productionStarted && IsGrowProductionRunning())
            {
                _productionStarted = true;
            }

            if (_productionStarted)
            {
                Advance();
            }
        }

        /// <summary>
        /// The highlight follows the room's state every frame and is dropped before advancing.
        /// </summary>
        private void TickOpenWarehouse()
        {
            EnsureSupportRooms();
            bool warehouseOpen = IsRoomOpen(_warehouseRoom);
            SetRepairRoomHighlight(_warehouseRoom, !warehouseOpen);
            if (warehouseOpen)
            {
                SetRepairRoomHighlight(_warehouseRoom, false);
                Advance();
            }
        }

        private void TickWarehouseSetup()
        {
            EnsureSupportRooms();
            if (_todo == null || !_todo.IsShown)
            {
                return;
            }

            // The tank counts when the warehouse holds the configured PlaceableData or any item
            // whose display name contains "хранилищ".
            bool tank = RoomHasPlaceable(_warehouseRoom, _storageTank, "хранилищ");
            // A stockman counts when the room is staffed or when ShipmentRateService reports at
            // least one operational stockman.
            bool stockman = IsRoomStaffed(_warehouseRoom)
                            || IsRoomOperational(_warehouseRoom, needStockman: true);

            _todo.SetDone(0, tank);
            _todo.SetDone(1, stockman);

            SetBuildGuidance(!tank);
            SetHireGuidance(tank && !stockman, "кладовщик");

            if (_todo.AreAllDone())
            {
                _todo.HideImmediate();
                SetBuildGuidance(false);
                SetHireGuidance(false);
                BeginModalPages(_config.SalesIntro, Advance);
            }
        }

        private void TickOpenSales()
        {
            EnsureSupportRooms();
            bool salesOpen = IsRoomOpen(_salesRoom);
            SetRepairRoomHighlight(_salesRoom, !salesOpen);
            if (salesOpen)
            {
                SetRepairRoomHighlight(_salesRoom, false);
                Advance();
            }
        }

        /// <summary>
        /// Same structure as the warehouse check. Completion plays only the first OrdersMenuLines
        /// line, and OrdersMenuHint shows the rest.
        /// </summary>
        private void TickSalesSetup()
        {
            EnsureSupportRooms();
            if (_todo == null || !_todo.IsShown)
            {
                return;
            }

            bool table = RoomHasPlaceable(_salesRoom, _sellerTable, "стол продаж");
            bool seller = IsRoomStaffed(_salesRoom) || IsRoomOperational(_salesRoom, needSeller: true);

            _todo.SetDone(0, table);
            _todo.SetDone(1, seller);

            SetBuildGuidance(!table);
            SetHireGuidance(table && !seller, "продажник");

            if (_todo.AreAllDone())
            {
                _todo.HideImmediate();
                SetBuildGuidance(false);
                SetHireGuidance(false);
                BeginModalPages(TakeSpeechLines(_config.OrdersMenuLines, 1), Advance);
            }
        }

        private void TickPrestige()
        {
            if (_gameManager?.Prestige == null)
            {
                return;
            }

            int goal = _config.PrestigeGoal;
            int progress = GetPrestigeProgress();
            bool reached = progress >= goal;

            if (_todo != null && _todo.IsShown)
            {
                _todo.SetLabel(0, FormatPrestigeTodo(progress));
                _todo.SetDone(0, reached);
                if (!reached)
                {
                    TutorialBuildGate.AllowPrestigeItems();
                    SetBuildGuidance(true);
                    return;
                }

                SetBuildGuidance(false);
                TutorialBuildGate.Clear();
                HighlightUnopenedPrestigeRooms(false);
                _todo.HideImmediate();
                Advance();
                return;
            }

            if (reached)
            {
                SetBuildGuidance(false);
                TutorialBuildGate.Clear();
                HighlightUnopenedPrestigeRooms(false);
                Advance();
            }
        }

        /// <summary>
        /// Highlights only unopened prestige rooms when on is true. With false, it clears the
        /// highlight on every prestige room, open or not.
        /// </summary>
        private void HighlightUnopenedPrestigeRooms(bool on)
        {
            CacheRoomGrids();
            RoomGrid[] grids = _cachedRoomGrids;
            if (grids == null)
            {
                return;
            }

            for (int i = 0; i < grids.Length; i++)
            {
                RoomGrid grid = grids[i];
                Room room = grid != null ? grid.Room : null;
                if (room != null && IsPrestigeRoom(room))
                {
                    SetRepairRoomHighlight(grid, on && !room.IsOpen);
                }
            }
        }

        /// <summary>
        /// Counts either total points or points earned since the step began, whichever is larger,
        /// each clamped to the goal. With goal 100, baseline 40 and total 70, earned is 30, so
        /// progress is 70. A total of 150 gives 100.
        /// </summary>
        private int GetPrestigeProgress()
        {
            if (_gameManager?.Prestige == null || _config == null)
            {
                return 0;
            }

            int goal = _config.PrestigeGoal;
            int total = _gameManager.Prestige.Points;
            int earned = Mathf.Max(0, total - _prestigeBaseline);
            int fromTotal = Mathf.Clamp(total, 0, goal);
            int fromEarned = Mathf.Clamp(earned, 0, goal);
            return Mathf.Max(fromTotal, fromEarned);
        }

        private string FormatPrestigeTodo(int progress)
        {
            // Without a config the goal shown is 100 with a default label, for example "label
            // (70/100)".
            int goal = _config != null ? _config.PrestigeGoal : 100;
            int shown = Mathf.Clamp(progress, 0, goal);
            string label = _config != null ? _config.TodoPrestige : "Набрать Очки Понтов";
            return $"{label} ({shown}/{goal})";
        }

        /// <summary>
        /// Either the Opened event flag or the panel currently being shown passes the step.
        /// </summary>
        private void TickSpecialIntro()
        {
            if (_specialPanelOpened || (_specialOrdersPanel != null && _specialOrdersPanel.IsShown))
            {
                _specialPanelOpened = true;
                if (_todo != null && _todo.IsShown)
                {
                    _todo.SetDone(0, true);
                    _todo.HideImmediate();
                }

                Advance();
            }
        }

        private void TickSpecialComplete()
        {
            if (_todo != null && _todo.IsShown)
            {
                _todo.SetDone(0, _researchDelivered);
                _todo.SetDone(1, _experimentalDelivered);

                if (!_todo.AreAllDone())
                {
                    return;
                }

                _todo.HideImmediate();
                Advance();
                return;
            }

            if (_researchDelivered && _experimentalDelivered)
            {
                Advance();
            }
        }

        /// <summary>
        /// The camera keeps its current view while moving to the lab, and input is unlocked in the
        /// completion callback.
        /// </summary>
        private void FocusLab()
        {
            if (_camera == null)
            {
                return;
            }

            if (!TryGetLabLookPoint(out Vector3 lookPoint))
            {
                return;
            }

            _camera.FocusKeepingView(lookPoint, 0.85f, () => _camera.SetInputLocked(false));
        }

        private void FocusRoom(RoomGrid grid)
        {
            if (_camera == null || grid == null)
            {
                return;
            }

            if (!TryGetRoomLookPoint(grid, out Vector3 lookPoint))
            {
                return;
            }

            _camera.FocusKeepingView(lookPoint, 0.85f, () => _camera.SetInputLocked(false));
        }

        /// <summary>
        /// Prefers the centre of the room's darken volume renderer, then the grid's position. It
        /// returns true for any non-null grid.
        /// </summary>
        private static bool TryGetRoomLookPoint(RoomGrid grid, out Vector3 lookPoint)
        {
            lookPoint = Vector3.zero;
            if (grid == null)
            {
                return false;
            }

            if (TryGetDarkenLookPoint(grid.GetComponentInChildren<RoomDarkenVolume>(true), out lookPoint))
            {
                return true;
            }

            lookPoint = grid.transform.position;
            return true;
        }

        /// <summary>
        /// Priority order: manual focus point, lab darken volume, lab grid position, then the
        /// selection lab's position. False only when none is available.
        /// </summary>
        private bool TryGetLabLookPoint(out Vector3 lookPoint)
        {
            lookPoint = Vector3.zero;

            if (_useManualLabTarget && _manualLabFocusPoint != null)
            {
                lookPoint = _manualLabFocusPoint.position;
                return true;
            }

            if (TryGetDarkenLookPoint(_labDarkenVolume, out lookPoint))
            {
                return true;
            }

            if (_labRoom != null)
            {
                lookPoint = _labRoom.transform.position;
                return true;
            }

            if (_selectionLab != null)
            {
                lookPoint = _selectionLab.transform.position;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the renderer's bounds centre when present, else the volume's transform position.
        /// </summary>
        private static bool TryGetDarkenLookPoint(RoomDarkenVolume darken, out Vector3 lookPoint)
        {
            lookPoint = Vector3.zero;
            if (darken == null)
            {
                return false;
            }

            Renderer renderer = darken.GetComponent<Renderer>();
            lookPoint = renderer != null ? renderer.bounds.center : darken.transform.position;
            return true;
        }

        /// <summary>
        /// Manual targeting wins. Otherwise the named gothic room is tried, and failing that, every
        /// grid with a Room and no LabInteractable below it is scored: +8 when available for
        /// repair, +3 with a darken volume, +5 when its type name contains "лаборатор". A
        /// repairable grid with a darken volume scores 11 and beats a name-only 5. Ties keep the
        /// first grid found, and FindObjectsSortMode.None gives no set order.
        /// </summary>
        private void SelectRepairableLabTarget()
        {
            if (_useManualLabTarget)
            {
                if (_manualLabInteractable != null)
                {
                    _selectionLab = _manualLabInteractable;
                }

                if (_manualLabRoom != null)
                {
                    _labRoom = _manualLabRoom;
                }
                else if (_labRoom == null && _selectionLab != null)
                {
                    _labRoom = _selectionLab.GetComponentInParent<RoomGrid>();
                }

                if (_selectionLab == null && _labRoom != null)
                {
                    _selectionLab = _labRoom.GetComponentInChildren<LabInteractable>(true);
                }

                // Both outline references point to the same component from the selected
                // interactable.
                _labRepairOutline = _selectionLab?.GetComponent<OutlineHighlighter>();
                _labOutline = _selectionLab?.GetComponent<OutlineHighlighter>();

                if (_manualLabDarkenVolume != null)
                {
                    _labDarkenVolume = _manualLabDarkenVolume;
                }
                else
                {
                    _labDarkenVolume = _selectionLab?.GetComponentInChildren<RoomDarkenVolume>(true);
                }

                if (_labDarkenVolume == null && _labRoom != null)
                {
                    _labDarkenVolume = _labRoom.GetComponentInChildren<RoomDarkenVolume>(true);
                }

                return;
            }

            if (TryBindGothicRepairRoom())
            {
                return;
            }

            RoomGrid[] grids = FindObjectsByType<RoomGrid>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            RoomGrid best = null;
            // Starting at int.MinValue means any eligible grid wins, even one scoring 0.
            int bestScore = int.MinValue;

            for (int i = 0; i < grids.Length; i++)
            {
                RoomGrid grid = grids[i];
                if (grid == null || grid.Room == null)
                {
                    continue;
                }

                if (grid.GetComponentInChildren<LabInteractable>(true) != null)
                {
                    continue;
                }

                int score = 0;
                if (grid.Room.AccessState == RoomAccessState.AvailableForRepair)
                {
                    score += 8;
                }

                if (grid.GetComponentInChildren<RoomDarkenVolume>(true) != null)
                {
                    score += 3;
                }

                if (RoomNameContains(grid, "лаборатор"))
                {
                    score += 5;
                }

                if (score > bestScore)
                {
                    best = grid;
                    bestScore = score;
                }
            }

            if (best != null)
            {
                BindRepairRoom(best.gameObject);
            }
        }

        /// <summary>
        /// Tries the configured name, then "Lab_Gothic", then the first grid whose type name
        /// contains "готическ" or whose object name contains "gothic".
        /// </summary>
        private bool TryBindGothicRepairRoom()
        {
            GameObject go = FindNamedObject(_labRepairTargetName);
            if (go == null)
            {
                go = FindNamedObject("Lab_Gothic");
            }

            if (go == null)
            {
                RoomGrid[] grids = FindObjectsByType<RoomGrid>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                for (int i = 0; i < grids.Length; i++)
                {
                    RoomGrid grid = grids[i];
                    if (grid == null)
                    {
                        continue;
                    }

                    if (RoomNameContains(grid, "готическ") || NameContains(grid.gameObject, "gothic"))
                    {
                        go = grid.gameObject;
                        break;
                    }
                }
            }

            if (go == null)
            {
                return false;
            }

            BindRepairRoom(go);
            return true;
        }

        /// <summary>
        /// The grid is taken from the object itself, then its parents, then its children. Hooks are
        /// rebound while running so that the lab Opened handler is attached to the newly bound
        /// room.
        /// </summary>
        private void BindRepairRoom(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            RoomGrid grid = go.GetComponent<RoomGrid>()
                            ?? go.GetComponentInParent<RoomGrid>(true)
                            ?? go.GetComponentInChildren<RoomGrid>(true);
            if (grid != null)
            {
                _labRoom = grid;
            }

            _labDarkenVolume = go.GetComponentInChildren<RoomDarkenVolume>(true);
            if (_labDarkenVolume == null && _labRoom != null)
            {
                _labDarkenVolume = _labRoom.GetComponentInChildren<RoomDarkenVolume>(true);
            }

            LabInteractable interactable = go.GetComponent<LabInteractable>()
                                           ?? go.GetComponentInChildren<LabInteractable>(true);
            if (interactable != null)
            {
                _selectionLab = interactable;
            }

            OutlineHighlighter outline = go.GetComponentInChildren<OutlineHighlighter>(true);
            _labRepairOutline = outline;
            _labOutline = outline;

            if (_running)
            {
                BindHooks(true);
            }
        }

        /// <summary>
        /// GameObject.Find needs an exact name and finds only active objects. The fallback is a
        /// case-insensitive substring match over all transforms, inactive ones included, returning
        /// the first match in no set order.
        /// </summary>
        private static GameObject FindNamedObject(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            GameObject exact = GameObject.Find(token);
            if (exact != null)
            {
                return exact;
            }

            Transform[] all = FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                Transform tr = all[i];
                if (tr != null && NameContains(tr.gameObject, token))
                {
                    return tr.gameObject;
                }
            }

            return null;
        }

        private static bool NameContains(GameObject go, string token)
        {
            return go != null
                   && !string.IsNullOrEmpty(token)
                   && go.name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void HighlightLab(bool on)
        {
            SetRepairRoomHighlight(_labRoom, on);
        }

        /// <summary>
        /// Prefers the room's RoomAccessVisual, enabling repair hover and forcing the hover state.
        /// The visual is tracked so it can be cleared later. Without one, it falls back to an
        /// OutlineHighlighter under the grid, then the lab repair outline, then the selection lab's
        /// outline.
        /// </summary>
        private void SetRepairRoomHighlight(RoomGrid grid, bool on)
        {
            if (grid == null)
            {
                return;
            }

            RoomAccessVisual access = GetAccessVisual(grid);
            if (access != null)
            {
                access.SetRepairHoverAllowed(true);
                access.SetForcedHover(on);
                if (!on)
                {
                    access.SetHovered(false);
                }

                if (on)
                {
                    if (!_forcedRepairVisuals.Contains(access))
                    {
                        _forcedRepairVisuals.Add(access);
                    }
                }
                else
                {
                    _forcedRepairVisuals.Remove(access);
                }

                return;
            }

            OutlineHighlighter oh = grid.GetComponentInChildren<OutlineHighlighter>(true) ?? _labRepairOutline;
            if (oh != null)
            {
                oh.SetHighlighted(on);
                return;
            }

            if (_selectionLab == null)
            {
                return;
            }

            if (_labOutline == null)
            {
                _labOutline = _selectionLab.GetComponent<OutlineHighlighter>();
            }

            _labOutline?.SetHighlighted(on);
        }

        /// <summary>
        /// Turns off every forced hover recorded since the last clear, plus both lab outlines, and
        /// empties the list.
        /// </summary>
        private void ClearRepairHighlights()
        {
            for (int i = 0; i < _forcedRepairVisuals.Count; i++)
            {
                RoomAccessVisual visual = _forcedRepairVisuals[i];
                if (visual != null)
                {
                    visual.SetForcedHover(false);
                    visual.SetHovered(false);
                }
            }

            _forcedRepairVisuals.Clear();
            _labRepairOutline?.SetHighlighted(false);
            _labOutline?.SetHighlighted(false);
        }

        private static RoomAccessVisual GetAccessVisual(RoomGrid grid)
        {
            if (grid == null)
            {
                return null;
            }

            return grid.GetComponent<RoomAccessVisual>()
                   ?? grid.GetComponentInChildren<RoomAccessVisual>(true);
        }

        /// <summary>
        /// The same highlight object serves build and hire guidance, so turning this off also hides
        /// any guidance arrow. This is why EnterStep clears it before setting up guidance.
        /// </summary>
        private void SetHudHighlight(bool on)
        {
            if (_hudHighlight == null)
            {
                return;
            }

            if (on && _specialOrdersHud != null)
            {
                RectTransform btn = _specialOrdersHud.OpenButtonRect;
                if (btn != null)
                {
                    _hudHighlight.AttachTo(btn);
                }
            }

            _hudHighlight.SetActive(on);
        }

        /// <summary>
        /// Turning it off does nothing when it is already inactive. Turning it on first turns hire
        /// guidance off, resolves the build UI on the first activation, and re-syncs on every call,
        /// since the ticks call this each frame.
        /// </summary>
        private void SetBuildGuidance(bool on)
        {
            if (!on)
            {
                if (!_buildGuidanceActive)
                {
                    return;
                }

                _buildGuidanceActive = false;
                ClearBuildGuidanceVisuals();
                return;
            }

            if (_hireGuidanceActive)
            {
                SetHireGuidance(false);
            }

            bool wasActive = _buildGuidanceActive;
            _buildGuidanceActive = true;
            if (!wasActive)
            {
                ResolveBuildUi();
            }

            SyncBuildGuidance();
        }

        /// <summary>
        /// With the catalog panel open, the allowed items inside it are highlighted. With it
        /// closed, the HUD highlight points at the button that opens it. This runs on each guidance
        /// call and on every panel visibility change.
        /// </summary>
        private void SyncBuildGuidance()
        {
            if (!_buildGuidanceActive)
            {
                return;
            }

            ResolveBuildUi();

            bool panelOpen = _buildPanel != null && _buildPanel.IsShown;
            if (panelOpen)
            {
                SetBuildButtonHighlight(false);
                _buildPanel.SetTutorialAllowedHighlight(true);
            }
            else
            {
                _buildPanel?.SetTutorialAllowedHighlight(false);
                SetBuildButtonHighlight(true);
            }
        }

        private void SetBuildButtonHighlight(bool on)
        {
            if (_hudHighlight == null)
            {
                return;
            }

            if (on)
            {
                RectTransform btn = ResolveBuildOpenButton();
                if (btn == null)
                {
                    _hudHighlight.SetActive(false);
                    return;
                }

                _hudHighlight.AttachTo(btn);
                _hudHighlight.SetActive(true);
            }
            else
            {
                _hudHighlight.SetActive(false);
            }
        }

        /// <summary>
        /// Mirrors SetBuildGuidance. A blank token keeps the previous one, so repeated calls from
        /// the ticks do not need to pass it again.
        /// </summary>
        private void SetHireGuidance(bool on, string roleToken = null)
        {
            if (!on)
            {
                if (!_hireGuidanceActive)
                {
                    return;
                }

                _hireGuidanceActive = false;
                _hireRoleToken = null;
                ClearHireGuidanceVisuals();
                return;
            }

            if (_buildGuidanceActive)
            {
                SetBuildGuidance(false);
            }

            _hireRoleToken = string.IsNullOrWhiteSpace(roleToken) ? _hireRoleToken : roleToken;

            bool wasActive = _hireGuidanceActive;
            _hireGuidanceActive = true;
            if (!wasActive)
            {
                ResolveEmployeeUi();
            }

            SyncHireGuidance();
        }

        /// <summary>
        /// With the employee catalog open, matching role views pulse. With it closed, the open
        /// button is highlighted instead.
        /// </summary>
        private void SyncHireGuidance()
        {
            if (!_hireGuidanceActive)
            {
                return;
            }

            ResolveEmployeeUi();

            bool panelOpen = _employeeCatalog != null && _employeeCatalog.IsShown;
            if (panelOpen)
            {
                SetHireButtonHighlight(false);
                ApplyHireRolePulses(true);
            }
            else
            {
                ApplyHireRolePulses(false);
                SetHireButtonHighlight(true);
            }
        }

        private void SetHireButtonHighlight(bool on)
        {
            if (_hudHighlight == null)
            {
                return;
            }

            if (on)
            {
                RectTransform btn = ResolveEmployeeOpenButton();
                if (btn == null)
                {
                    _hudHighlight.SetActive(false);
                    return;
                }

                _hudHighlight.AttachTo(btn);
                _hudHighlight.SetActive(true);
            }
            else
            {
                _hudHighlight.SetActive(false);
            }
        }

        /// <summary>
        /// Scans every EmployeeRoleView, inactive ones included, on each call. Every view gets a
        /// pulse state, so views that do not match are switched off rather than left pulsing.
        /// </summary>
        private void ApplyHireRolePulses(bool on)
        {
            EmployeeRoleView[] views = FindObjectsByType<EmployeeRoleView>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (views == null)
            {
                return;
            }

            for (int i = 0; i < views.Length; i++)
            {
                EmployeeRoleView view = views[i];
                if (view == null)
                {
                    continue;
                }

                bool match = on && RoleViewMatches(view, _hireRoleToken);
                TutorialUiPulse pulse = TutorialUiPulse.Ensure(view);
                pulse?.SetActive(match);
            }
        }

        /// <summary>
        /// Matches when any TextMeshPro text, then any legacy UI Text, under the view contains the
        /// token case-insensitively.
        /// </summary>
        private static bool RoleViewMatches(EmployeeRoleView view, string token)
        {
            if (view == null || string.IsNullOrEmpty(token))
            {
                return false;
            }

            TMP_Text[] tmps = view.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < tmps.Length; i++)
            {
                TMP_Text t = tmps[i];
                if (t != null && !string.IsNullOrEmpty(t.text)
                    && t.text.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            Text[] legacy = view.GetComponentsInChildren<Text>(true);
            for (int j = 0; j < legacy.Length; j++)
            {
                Text t = legacy[j];
                if (t != null && !string.IsNullOrEmpty(t.text)
                    && t.text.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the HUD's rect when available, else an active object named "BuildOpenButton".
        /// </summary>
        private RectTransform ResolveBuildOpenButton()
        {
            if (_buildHud != null && _buildHud.OpenButtonRect != null)
            {
                return _buildHud.OpenButtonRect;
            }

            GameObject go = GameObject.Find("BuildOpenButton");
            return go != null ? go.transform as RectTransform : null;
        }

        /// <summary>
        /// Found only by the exact active object name "EmployeeOpenButton". Without it, hire
        /// guidance shows no HUD arrow.
        /// </summary>
        private RectTransform ResolveEmployeeOpenButton()
        {
            GameObject go = GameObject.Find("EmployeeOpenButton");
            return go != null ? go.transform as RectTransform : null;
        }

        private void ResolveBuildUi()
        {
            if (_buildHud == null)
            {
                _buildHud = FindFirstObjectByType<BuildCatalogHud>(FindObjectsInactive.Include);
            }

            if (_buildPanel == null)
            {
                _buildPanel = BuildCatalogPanel.Instance
                              ?? FindFirstObjectByType<BuildCatalogPanel>(FindObjectsInactive.Include);
            }
        }

        private void ResolveEmployeeUi()
        {
            if (_employeeCatalog == null)
            {
                _employeeCatalog = EmployeeCatalogController.Instance
                                  ?? FindFirstObjectByType<EmployeeCatalogController>(FindObjectsInactive.Include);
            }
        }

        /// <summary>
        /// The HUD highlight stays on while hire guidance is active, because both share it.
        /// </summary>
        private void ClearBuildGuidanceVisuals()
        {
            _buildPanel?.SetTutorialAllowedHighlight(false);
            if (!_hireGuidanceActive && _hudHighlight != null)
            {
                _hudHighlight.SetActive(false);
            }
        }

        private void ClearHireGuidanceVisuals()
        {
            ApplyHireRolePulses(false);
            if (!_buildGuidanceActive && _hudHighlight != null)
            {
                _hudHighlight.SetActive(false);
            }
        }

        /// <summary>
        /// Keeps the highlight in step with the player opening or closing the build catalog while
        /// guidance is active.
        /// </summary>
        private void OnBuildPanelVisibilityChanged(bool shown)
        {
            if (_buildGuidanceActive)
            {
                SyncBuildGuidance();
            }
        }

        private void CleanupVisuals()
        {
            ClearRepairHighlights();
            SetHudHighlight(false);
            SetBuildGuidance(false);
            SetHireGuidance(false);
        }

        /// <summary>
        /// Money is reset to StartingMoney, or 0 without a config, and the upkeep baseline is taken
        /// after the reset so the reset is not counted as upkeep.
        /// </summary>
        private void PrepareTutorialEconomy()
        {
            Economy econ = _gameManager != null ? _gameManager.Economy : null;
            if (econ != null)
            {
                econ.Restore(_config != null ? _config.StartingMoney : 0d);
            }

            CacheRoomGrids();
            LockRepairableRooms();

            if (econ != null)
            {
                _lastMoneyForUpkeep = econ.Money;
            }
        }

        /// <summary>
        /// Разовый грант на текущем шаге обучения.
        /// После выдачи баланс запоминается для LateUpdate-сторожа.
        /// </summary>
        private void GrantStageMoney(ref bool granted, double amount)
        {
            if (granted || amount <= 0d)
            {
                return;
            }

            Economy econ = _gameManager != null ? _gameManager.Economy : null;
            if (econ == null)
            {
                return;
            }

            econ.Receive(amount);
            granted = true;
            _lastMoneyForUpkeep = econ.Money;
        }

        private void CacheRoomGrids()
        {
            _cachedRoomGrids = FindObjectsByType<RoomGrid>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
        }

        /// <summary>
        /// A room counts as prestige when opening it awards more than 0 prestige points.
        /// </summary>
        private static bool IsPrestigeRoom(Room room)
        {
            return room?.RoomData != null && room.RoomData.PrestigeOnOpen > 0;
        }

        /// <summary>
        /// The allow set is emptied, and every unopened room goes back to LockedByProgression.
        /// Rooms that are already open are left alone.
        /// </summary>
        private void LockRepairableRooms()
        {
            _repairAllowed.Clear();

            CacheRoomGrids();
            RoomGrid[] grids = _cachedRoomGrids;
            for (int i = 0; i < grids.Length; i++)
            {
                Room room = grids[i] != null ? grids[i].Room : null;
                if (room != null && !room.IsOpen)
                {
                    room.RestoreAccessState(RoomAccessState.LockedByProgression);
                }
            }
        }

        /// <summary>
        /// Prestige rooms are refused before PrestigeChallenge. Open rooms are still added to the
        /// allow set. A room that is not yet repairable and fails TryUnlockForRepair is logged and
        /// left out of the set, so the lock policy keeps it locked.
        /// </summary>
        private void UnlockRoomForRepair(RoomGrid grid)
        {
            if (grid == null)
            {
                return;
            }

            Room room = grid.Room;
            if (room == null)
            {
                return;
            }

            if (IsPrestigeRoom(room) && _step < TutorialStepId.PrestigeChallenge)
            {
                return;
            }

            if (room.IsOpen)
            {
                _repairAllowed.Add(room);
                return;
            }

            if (room.AccessState != RoomAccessState.AvailableForRepair && !room.TryUnlockForRepair())
            {
                Debug.LogWarning(
                    $"[Tutorial] Не удалось открыть ремонт: {grid.name}, state={room.AccessState}.");
                return;
            }

            _repairAllowed.Add(room);
        }

        /// <summary>
        /// Goes over all unopened rooms regardless of prestige value, and adds each one that is or
        /// becomes repairable to the allow set.
        /// </summary>
        private void UnlockPrestigeRooms()
        {
            CacheRoomGrids();
            RoomGrid[] grids = _cachedRoomGrids;
            for (int i = 0; i < grids.Length; i++)
            {
                RoomGrid grid = grids[i];
                Room room = grid != null ? grid.Room : null;
                if (room == null || room.IsOpen)
                {
                    continue;
                }

                if (room.AccessState == RoomAccessState.AvailableForRepair || room.TryUnlockForRepair())
                {
                    _repairAllowed.Add(room);
                }
            }
        }

        /// <summary>
        /// Runs each LateUpdate while the tutorial is active and once when a support room step
        /// starts. Rooms in the allow set that were relocked are unlocked again, and every other
        /// unopened room that is not LockedByProgression is relocked. Before PrestigeChallenge,
        /// prestige rooms are relocked even when they are in the set.
        /// </summary>
        private void EnforceRoomLockPolicy()
        {
            if (!_running || _step == TutorialStepId.Done)
            {
                return;
            }

            if (Time.frameCount % 30 == 0)
            {
                CacheRoomGrids();
            }
            else if (_cachedRoomGrids == null)
            {
                CacheRoomGrids();
            }

            bool prestigeAllowed = _step >= TutorialStepId.PrestigeChallenge;

            RoomGrid[] grids = _cachedRoomGrids;
            for (int i = 0; i < grids.Length; i++)
            {
                Room room = grids[i] != null ? grids[i].Room : null;
                if (room == null || room.IsOpen)
                {
                    continue;
                }

                bool allow = _repairAllowed.Contains(room);

                if (!prestigeAllowed && IsPrestigeRoom(room))
                {
                    allow = false;
                }

                if (allow)
                {
                    if (room.AccessState == RoomAccessState.LockedByProgression)
                    {
                        room.TryUnlockForRepair();
                    }
                }
                else if (room.AccessState != RoomAccessState.LockedByProgression)
                {
                    room.RestoreAccessState(RoomAccessState.LockedByProgression);
                }
            }
        }

        /// <summary>
        /// Unsubscribing before subscribing keeps at most one subscription, however many times this
        /// is called.
        /// </summary>
        private void BindUpkeepGuard(bool bind)
        {
            if (_worldClock == null)
            {
                _worldClock = WorldClock.Resolve();
            }

            if (_worldClock == null)
            {
                return;
            }

            _worldClock.WeekChanged -= OnTutorialWeekChanged;
            if (bind)
            {
                _worldClock.WeekChanged += OnTutorialWeekChanged;
            }
        }

        private void OnTutorialWeekChanged()
        {
            _refundUpkeepPending = true;
        }

        /// <summary>
        /// Runs after every Update, so the room policy sees the state left by that frame's ticks.
        /// On a week change the refund is the money lost since the last LateUpdate, capped at the
        /// roster's weekly salaries. Last 1000, now 850, salaries 120 gives a refund of 120 and a
        /// balance of 970. A loss of 80 refunds 80.
        /// </summary>
        private void LateUpdate()
        {
            if (_running)
            {
                EnforceRoomLockPolicy();
            }

            Economy econ = _gameManager != null ? _gameManager.Economy : null;
            if (econ == null)
            {
                return;
            }

            if (_refundUpkeepPending && LabTutorialProgress.SuppressUpkeep)
            {
                _refundUpkeepPending = false;
                double lost = _lastMoneyForUpkeep - econ.Money;
                double expectedWeek = SumAssignedWeekSalaries();
                if (lost > 0d && expectedWeek > 0d)
                {
                    double refund = Math.Min(lost, expectedWeek);
                    econ.Receive(refund);
                }
            }

            // The baseline follows the balance every frame, so only the drop in the frame of the
            // week change is treated as upkeep.
            _lastMoneyForUpkeep = econ.Money;
        }

        /// <summary>
        /// Adds WeekSalary for every employee in the roster that has role data, whether or not they
        /// are assigned to a room.
        /// </summary>
        private double SumAssignedWeekSalaries()
        {
            EmployeeRoster roster = _gameManager != null ? _gameManager.EmployeeRoster : null;
            if (roster == null)
            {
                return 0d;
            }

            double sum = 0d;
            IReadOnlyList<Employee> all = roster.Employees;
            for (int i = 0; i < all.Count; i++)
            {
                Employee emp = all[i];
                if (emp?.RoleData != null)
                {
                    sum += emp.RoleData.WeekSalary;
                }
            }

            return sum;
        }

        private static bool IsRoomOpen(RoomGrid grid)
        {
            return grid != null && grid.Room != null && grid.Room.IsOpen;
        }

        /// <summary>
        /// A staffed room passes at once. Otherwise the room must be open, and the matching service
        /// must report at least one operational stockman or seller. With neither flag set, the
        /// result is false.
        /// </summary>
        private bool IsRoomOperational(RoomGrid grid, bool needStockman = false, bool needSeller = false)
        {
            if (IsRoomStaffed(grid))
            {
                return true;
            }

            if (!IsRoomOpen(grid) || _gameManager == null)
            {
                return false;
            }

            if (needStockman)
            {
                ShipmentRateService shipment = _gameManager.ShipmentRateService;
                return shipment != null && shipment.GetOperationalStockmanCount() > 0;
            }

            if (needSeller)
            {
                SalesCapacityService sales = _gameManager.SalesCapacityService;
                return sales != null && sales.GetOperationalSellerCount() > 0;
            }

            return false;
        }

        private bool IsSupportRoomReady(RoomGrid preferred, string nameToken)
        {
            if (IsRoomStaffed(preferred) || IsRoomOperational(preferred,
                    needStockman: nameToken == "склад",
                    needSeller: nameToken == "продаж"))
            {
                return true;
            }

            RoomGrid[] grids = FindObjectsByType<RoomGrid>(
                FindObjectsInactive.Exclude,
                FindObjectsSortMode.None);
            for (int i = 0; i < grids.Length; i++)
            {
                RoomGrid grid = grids[i];
                if (!RoomNameContains(grid, nameToken))
                {
                    continue;
                }

                if (IsRoomStaffed(grid))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Open and either having assigned employees or being able to run its processes.
        /// </summary>
        private static bool IsRoomStaffed(RoomGrid grid)
        {
            if (!IsRoomOpen(grid))
            {
                return false;
            }

            return grid.Room.AssignedEmployeeCount > 0 || grid.CanRunProcesses();
        }

        /// <summary>
        /// Matches against the room type's display name, not the GameObject name,
        /// case-insensitively.
        /// </summary>
        private static bool RoomNameContains(RoomGrid grid, string token)
        {
            if (grid == null || string.IsNullOrEmpty(token))
            {
                return false;
            }

            var rt = grid.RoomData != null ? grid.RoomData.RoomType : null;
            string display = rt != null ? rt.DisplayName : null;
            return !string.IsNullOrEmpty(display)
                   && display.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns at once when both rooms are known. Otherwise it scans active, non-prestige grids
        /// and takes the first warehouse and first sales match. Because the ticks call it every
        /// frame, this scan repeats while either room is still missing.
        /// </summary>
        private void EnsureSupportRooms()
        {
            if (_warehouseRoom != null && _salesRoom != null)
            {
                return;
            }

            RoomGrid[] grids = FindObjectsByType<RoomGrid>(
                FindObjectsInactive.Exclude,
                FindObjectsSortMode.None);

            for (int i = 0; i < grids.Length; i++)
            {
                RoomGrid grid = grids[i];
                if (grid == null || IsPrestigeRoom(grid.Room))
                {
                    continue;
                }

                if (_warehouseRoom == null && RoomNameContains(grid, "склад"))
                {
                    _warehouseRoom = grid;
                }

                if (_salesRoom == null && RoomNameContains(grid, "продаж"))
                {
                    _salesRoom = grid;
                }

                if (_warehouseRoom != null && _salesRoom != null)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// An item matches by reference to the preferred data, or by its display name containing
        /// the token. With no preferred data and an empty token, nothing matches.
        /// </summary>
        private static bool RoomHasPlaceable(RoomGrid grid, PlaceableData preferred, string nameToken)
        {
            if (grid == null)
            {
                return false;
            }

            foreach (PlacedItem item in grid.PlacedItems)
            {
                if (item == null || item.Data == null)
                {
                    continue;
                }

                if (preferred != null && ReferenceEquals(item.Data, preferred))
                {
                    return true;
                }

                if (!string.IsNullOrEmpty(nameToken)
                    && !string.IsNullOrEmpty(item.Data.DisplayName)
                    && item.Data.DisplayName.IndexOf(nameToken, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Предметы ищем у комнаты лаборатории, затем у других комнат с LabInteractable.
        /// </summary>
        private bool LabHasPlaced<T>() where T : Component
        {
            if (RoomHasPlaced(_labRoom))
            {
                return true;
            }

            RoomGrid[] grids = FindObjectsByType<RoomGrid>(
                FindObjectsInactive.Exclude,
                FindObjectsSortMode.None);
            for (int i = 0; i < grids.Length; i++)
            {
                RoomGrid grid = grids[i];
                if (grid == null || ReferenceEquals(grid, _labRoom))
                {
                    continue;
                }

                if (grid.GetComponentInChildren<LabInteractable>(true) == null)
                {
                    continue;
                }

                if (RoomHasPlaced(grid))
                {
                    return true;
                }
            }

            return false;

            bool RoomHasPlaced(RoomGrid grid)
            {
                if (grid == null)
                {
                    return false;
                }

                foreach (PlacedItem item in grid.PlacedItems)
                {
                    if (item != null && item.GetComponentInChildren<T>(true) != null)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>Идёт ли выращивание в размещённых колбах (не призрак).</summary>
        private bool IsGrowProductionRunning()
        {
            CradleView[] cradles = FindObjectsByType<CradleView>(
                FindObjectsInactive.Exclude,
                FindObjectsSortMode.None);
            for (int i = 0; i < cradles.Length; i++)
            {
                CradleView view = cradles[i];
                if (!IsPlacedFurniture(view))
                {
                    continue;
                }

                Cradle cradle = view.Cradle;
                if (cradle != null && !cradle.IsIdle)
                {
                    return true;
                }
            }

            MutationCradleView[] mutations = FindObjectsByType<MutationCradleView>(
                FindObjectsInactive.Exclude,
                FindObjectsSortMode.None);
            for (int i = 0; i < mutations.Length; i++)
            {
                MutationCradleView view = mutations[i];
                if (!IsPlacedFurniture(view))
                {
                    continue;
                }

                MutationCradle cradle = view.Cradle;
                if (cradle != null && cradle.IsBatchActive)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A view counts as placed furniture only when its PlacedItem belongs to a RoomGrid.
        /// </summary>
        private static bool IsPlacedFurniture(Component view)
        {
            if (view == null)
            {
                return false;
            }

            PlacedItem placed = view.GetComponent<PlacedItem>();
            return placed != null && placed.RoomGrid != null;
        }

        private void ScanAlreadyDeliveredTutorialOrders()
        {
            if (_specialOrders == null || _config == null)
            {
                return;
            }

            // The service keeps the def ids of the orders handed in; the tutorial's own defs count.
            foreach (string id in _specialOrders.CompletedDefinitionIds)
            {
                // The compound OR keeps a flag set by an earlier id in the list.
                _researchDelivered |= id == _config.TutorialResearchDefId;
                _experimentalDelivered |= id == _config.TutorialExperimentalDefId;
            }
        }

        /// <summary>
        /// Fills only the missing references, picking the first catalog entry whose name contains
        /// each token, and stops once both are found.
        /// </summary>
        private void ResolveTutorialPlaceables()
        {
            if (_storageTank != null && _sellerTable != null)
            {
                return;
            }

            BuildCatalogController catalog = FindFirstObjectByType<BuildCatalogController>(FindObjectsInactive.Include);
            IReadOnlyList<PlaceableData> items = catalog != null ? catalog.AvailableItems : null;
            if (items == null)
            {
                return;
            }

            for (int i = 0; i < items.Count; i++)
            {
                PlaceableData data = items[i];
                if (data == null || string.IsNullOrEmpty(data.DisplayName))
                {
                    continue;
                }

                if (_storageTank == null && data.DisplayName.IndexOf("хранилищ", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _storageTank = data;
                }

                if (_sellerTable == null && data.DisplayName.IndexOf("стол продаж", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _sellerTable = data;
                }

                if (_storageTank != null && _sellerTable != null)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Only references that are unassigned or destroyed are searched for; the rest are kept.
        /// </summary>
        private void ResolveRefs()
        {
            if (_speech == null)
            {
                _speech = GetComponentInChildren<AssistantSpeechPanel>(true);
            }

            if (_todo == null)
            {
                _todo = GetComponentInChildren<TutorialTodoList>(true);
            }

            if (_recap == null)
            {
                _recap = GetComponentInChildren<TutorialRecapPanel>(true);
            }

            if (_hudHighlight == null)
            {
                _hudHighlight = GetComponentInChildren<TutorialHudHighlight>(true);
            }

            if (_timeline == null)
            {
                _timeline = GetComponent<PlayableDirector>();
            }

            // Forced off even for a director assigned in the inspector, so the timeline never
            // starts on its own before Begin.
            if (_timeline != null)
            {
                _timeline.playOnAwake = false;
            }

            if (_camera == null)
            {
                _camera = FindFirstObjectByType<StrategyCameraController>();
            }

            if (_production == null)
            {
                _production = FindFirstObjectByType<LabProductionController>();
            }

            if (_selection == null)
            {
                _selection = FindFirstObjectByType<LabSelectionController>();
            }

            if (_specialOrders == null)
            {
                _specialOrders = FindFirstObjectByType<SpecialOrdersService>();
            }

            if (_specialOrdersHud == null)
            {
                _specialOrdersHud = FindFirstObjectByType<SpecialOrdersHud>();
            }

            if (_specialOrdersPanel == null)
            {
                _specialOrdersPanel = FindFirstObjectByType<SpecialOrdersPanel>(FindObjectsInactive.Include);
            }

            if (_gameManager == null)
            {
                _gameManager = FindFirstObjectByType<GameManager>();
            }

            if (_placement == null)
            {
                // Prefers the GameManager's controller and searches the scene only when there is
                // no GameManager.
                _placement = _gameManager != null ? _gameManager.PlacementController : FindFirstObjectByType<PlacementController>();
            }

            ResolveBuildUi();
            ResolveTutorialPlaceables();

            if (_selectionLab == null)
            {
                LabInteractable[] all = FindObjectsByType<LabInteractable>(FindObjectsSortMode.None);
                if (all != null && all.Length > 0)
                {
                    for (int i = 0; i < all.Length; i++)
                    {
                        // A selection-lab interactable is preferred. Otherwise the first non-null one
                        // is taken. This search covers only active objects.
                        if (all[i] != null && all[i].LabKind == LabKind.Selection)
                        {
                            _selectionLab = all[i];
                            break;
                        }
                    }

                    if (_selectionLab == null)
                    {
                        for (int i = 0; i < all.Length; i++)
                        {
                            if (all[i] != null)
                            {
                                _selectionLab = all[i];
                                break;
                            }
                        }
                    }
                }
            }

            // Runs the support room lookup here as well, so _warehouseRoom and _salesRoom are set
            // before the first step needs them.
            EnsureSupportRooms();

            // Runs only while _labRepairOutline is unset. The grid above the named object
            // overrides any assigned _labRoom, and the interactable above or below it replaces
            // _selectionLab when they differ.
            if (_labRepairOutline == null && !string.IsNullOrWhiteSpace(_labRepairTargetName))
            {
                GameObject repairTarget = GameObject.Find(_labRepairTargetName);
                if (repairTarget != null)
                {
                    _labRepairOutline = repairTarget.GetComponentInChildren<OutlineHighlighter>(true);
                    RoomGrid labGrid = repairTarget.GetComponentInParent<RoomGrid>();
                    if (labGrid != null)
                    {
                        _labRoom = labGrid;
                    }

                    if (_selectionLab == null || !ReferenceEquals(_selectionLab, repairTarget.GetComponentInParent<LabInteractable>()))
                    {
                        LabInteractable interact = repairTarget.GetComponentInParent<LabInteractable>(true)
                                                   ?? repairTarget.GetComponentInChildren<LabInteractable>(true);
                        if (interact != null)
                        {
                            _selectionLab = interact;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each handler is removed before it is added, so repeated calls from Start and
        /// BindRepairRoom do not stack, and BindHooks(false) detaches everything.
        /// TutorialBuildGate.Changed is a static event, so it must be unsubscribed on destroy.
        /// </summary>
        private void BindHooks(bool bind)
        {
            TutorialBuildGate.Changed -= OnTutorialBuildGateChanged;
            if (bind)
            {
                TutorialBuildGate.Changed += OnTutorialBuildGateChanged;
            }

            ResolveBuildUi();
            if (_buildPanel != null)
            {
                _buildPanel.VisibilityChanged -= OnBuildPanelVisibilityChanged;
                if (bind)
                {
                    _buildPanel.VisibilityChanged += OnBuildPanelVisibilityChanged;
                }
            }

            if (_production != null)
            {
                _production.ProductionStarted -= OnProductionStarted;
                if (bind)
                {
                    _production.ProductionStarted += OnProductionStarted;
                }
            }

            if (_specialOrders != null)
            {
                _specialOrders.OrderDelivered -= OnOrderDelivered;
                if (bind)
                {
                    _specialOrders.OrderDelivered += OnOrderDelivered;
                }
            }

            if (_specialOrdersPanel != null)
            {
                _specialOrdersPanel.Opened -= OnSpecialPanelOpened;
                if (bind)
                {
                    _specialOrdersPanel.Opened += OnSpecialPanelOpened;
                }
            }

            if (_placement != null)
            {
                _placement.ItemPlaced -= OnItemPlaced;
                _placement.PlacementActiveChanged -= OnPlacementActiveChanged;
                if (bind)
                {
                    _placement.ItemPlaced += OnItemPlaced;
                    _placement.PlacementActiveChanged += OnPlacementActiveChanged;
                }
            }

            if (_labRoom != null)
            {
                Room room = _labRoom.Room;
                if (room != null)
                {
                    room.Opened -= OnLabOpened;
                    if (bind)
                    {
                        room.Opened += OnLabOpened;
                    }
                }
            }
        }

        private void OnProductionStarted()
        {
            _productionStarted = true;
        }

        /// <summary>
        /// Any delivered order of the matching type sets the flag, not only the tutorial's own
        /// definitions.
        /// </summary>
        private void OnOrderDelivered(SpecialOrderRuntime order)
        {
            if (order == null)
            {
                return;
            }

            if (order.Type == SpecialOrderType.Research)
            {
                _researchDelivered = true;
            }
            else if (order.Type == SpecialOrderType.Experimental)
            {
                _experimentalDelivered = true;
            }
        }

        private void OnSpecialPanelOpened()
        {
            _specialPanelOpened = true;
        }

        /// <summary>
        /// Re-checks the active setup step at once on placement, without waiting for the next
        /// Update.
        /// </summary>
        private void OnItemPlaced(PlacedItem item)
        {
            if (_step == TutorialStepId.LabSetupChecklist)
            {
                TickLabSetup();
            }
            else if (_step == TutorialStepId.WarehouseSetup)
            {
                TickWarehouseSetup();
            }
            else if (_step == TutorialStepId.SalesSetup)
            {
                TickSalesSetup();
            }
        }

        /// <summary>
        /// When a placement starts for an item the gate does not allow, it is cancelled straight
        /// away.
        /// </summary>
        private void OnPlacementActiveChanged(bool isActive)
        {
            if (!isActive || _placement == null || !TutorialBuildGate.IsRestricting)
            {
                return;
            }

            if (TutorialBuildGate.IsAllowed(_placement.CurrentPlaceable))
            {
                return;
            }

            _placement.CancelActivePlacement();
        }

        /// <summary>
        /// Cancels a placement already in progress when the gate changes to exclude its item.
        /// </summary>
        private void OnTutorialBuildGateChanged()
        {
            if (_placement == null || !_placement.IsPlacementActive)
            {
                return;
            }

            if (TutorialBuildGate.IsAllowed(_placement.CurrentPlaceable))
            {
                return;
            }

            _placement.CancelActivePlacement();
        }

        private void OnLabOpened()
        {
            _labOpenedSeen = true;
        }
    }
}
