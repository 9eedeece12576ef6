/*
 * A Unity asset holds every tunable value and line of text for a guided lab tutorial: the
 * assistant's name and portrait, camera-movement thresholds, money granted per stage, the prestige
 * goal, which special-order definitions to use, modal and sticky speech lines, checklist labels
 * and recap cards. Designers create it from the asset menu and edit it in the Inspector. Runtime
 * code reads it only through the getter properties, because no member writes a field after Unity
 * deserializes the asset. Each numeric getter re-applies a floor, so a value that bypassed the
 * Inspector's limits comes back clamped. Each array getter returns an empty array instead of null.
 */
using System;
using FMODUnity;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// fileName is the default name Unity gives a newly created asset, and order positions this
    /// entry among other items in the Create menu.
    /// </summary>
    [CreateAssetMenu(fileName = "LabTutorialConfig", menuName = "RAID/Ralvelia/Lab Tutorial Config", order = 70)]
    public sealed class LabTutorialConfig : ScriptableObject
    {
        [Header("Assistant")]
        [SerializeField] private string _assistantName = "Игорь";
        [SerializeField] private Sprite _assistantPortrait;

        /// <summary>
        /// TaskSpeechHideDelay floors this at 0, so a negative stored value hides the assistant
        /// with no delay instead of producing a negative wait.
        /// </summary>
        [Tooltip("Сколько секунд держать sticky-реплику с задачей, прежде чем скрыть помощника.")]
        [SerializeField, Min(0f)] private float _taskSpeechHideDelay = 4.5f;

        [Header("Camera thresholds")]
        [SerializeField, Min(0.5f)] private float _panDistanceMeters = 3f;
        [SerializeField, Min(0.25f)] private float _zoomDeltaMeters = 1.5f;
        /// <summary>
        /// Degrees of yaw the player must rotate. RotateYawDegrees floors it at 5, so a stored 3
        /// reads as 5.
        /// </summary>
        [SerializeField, Min(5f)] private float _rotateYawDegrees = 25f;

        [Header("Tutorial economy")]
        [Tooltip("Стартовый баланс обучения. 0 — деньги выдаются только на этапах.")]
        [SerializeField, Min(0)] private double _startingMoney = 0;

        [Tooltip("Выдача на шаге ремонта лаборатории (ремонт + колба + терминал + найм).")]
        [SerializeField, Min(0)] private double _moneyLabStage = 6500;

        [Tooltip("Выдача на шаге склада (ремонт + стеллаж + кладовщик).")]
        [SerializeField, Min(0)] private double _moneyWarehouseStage = 7000;

        [Tooltip("Выдача на шаге отдела продаж (ремонт + стол + продажник).")]
        [SerializeField, Min(0)] private double _moneySalesStage = 7000;

        [Tooltip("Выдача на шаге 100 ОП.")]
        [SerializeField, Min(0)] private double _moneyPrestigeStage = 5000;

        [Header("Prestige")]
        [SerializeField, Min(1)] private int _prestigeGoal = 100;

        [Header("Special orders (def ids from catalog)")]
        [Tooltip("Отдельный каталог для обучения. Если пусто — берётся каталог с SpecialOrdersService.")]
        [SerializeField] private SpecialOrderCatalog _specialOrderCatalog;
        /// <summary>
        /// Both ids are looked up against whichever catalog ends up in use, so they must match
        /// definitions there. The getters return them verbatim, with no fallback for blank values.
        /// </summary>
        [SerializeField] private string _tutorialResearchDefId = "val-research-1";
        [SerializeField] private string _tutorialExperimentalDefId = "ms-chain-1";

        [Header("Speech — modal (текст + FMOD в одной строке, по порядку)")]
        [SerializeField] private AssistantSpeechLine[] _welcomeLines =
        {
            new AssistantSpeechLine(
                "Добро пожаловать в особняк корпорации EviLAB! Меня зовут Игорь — я буду вашим верным ассистентом."),
            new AssistantSpeechLine(
                "Да, понимаю: какое дело такому гениальному злодейскому уму до имени какого-то ассистента…"),
            new AssistantSpeechLine(
                "Но исследования показывают: у персонажей с именем куда больше шансов выжить, чем у безымянных статистов!"),
            new AssistantSpeechLine(
                "Я так взволнован! Вы ведь восьмой злой гений, к которому меня приставляют. Готовы к злодействам, Босс?"),
            new AssistantSpeechLine(
                "А, подождите: «Боссом» хотел называться второй гений — ему случайно отрезало голову декоративными циркулярными пилами…"),
            new AssistantSpeechLine(
                "Может, Повелитель? Нет — его разорвали гули. Властелин? Упал в чан с кислотой. Хозяин? Нашли в лесу без позвоночника…"),
            new AssistantSpeechLine(
                "О, знаю — Шеф! Не занято предшественниками и звучит броско, правда ведь?"),
        };
        /// <summary>
        /// A one-entry array still goes through OrEmpty, so callers can treat every modal sequence
        /// the same way regardless of its length.
        /// </summary>
        [SerializeField] private AssistantSpeechLine[] _cameraPanIntro =
        {
            new AssistantSpeechLine("Ой, что-то я заговорился — прошу прощения! Итак, к делу."),
        };
        [SerializeField] private AssistantSpeechLine[] _salesCycleLines =
        {
            new AssistantSpeechLine(
                "Прекрасно, Шеф — теперь ничто не ускользнёт от вашего взгляда!"),
            new AssistantSpeechLine(
                "Пора к основам основ: производству монстров. Нужны лаборатория, склад и офис продаж."),
        };
        [SerializeField] private AssistantSpeechLine[] _openLabIntro =
        {
            new AssistantSpeechLine(
                "Особняк был в запустении с тех пор, как у предыдущего злого гения взорвалась голова."),
            new AssistantSpeechLine(
                "Комнатам нужен ремонт, прежде чем в них снова смогут работать сотрудники."),
            new AssistantSpeechLine(
                "Дело не дешёвое, но стартового бюджета от злобных акционеров на первое время хватит — дальше деньги принесёт ваша работа, Шеф!"),
        };
        [SerializeField] private AssistantSpeechLine[] _labSetupIntro =
        {
            new AssistantSpeechLine(
                "Теперь лабораторию нужно наполнить. Понадобятся оборудование и сотрудник, которого не жалко."),
        };
        [SerializeField] private AssistantSpeechLine[] _startGrowingIntro =
        {
            new AssistantSpeechLine(
                "Отлично, Шеф! Мы наконец можем выращивать первых монстров."),
        };
        [SerializeField] private AssistantSpeechLine[] _warehouseIntro =
        {
            new AssistantSpeechLine(
                "Лаборатория запущена! Но монстров надо где-то хранить."),
        };
        [SerializeField] private AssistantSpeechLine[] _warehouseSetupIntro =
        {
            new AssistantSpeechLine(
                "Склад открыт. Поставьте хранилище и наймите кладовщика."),
        };
        [SerializeField] private AssistantSpeechLine[] _salesIntro =
        {
            new AssistantSpeechLine(
                "Склад готов! Теперь нужен офис продаж — без него заказы не придут."),
        };
        [SerializeField] private AssistantSpeechLine[] _salesSetupIntro =
        {
            new AssistantSpeechLine(
                "Офис продаж открыт. Поставьте стол продаж и наймите продажника."),
        };
        [SerializeField] private AssistantSpeechLine[] _ordersMenuLines =
        {
            new AssistantSpeechLine(
                "Теперь через офис продаж к нам идут заказы!"),
            new AssistantSpeechLine(
                "Список активных заказов и задания склада — в игровом меню."),
        };
        [SerializeField] private AssistantSpeechLine[] _prestigeIntro =
        {
            new AssistantSpeechLine(
                "Как говорили великие: «Что отличает суперзлодея от обычного злодея? Спецэффекты!»"),
            new AssistantSpeechLine(
                "Недостаточно наладить производство и продажи — нужен ещё пафос: открывайте пафосные комнаты и покупайте крутые предметы."),
        };
        [SerializeField] private AssistantSpeechLine[] _specialIntroLines =
        {
            new AssistantSpeechLine(
                "Шеф, смотрите: ваши понты уже приносят плоды — пришёл первый особый заказ от элитного клиента!"),
            new AssistantSpeechLine(
                "Таких клиентов лучше обслуживать лично."),
        };
        /// <summary>
        /// The last modal sequence. An empty array in the Inspector reaches callers as a
        /// zero-length array, not null.
        /// </summary>
        [SerializeField] private AssistantSpeechLine[] _finaleLines =
        {
            new AssistantSpeechLine(
                "Теперь вы знаете всё необходимое, чтобы построить величайшую корпорацию зла!"),
            new AssistantSpeechLine(
                "Приказывайте, Шеф: мы готовы воплощать все ваши безумно гениальные и гениально безумные планы!"),
        };

        [Header("Speech — sticky (текст + FMOD)")]
        [SerializeField] private AssistantSpeechLine _cameraPan =
            new AssistantSpeechLine("Управляйте камерой: W, A, S, D или пододвигайте мышь к краю экрана.");
        [SerializeField] private AssistantSpeechLine _cameraZoom =
            new AssistantSpeechLine("Приблизьте или отдалите камеру колёсиком мыши.");
        [SerializeField] private AssistantSpeechLine _cameraRotate =
            new AssistantSpeechLine("Поверните камеру: зажмите ПКМ и двигайте мышь — или Q / E.");
        [SerializeField] private AssistantSpeechLine _openLab =
            new AssistantSpeechLine("Восстановите лабораторию: кликните на неё.");
        [SerializeField] private AssistantSpeechLine _labSetup =
            new AssistantSpeechLine("Поставьте колбу и терминал, затем наймите лаборанта. Нанять можно только при наличии рабочего места.");
        [SerializeField] private AssistantSpeechLine _startGrowing =
            new AssistantSpeechLine("Нажмите на терминал и выберите монстра, которого хотите вырастить.");
        [SerializeField] private AssistantSpeechLine _warehouse =
            new AssistantSpeechLine("Восстановите склад: кликните на него.");
        [SerializeField] private AssistantSpeechLine _warehouseSetup =
            new AssistantSpeechLine("Поставьте хранилище, затем наймите кладовщика.");
        [SerializeField] private AssistantSpeechLine _sales =
            new AssistantSpeechLine("Восстановите офис продаж: кликните на него.");
        [SerializeField] private AssistantSpeechLine _salesSetup =
            new AssistantSpeechLine("Поставьте стол продаж, затем наймите продажника.");
        [SerializeField] private AssistantSpeechLine _prestige =
            new AssistantSpeechLine("Накопите 100 Очков Понтов любыми доступными способами.");
        [SerializeField] private AssistantSpeechLine _specialIntro =
            new AssistantSpeechLine("Откройте особый заказ, когда будете готовы.");
        /// <summary>
        /// The task text names two orders, which correspond to the two def ids configured above.
        /// </summary>
        [SerializeField] private AssistantSpeechLine _specialWait =
            new AssistantSpeechLine("Выполните оба особых заказа: исследовательский и экспериментальный.");

        [Header("Todo labels")]
        [SerializeField] private string _todoPlaceColb = "Поставить колбу";
        [SerializeField] private string _todoPlaceTerminal = "Поставить терминал";
        [SerializeField] private string _todoHireLabTech = "Нанять лаборанта";
        [SerializeField] private string _todoLabRunning = "Запустить работу лаборатории";
        [SerializeField] private string _todoPlaceTank = "Поставить хранилище";
        [SerializeField] private string _todoHireStockman = "Нанять кладовщика";
        [SerializeField] private string _todoPlaceSellerTable = "Поставить стол продаж";
        [SerializeField] private string _todoHireSeller = "Нанять продажника";
        [SerializeField] private string _todoWarehouse = "Запустить работу склада";
        [SerializeField] private string _todoSales = "Запустить работу отдела продаж";
        [SerializeField] private string _todoPrestige = "Набрать Очки Понтов";
        [SerializeField] private string _todoOpenSpecial = "Открыть особый заказ";
        [SerializeField] private string _todoSpecialResearch = "Сдать исследовательский заказ";
        [SerializeField] private string _todoSpecialExperimental = "Сдать экспериментальный заказ";

        [Header("Recap")]
        [SerializeField] private TutorialRecapCardData[] _recapCards =
        {
            new TutorialRecapCardData(
                "Цикл продаж",
                "Для продажи монстров надо: любая лаборатория, офис продаж и склад.\n\n"
                + "Лаборатория производит монстров, продажники принимают заказы, "
                + "складисты хранят и отгружают заказы по заданиям."),
            new TutorialRecapCardData(
                "Запуск работы",
                "Для работы помещения нужны соответствующие оборудование и сотрудник.\n\n"
                + "Сотруднику нужно рабочее место — без этого его нанять нельзя."),
            new TutorialRecapCardData(
                "Склад",
                "Когда на склад поступает задание на отгрузку монстров, складист назначается автоматически.\n\n"
                + "Если нужного монстра на складе нет, складист будет занят до поступления монстра.\n\n"
                + "Переназначить складиста на другое задание можно в меню склада."),
        };

        public Sprite AssistantPortrait => _assistantPortrait;
        /// <summary>
        /// IsNullOrWhiteSpace rather than IsNullOrEmpty, so a name of only spaces also falls back
        /// to the default.
        /// </summary>
        public string AssistantName => string.IsNullOrWhiteSpace(_assistantName) ? "Игорь" : _assistantName;
        /// <summary>
        /// Each float or int getter uses Mathf.Max with the same floor as its Min attribute, so the
        /// value returned never drops below the Inspector limit.
        /// </summary>
        public float TaskSpeechHideDelay => Mathf.Max(0f, _taskSpeechHideDelay);
        public float PanDistanceMeters => Mathf.Max(0.5f, _panDistanceMeters);
        public float ZoomDeltaMeters => Mathf.Max(0.25f, _zoomDeltaMeters);
        public float RotateYawDegrees => Mathf.Max(5f, _rotateYawDegrees);
        public int PrestigeGoal => Mathf.Max(1, _prestigeGoal);

        /// <summary>
        /// The money getters use an explicit comparison because these are doubles, and Mathf.Max
        /// has no double overload. For example, a stored -200 reads as 0, while 6500 passes through
        /// unchanged.
        /// </summary>
        public double StartingMoney => _startingMoney < 0 ? 0 : _startingMoney;
        public double MoneyLabStage => _moneyLabStage < 0 ? 0 : _moneyLabStage;
        public double MoneyWarehouseStage => _moneyWarehouseStage < 0 ? 0 : _moneyWarehouseStage;
        public double MoneySalesStage => _moneySalesStage < 0 ? 0 : _moneySalesStage;
        public double MoneyPrestigeStage => _moneyPrestigeStage < 0 ? 0 : _moneyPrestigeStage;
        /// <summary>
        /// Returned as stored, so the result may be null when no tutorial catalog is assigned.
        /// </summary>
        public SpecialOrderCatalog SpecialOrderCatalog => _specialOrderCatalog;
        public string TutorialResearchDefId => _tutorialResearchDefId;
        public string TutorialExperimentalDefId => _tutorialExperimentalDefId;

        /// <summary>
        /// The modal getters hand back the serialized array itself, not a copy. Changing its
        /// elements at runtime changes the data held by this asset in memory.
        /// </summary>
        public AssistantSpeechLine[] WelcomeLines => OrEmpty(_welcomeLines);
        public AssistantSpeechLine[] CameraPanIntro => OrEmpty(_cameraPanIntro);
        public AssistantSpeechLine[] SalesCycleLines => OrEmpty(_salesCycleLines);
        public AssistantSpeechLine[] OpenLabIntro => OrEmpty(_openLabIntro);
        public AssistantSpeechLine[] LabSetupIntro => OrEmpty(_labSetupIntro);
        public AssistantSpeechLine[] StartGrowingIntro => OrEmpty(_startGrowingIntro);
        public AssistantSpeechLine[] WarehouseIntro => OrEmpty(_warehouseIntro);
        public AssistantSpeechLine[] WarehouseSetupIntro => OrEmpty(_warehouseSetupIntro);
        public AssistantSpeechLine[] SalesIntro => OrEmpty(_salesIntro);
        public AssistantSpeechLine[] SalesSetupIntro => OrEmpty(_salesSetupIntro);
        public AssistantSpeechLine[] OrdersMenuLines => OrEmpty(_ordersMenuLines);
        public AssistantSpeechLine[] PrestigeIntro => OrEmpty(_prestigeIntro);
        public AssistantSpeechLine[] SpecialIntroLines => OrEmpty(_specialIntroLines);
        public AssistantSpeechLine[] FinaleLines => OrEmpty(_finaleLines);

        /// <summary>
        /// No null or empty check here. Whatever the Inspector holds for each sticky line reaches
        /// the caller.
        /// </summary>
        public AssistantSpeechLine CameraPan => _cameraPan;
        public AssistantSpeechLine CameraZoom => _cameraZoom;
        public AssistantSpeechLine CameraRotate => _cameraRotate;
        public AssistantSpeechLine OpenLab => _openLab;
        public AssistantSpeechLine LabSetup => _labSetup;
        public AssistantSpeechLine StartGrowing => _startGrowing;
        public AssistantSpeechLine Warehouse => _warehouse;
        public AssistantSpeechLine WarehouseSetup => _warehouseSetup;
        public AssistantSpeechLine Sales => _sales;
        public AssistantSpeechLine SalesSetup => _salesSetup;
        public AssistantSpeechLine Prestige => _prestige;
        public AssistantSpeechLine SpecialIntro => _specialIntro;
        public AssistantSpeechLine SpecialWait => _specialWait;

        public string TodoPlaceColb => _todoPlaceColb;
        public string TodoPlaceTerminal => _todoPlaceTerminal;
        public string TodoHireLabTech => _todoHireLabTech;
        public string TodoLabRunning => _todoLabRunning;
        public string TodoPlaceTank => _todoPlaceTank;
        public string TodoHireStockman => _todoHireStockman;
        public string TodoPlaceSellerTable => _todoPlaceSellerTable;
        public string TodoHireSeller => _todoHireSeller;
        public string TodoWarehouse => _todoWarehouse;
        public string TodoSales => _todoSales;
        public string TodoPrestige => _todoPrestige;
        public string TodoOpenSpecial => _todoOpenSpecial;
        public string TodoSpecialResearch => _todoSpecialResearch;
        public string TodoSpecialExperimental => _todoSpecialExperimental;

        /// <summary>
        /// This applies the same null-or-empty rule as OrEmpty, written inline because the element
        /// type differs.
        /// </summary>
        public TutorialRecapCardData[] RecapCards =>
            _recapCards == null || _recapCards.Length == 0
                ? Array.Empty<TutorialRecapCardData>()
                : _recapCards;

        /// <summary>
        /// Both null and zero-length input map to the shared cached instance from Array.Empty, so
        /// repeated calls do not allocate. Non-empty input is returned as the same reference.
        /// </summary>
        private static AssistantSpeechLine[] OrEmpty(AssistantSpeechLine[] lines) =>
            lines == null || lines.Length == 0 ? Array.Empty<AssistantSpeechLine>() : lines;
    }
}
