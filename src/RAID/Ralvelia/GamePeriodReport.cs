/*
 * Holds an immutable snapshot of one day's or one week's money, orders, monster counts and
 * prestige, plus three Russian-text labels built from the week and day numbers. IsWeekly decides
 * whether the day number appears in those labels.
 */
namespace RAID.Ralvelia
{
    public sealed class GamePeriodReport
    {
        /// <summary>
        /// Values are stored as given with no checks; Balance is passed in, not derived from Income
        /// and Expenses.
        /// </summary>
        public GamePeriodReport(
            int weekNumber,
            int dayOfWeek,
            bool isWeekly,
            double income,
            double expenses,
            double balance,
            int ordersCompleted,
            int ordersFailed,
            int monstersProduced,
            int monstersSold,
            int prestigeDelta,
            int prestigeBalance)
        {
            WeekNumber = weekNumber;
            DayOfWeek = dayOfWeek;
            IsWeekly = isWeekly;
            Income = income;
            Expenses = expenses;
            Balance = balance;
            OrdersCompleted = ordersCompleted;
            OrdersFailed = ordersFailed;
            MonstersProduced = monstersProduced;
            MonstersSold = monstersSold;
            PrestigeDelta = prestigeDelta;
            PrestigeBalance = prestigeBalance;
        }

        public int WeekNumber { get; }
        public int DayOfWeek { get; }
        public bool IsWeekly { get; }
        public double Income { get; }
        public double Expenses { get; }
        public double Balance { get; }
        public int OrdersCompleted { get; }
        public int OrdersFailed { get; }
        public int MonstersProduced { get; }
        public int MonstersSold { get; }
        public int PrestigeDelta { get; }
        public int PrestigeBalance { get; }

        /// <summary>
        /// Week 3, day 2, non-weekly gives the week-and-day form; a weekly report drops the day
        /// even though DayOfWeek is still set.
        /// </summary>
        public string PeriodLabel =>
            IsWeekly ? $"Неделя {WeekNumber}" : $"Неделя {WeekNumber}, День {DayOfWeek}";

        public string Title =>
            IsWeekly
                ? $"Недельный отчёт — неделя {WeekNumber}"
                : $"Дневной отчёт — неделя {WeekNumber}, день {DayOfWeek}";

        /// <summary>
        /// The compact form is used for tight UI. Week 3, day 2 gives "Н3 Д2", and a weekly report
        /// gives the same text as PeriodLabel.
        /// </summary>
        public string ShortLabel =>
            IsWeekly ? $"Неделя {WeekNumber}" : $"Н{WeekNumber} Д{DayOfWeek}";
    }
}
