/*
 * Keeps running totals for the current day and the current week: money gained and spent, orders
 * completed and failed, monsters produced and sold, and prestige change. On each clock day change
 * it turns those totals into GamePeriodReport entries and appends them to a daily archive, plus a
 * weekly archive when the week ends. Money and prestige arrive as absolute values through events,
 * so each change is measured against the last value seen, and that baseline is set before any
 * counting starts. Start subscribes to events, OnEnable re-subscribes only after Start has run,
 * and OnDisable and OnDestroy unsubscribe. LateUpdate keeps retrying the bindings for objects that
 * appear late, and CaptureState and RestoreState copy the open totals and both archives to and
 * from CalendarSaveData.
 */
using System;
using System.Collections.Generic;
using Landenia;
using Landenia.Saving;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Аккумулирует счётчики за активный день и неделю и на смене суток собирает
    /// GamePeriodReport. Подписывается на MonsterUnloaded, OrderDelivered/OrderFailed,
    /// Economy.MoneyChanged и Prestige.PointsChanged. Очки престижа учитываются здесь
    /// (адаптер уровня данных поверх Prestige).
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-80)]
    public sealed class PeriodStatsTracker : MonoBehaviour
    {
        /// <summary>
        /// These references may be left empty in the inspector; Awake and Start fill missing ones
        /// by searching the scene, and the clock comes from WorldClock.Resolve.
        /// </summary>
        [SerializeField] private WorldClock _clock;
        [SerializeField] private GameManager _gameManager;
        [SerializeField] private BasicOrdersService _basicOrders;
        [SerializeField] private SpecialOrdersService _specialOrders;
        [SerializeField] private LabResearchToast _toast;

        /// <summary>
        /// Reports are appended by OnDayChanged and are never trimmed here; RestoreState replaces
        /// the whole contents of both lists.
        /// </summary>
        private readonly List<GamePeriodReport> _dailyReports = new List<GamePeriodReport>();
        private readonly List<GamePeriodReport> _weeklyReports = new List<GamePeriodReport>();

        private Economy _economy;
        private Prestige _prestige;
        /// <summary>
        /// Last money and prestige values seen; each change event is compared with them to get a
        /// delta.
        /// </summary>
        private double _lastMoney;
        private int _lastPrestige;
        /// <summary>
        /// While a seeded flag is false, the next value only becomes the baseline and nothing is
        /// counted; once set, the flags are never cleared.
        /// </summary>
        private bool _moneySeeded;
        private bool _prestigeSeeded;
        /// <summary>
        /// Set in Start; it gates OnEnable rebinding, LateUpdate and OnDayChanged, so nothing is
        /// counted or reported before Start.
        /// </summary>
        private bool _started;

        /// <summary>
        /// Both get the same increments; _day is reset after every day change, _week only when the
        /// clock reports the week is over.
        /// </summary>
        private PeriodCounters _day;
        private PeriodCounters _week;
        /// <summary>
        /// The ProductionSystem currently holding the MonsterUnloaded handler, kept so a rebind can
        /// detach it or see that nothing changed.
        /// </summary>
        private ProductionSystem _boundProduction;

        /// <summary>
        /// Assigned in Awake, so the last instance to wake wins; OnDestroy clears it only if it
        /// still points at this instance.
        /// </summary>
        public static PeriodStatsTracker Instance { get; private set; }

        public event Action<GamePeriodReport> DailyReportReady;
        public event Action<GamePeriodReport> WeeklyReportReady;
        /// <summary>
        /// Raised after each appended daily or weekly report and after RestoreState.
        /// </summary>
        public event Action ArchiveChanged;

        public IReadOnlyList<GamePeriodReport> DailyReports => _dailyReports;
        public IReadOnlyList<GamePeriodReport> WeeklyReports => _weeklyReports;

        /// <summary>
        /// Overwrites the target's counters and clears its report lists before refilling them, so
        /// capturing repeatedly into the same object never duplicates reports.
        /// </summary>
        public void CaptureState(CalendarSaveData target)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            // Missing sections are created first because WriteTo writes into its argument without
            // a null check.
            target.CurrentDay ??= new PeriodCountersSaveData();
            target.CurrentWeek ??= new PeriodCountersSaveData();
            target.DailyReports ??= new List<PeriodReportSaveData>();
            target.WeeklyReports ??= new List<PeriodReportSaveData>();

            _day.WriteTo(target.CurrentDay);
            _week.WriteTo(target.CurrentWeek);

            target.DailyReports.Clear();
            for (int i = 0; i < _dailyReports.Count; i++)
            {
                target.DailyReports.Add(ToSaveData(_dailyReports[i]));
            }

            target.WeeklyReports.Clear();
            for (int i = 0; i < _weeklyReports.Count; i++)
            {
                target.WeeklyReports.Add(ToSaveData(_weeklyReports[i]));
            }
        }

        /// <summary>
        /// Replaces the open totals and both archives with the saved ones, skipping null saved
        /// reports, then takes fresh money and prestige baselines from the live objects.
        /// </summary>
        public void RestoreState(CalendarSaveData source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // Missing sections are filled in on the source object itself, so the passed save data
            // is changed by loading.
            source.CurrentDay ??= new PeriodCountersSaveData();
            source.CurrentWeek ??= new PeriodCountersSaveData();
            source.DailyReports ??= new List<PeriodReportSaveData>();
            source.WeeklyReports ??= new List<PeriodReportSaveData>();

            _day.ReadFrom(source.CurrentDay);
            _week.ReadFrom(source.CurrentWeek);

            _dailyReports.Clear();
            for (int i = 0; i < source.DailyReports.Count; i++)
            {
                GamePeriodReport report = FromSaveData(source.DailyReports[i]);
                if (report != null)
                {
                    _dailyReports.Add(report);
                }
            }

            _weeklyReports.Clear();
            for (int i = 0; i < source.WeeklyReports.Count; i++)
            {
                GamePeriodReport report = FromSaveData(source.WeeklyReports[i]);
                if (report != null)
                {
                    _weeklyReports.Add(report);
                }
            }

            // Re-baselining means only later changes are counted. For example, with Money at 500
            // on load and a later event of 520, 20 is added to income, whatever value was stored
            // before loading.
            TryBindEconomyPrestige();
            if (_economy != null)
            {
                _lastMoney = _economy.Money;
                _moneySeeded = true;
            }

            if (_prestige != null)
            {
                _lastPrestige = _prestige.Points;
                _prestigeSeeded = true;
            }

            ArchiveChanged?.Invoke();
        }

        /// <summary>
        /// A null list returns at once; otherwise the list is cleared and filled with the
        /// non-weekly daily reports of that week, in archive order.
        /// </summary>
        public void CollectDailyReportsForWeek(int weekNumber, List<GamePeriodReport> into)
        {
            if (into == null)
            {
                return;
            }

            into.Clear();
            for (int i = 0; i < _dailyReports.Count; i++)
            {
                GamePeriodReport report = _dailyReports[i];
                if (report != null && !report.IsWeekly && report.WeekNumber == weekNumber)
                {
                    into.Add(report);
                }
            }
        }

        /// <summary>
        /// Returns the highest week number in the daily archive; for example, weeks 1, 1 and 2 give
        /// 2. With no positive week it returns the clock's current week, or 1 when there is no
        /// clock.
        /// </summary>
        public int ResolveLatestDailyWeek()
        {
            int latest = 0;
            for (int i = 0; i < _dailyReports.Count; i++)
            {
                GamePeriodReport report = _dailyReports[i];
                if (report != null && report.WeekNumber > latest)
                {
                    latest = report.WeekNumber;
                }
            }

            return latest > 0 ? latest : (_clock != null ? _clock.WeekNumber : 1);
        }

        /// <summary>
        /// Unlike CollectDailyReportsForWeek, this does not check IsWeekly.
        /// </summary>
        public bool HasDailyReportsForWeek(int weekNumber)
        {
            for (int i = 0; i < _dailyReports.Count; i++)
            {
                GamePeriodReport report = _dailyReports[i];
                if (report != null && report.WeekNumber == weekNumber)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the largest positive week below fromWeek, or 0 when there is none. With archive
        /// weeks 1, 3 and 4, fromWeek 4 gives 3 and fromWeek 1 gives 0.
        /// </summary>
        public int ResolvePreviousWeekWithDays(int fromWeek)
        {
            int found = 0;
            for (int i = 0; i < _dailyReports.Count; i++)
            {
                int week = _dailyReports[i] != null ? _dailyReports[i].WeekNumber : 0;
                if (week > 0 && week < fromWeek && week > found)
                {
                    found = week;
                }
            }

            return found;
        }

        /// <summary>
        /// Returns the smallest week above fromWeek, with int.MaxValue as the "not found" marker
        /// mapped to 0. With archive weeks 1, 3 and 4, fromWeek 1 gives 3 and fromWeek 4 gives 0.
        /// </summary>
        public int ResolveNextWeekWithDays(int fromWeek)
        {
            int found = int.MaxValue;
            for (int i = 0; i < _dailyReports.Count; i++)
            {
                int week = _dailyReports[i] != null ? _dailyReports[i].WeekNumber : 0;
                if (week > fromWeek && week < found)
                {
                    found = week;
                }
            }

            return found != int.MaxValue ? found : 0;
        }

        /// <summary>
        /// Falls back to a scene search when no instance has registered, and caches the result; it
        /// can return null.
        /// </summary>
        public static PeriodStatsTracker Resolve()
        {
            if (Instance != null)
            {
                return Instance;
            }

            Instance = FindFirstObjectByType<PeriodStatsTracker>();
            return Instance;
        }

        /// <summary>
        /// The counters are created here, so CaptureState and RestoreState depend on Awake having
        /// run.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            if (_clock == null) _clock = WorldClock.Resolve();
            if (_gameManager == null) _gameManager = FindFirstObjectByType<GameManager>();
            if (_basicOrders == null) _basicOrders = FindFirstObjectByType<BasicOrdersService>();
            if (_specialOrders == null) _specialOrders = FindFirstObjectByType<SpecialOrdersService>();
            if (_toast == null) _toast = FindFirstObjectByType<LabResearchToast>();
            _day = new PeriodCounters();
            _week = new PeriodCounters();
        }

        private void OnDestroy()
        {
            UnbindAll();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// The service lookups are repeated because objects missing during Awake may exist by
        /// Start.
        /// </summary>
        private void Start()
        {
            _started = true;
            if (_basicOrders == null) _basicOrders = FindFirstObjectByType<BasicOrdersService>();
            if (_specialOrders == null) _specialOrders = FindFirstObjectByType<SpecialOrdersService>();
            if (_toast == null) _toast = FindFirstObjectByType<LabResearchToast>();
            BindAll(subscribe: true);
            TryBindEconomyPrestige();
        }

        private void LateUpdate()
        {
            // Производство может создаться позже трекера — рескан после первой кадровой синхронизации.
            if (!_started)
            {
                return;
            }

            if (!_moneySeeded || !_prestigeSeeded || _economy == null || _prestige == null)
            {
                TryBindEconomyPrestige();
            }

            BindProduction(subscribe: true);
        }

        /// <summary>
        /// Unity calls OnEnable before Start on first activation; that first call is skipped and
        /// Start does the binding.
        /// </summary>
        private void OnEnable()
        {
            if (_started)
            {
                BindAll(subscribe: true);
            }
        }

        /// <summary>
        /// Baselines and seeded flags survive this, so the first money or prestige event after
        /// re-enabling also counts any change made while disabled.
        /// </summary>
        private void OnDisable()
        {
            BindAll(subscribe: false);
        }

        /// <summary>Ручной вход: count монстров выгружены со склада производства.</summary>
        public void NotifyMonstersProduced(int count)
        {
            // Zero and negative counts are ignored.
            if (count <= 0)
            {
                return;
            }

            _day.MonstersProduced += count;
            _week.MonstersProduced += count;
        }

        private void OnMonsterUnloaded()
        {
            NotifyMonstersProduced(1);
        }

        /// <summary>
        /// The completed count goes up even when monstersSold is zero or negative; only positive
        /// amounts are added to MonstersSold.
        /// </summary>
        public void NotifyOrderCompleted(int monstersSold)
        {
            _day.OrdersCompleted++;
            _week.OrdersCompleted++;
            if (monstersSold > 0)
            {
                _day.MonstersSold += monstersSold;
                _week.MonstersSold += monstersSold;
            }
        }

        public void NotifyOrderFailed()
        {
            _day.OrdersFailed++;
            _week.OrdersFailed++;
        }

        private void BindAll(bool subscribe)
        {
            BindClock(subscribe);
            BindOrders(subscribe);
            BindEconomyPrestige(subscribe);
            BindProduction(subscribe);
        }

        /// <summary>
        /// Unsubscribes everything by going through BindAll with subscribe false.
        /// </summary>
        private void UnbindAll() => BindAll(subscribe: false);

        private void BindClock(bool subscribe)
        {
            // Even when unsubscribing, a missing clock is resolved so a handler can still be
            // removed.
            if (_clock == null) _clock = WorldClock.Resolve();

            if (_clock == null)
            {
                return;
            }

            // Removing before adding means repeated subscribe calls never attach the handler
            // twice.
            _clock.DayChanged -= OnDayChanged;
            if (subscribe)
            {
                _clock.DayChanged += OnDayChanged;
            }
        }

        private void BindProduction(bool subscribe)
        {
            // With subscribe false the target stays null, so the bound system is detached.
            ProductionSystem target = null;
            if (subscribe)
            {
                if (_gameManager == null) _gameManager = FindFirstObjectByType<GameManager>();

                target = _gameManager != null ? _gameManager.ProductionSystem : null;
            }

            // Comparing references avoids Unity's overloaded null check, so only a real change of
            // instance causes a rebind.
            if (ReferenceEquals(_boundProduction, target))
            {
                return;
            }

            if (_boundProduction != null)
            {
                _boundProduction.MonsterUnloaded -= OnMonsterUnloaded;
            }

            _boundProduction = target;
            if (_boundProduction != null)
            {
                _boundProduction.MonsterUnloaded += OnMonsterUnloaded;
            }
        }

        /// <summary>
        /// Each handler is removed before being added, so it is attached at most once. Basic orders
        /// have only a delivery handler; failures are counted from special orders only.
        /// </summary>
        private void BindOrders(bool subscribe)
        {
            if (_basicOrders != null)
            {
                _basicOrders.OrderDelivered -= OnBasicDelivered;
                if (subscribe) _basicOrders.OrderDelivered += OnBasicDelivered;
            }

            if (_specialOrders != null)
            {
                _specialOrders.OrderDelivered -= OnSpecialDelivered;
                _specialOrders.OrderFailed -= OnSpecialFailed;
                if (subscribe)
                {
                    _specialOrders.OrderDelivered += OnSpecialDelivered;
                    _specialOrders.OrderFailed += OnSpecialFailed;
                }
            }
        }

        /// <summary>
        /// Detaches and forgets both objects, then rebinds them when subscribing. The baselines are
        /// left unchanged.
        /// </summary>
        private void BindEconomyPrestige(bool subscribe)
        {
            if (_economy != null)
            {
                _economy.MoneyChanged -= OnMoneyChanged;
            }

            if (_prestige != null)
            {
                _prestige.PointsChanged -= OnPrestigeChanged;
            }

            _economy = null;
            _prestige = null;
            if (!subscribe)
            {
                return;
            }

            TryBindEconomyPrestige();
        }

        /// <summary>
        /// Economy and prestige are bound independently, whenever GameManager exposes a non-null
        /// object different from the bound one. The old object's handler is removed first. A
        /// baseline is taken only if none exists yet, so swapping objects keeps the previous
        /// baseline.
        /// </summary>
        private void TryBindEconomyPrestige()
        {
            if (_gameManager == null)
            {
                _gameManager = FindFirstObjectByType<GameManager>();
            }

            if (_gameManager == null)
            {
                return;
            }

            Economy economy = _gameManager.Economy;
            if (economy != null && !ReferenceEquals(_economy, economy))
            {
                if (_economy != null)
                {
                    _economy.MoneyChanged -= OnMoneyChanged;
                }

                _economy = economy;
                _economy.MoneyChanged += OnMoneyChanged;
                if (!_moneySeeded)
                {
                    _lastMoney = _economy.Money;
                    _moneySeeded = true;
                }
            }

            Prestige prestige = _gameManager.Prestige;
            if (prestige != null && !ReferenceEquals(_prestige, prestige))
            {
                if (_prestige != null)
                {
                    _prestige.PointsChanged -= OnPrestigeChanged;
                }

                _prestige = prestige;
                _prestige.PointsChanged += OnPrestigeChanged;
                if (!_prestigeSeeded)
                {
                    _lastPrestige = _prestige.Points;
                    _prestigeSeeded = true;
                }
            }
        }

        /// <summary>
        /// A rise adds to Income and a fall adds to Expenses, for both day and week; an unchanged
        /// value adds nothing. Example: baseline 100, then 80 adds 20 to expenses, then 130 adds 50
        /// to income.
        /// </summary>
        private void OnMoneyChanged(double money)
        {
            if (!_moneySeeded)
            {
                _lastMoney = money;
                _moneySeeded = true;
                return;
            }

            double delta = money - _lastMoney;
            _lastMoney = money;
            if (delta > 0d)
            {
                _day.Income += delta;
                _week.Income += delta;
            }
            else if (delta < 0d)
            {
                double amount = -delta;
                _day.Expenses += amount;
                _week.Expenses += amount;
            }
        }

        /// <summary>
        /// The signed delta is added, so losses lower PrestigeDelta; for example, going from 10 to
        /// 7 adds -3.
        /// </summary>
        private void OnPrestigeChanged(int points)
        {
            if (!_prestigeSeeded)
            {
                _lastPrestige = points;
                _prestigeSeeded = true;
                return;
            }

            int delta = points - _lastPrestige;
            _lastPrestige = points;
            _day.PrestigeDelta += delta;
            _week.PrestigeDelta += delta;
        }

        private void OnBasicDelivered(BasicOrderRuntime order)
        {
            // A null order still counts as completed, with zero sold; otherwise its Required
            // count, floored at 0, is taken as the number sold.
            int sold = order != null ? Mathf.Max(0, order.Required) : 0;
            NotifyOrderCompleted(sold);
        }

        private void OnSpecialDelivered(SpecialOrderRuntime order)
        {
            // The number sold is the sum over the order's positions, from CountSpecialSold.
            NotifyOrderCompleted(CountSpecialSold(order));
        }

        private void OnSpecialFailed(SpecialOrderRuntime _)
        {
            NotifyOrderFailed();
        }

        /// <summary>
        /// Builds and archives the report for the day that just ended, resets the day totals and,
        /// if the week ended, does the same for the week totals.
        /// </summary>
        private void OnDayChanged()
        {
            if (!_started || _clock == null)
            {
                return;
            }

            // Rebinding first lets the balance snapshot read the current Economy and Prestige
            // objects when they have become available.
            TryBindEconomyPrestige();
            // Gives the week and weekday of the day just completed and whether that day closed the
            // week.
            _clock.ResolveCompletedDay(out int week, out int dayOfWeek, out bool weekOver);

            // Without a bound object, the last value seen by the event handlers is used as the
            // closing balance.
            double balance = _economy != null ? _economy.Money : _lastMoney;
            int prestige = _prestige != null ? _prestige.Points : _lastPrestige;

            GamePeriodReport daily = _day.ToReport(week, dayOfWeek, false, balance, prestige);
            _dailyReports.Add(daily);
            DailyReportReady?.Invoke(daily);
            ArchiveChanged?.Invoke();
            if (_toast == null)
            {
                _toast = FindFirstObjectByType<LabResearchToast>();
            }

            _toast?.ShowDailyReportReady();
            // Cleared only after the report is built and the listeners have been notified.
            _day.Reset();

            if (!weekOver)
            {
                return;
            }

            // The weekly report uses the last day's weekday and the same closing balances as that
            // day's report.
            GamePeriodReport weekly = _week.ToReport(week, dayOfWeek, true, balance, prestige);
            _weeklyReports.Add(weekly);
            WeeklyReportReady?.Invoke(weekly);
            ArchiveChanged?.Invoke();
            _week.Reset();
        }

        /// <summary>
        /// Returns 0 for a null order or a null position list, skips null positions and floors each
        /// Required at 0. Positions requiring 3, -1 and 2 give 5.
        /// </summary>
        private static int CountSpecialSold(SpecialOrderRuntime order)
        {
            if (order?.Positions == null)
            {
                return 0;
            }

            int total = 0;
            for (int i = 0; i < order.Positions.Count; i++)
            {
                SpecialOrderPosition position = order.Positions[i];
                if (position != null)
                {
                    total += Mathf.Max(0, position.Required);
                }
            }

            return total;
        }

        /// <summary>
        /// Copies every report field one to one; a null report gives null.
        /// </summary>
        private static PeriodReportSaveData ToSaveData(GamePeriodReport report)
        {
            if (report == null)
            {
                return null;
            }

            return new PeriodReportSaveData
            {
                WeekNumber = report.WeekNumber,
                DayOfWeek = report.DayOfWeek,
                IsWeekly = report.IsWeekly,
                Income = report.Income,
                Expenses = report.Expenses,
                Balance = report.Balance,
                OrdersCompleted = report.OrdersCompleted,
                OrdersFailed = report.OrdersFailed,
                MonstersProduced = report.MonstersProduced,
                MonstersSold = report.MonstersSold,
                PrestigeDelta = report.PrestigeDelta,
                PrestigeBalance = report.PrestigeBalance,
            };
        }

        /// <summary>
        /// A null entry gives null, which RestoreState skips.
        /// </summary>
        private static GamePeriodReport FromSaveData(PeriodReportSaveData report)
        {
            if (report == null)
            {
                return null;
            }

            return new GamePeriodReport(
                report.WeekNumber,
                report.DayOfWeek,
                report.IsWeekly,
                income: report.Income,
                expenses: report.Expenses,
                balance: report.Balance,
                ordersCompleted: report.OrdersCompleted,
                ordersFailed: report.OrdersFailed,
                monstersProduced: report.MonstersProduced,
                monstersSold: report.MonstersSold,
                prestigeDelta: report.PrestigeDelta,
                prestigeBalance: report.PrestigeBalance);
        }

        /// <summary>
        /// Holds running totals only; the money and prestige balances are not stored here but
        /// passed in when a report is built.
        /// </summary>
        private sealed class PeriodCounters
        {
            public double Income;
            public double Expenses;
            public int OrdersCompleted;
            public int OrdersFailed;
            public int MonstersProduced;
            public int MonstersSold;
            public int PrestigeDelta;

            /// <summary>
            /// The target must not be null; CaptureState makes sure it exists before calling.
            /// </summary>
            public void WriteTo(PeriodCountersSaveData target)
            {
                target.Income = Income;
                target.Expenses = Expenses;
                target.OrdersCompleted = OrdersCompleted;
                target.OrdersFailed = OrdersFailed;
                target.MonstersProduced = MonstersProduced;
                target.MonstersSold = MonstersSold;
                target.PrestigeDelta = PrestigeDelta;
            }

            /// <summary>
            /// The source must not be null; RestoreState fills missing sections before calling.
            /// </summary>
            public void ReadFrom(PeriodCountersSaveData source)
            {
                Income = source.Income;
                Expenses = source.Expenses;
                OrdersCompleted = source.OrdersCompleted;
                OrdersFailed = source.OrdersFailed;
                MonstersProduced = source.MonstersProduced;
                MonstersSold = source.MonstersSold;
                PrestigeDelta = source.PrestigeDelta;
            }

            public void Reset()
            {
                Income = 0d;
                Expenses = 0d;
                OrdersCompleted = 0;
                OrdersFailed = 0;
                MonstersProduced = 0;
                MonstersSold = 0;
                PrestigeDelta = 0;
            }

            /// <summary>
            /// Combines the accumulated totals with the balance and prestige values passed in by
            /// the caller.
            /// </summary>
            public GamePeriodReport ToReport(int week, int dayOfWeek, bool isWeekly, double balance, int prestigeBalance)
            {
                return new GamePeriodReport(
                    week,
                    dayOfWeek,
                    isWeekly,
                    income: Income,
                    expenses: Expenses,
                    balance: balance,
                    ordersCompleted: OrdersCompleted,
                    ordersFailed: OrdersFailed,
                    monstersProduced: MonstersProduced,
                    monstersSold: MonstersSold,
                    prestigeDelta: PrestigeDelta,
                    prestigeBalance: prestigeBalance);
            }
        }
    }
}
