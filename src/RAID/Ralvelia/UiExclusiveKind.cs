/*
 * Names exclusive UI panels; None is minus one, so panel values start at zero.
 */
namespace RAID.Ralvelia
{
    public enum UiExclusiveKind
    {
        None = -1,
        Lab  = 0,
        Cradle = 1,
        SpecialOrders = 2,
        BasicOrders = 3,
        Build = 4,
        Reports = 5,
        Employees = 6,
        MutationLab = 7,
        Warehouse = 8,
        Cultist = 9
    }
}
