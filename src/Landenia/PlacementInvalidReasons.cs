/*
 * Reasons a placement can be rejected, with None, value zero, meaning no reason.
 */
namespace Landenia
{
    public enum PlacementInvalidReasons
    {
        None = 0,
        NoBuildSurface = 1,
        IncompatibleRoom = 2,
        OutsideRoom = 3,
        Occupied = 4,
        NotEnoughMoney = 5
    }
}
