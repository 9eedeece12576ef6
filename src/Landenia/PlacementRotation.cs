/*
 * Four quarter-turn rotations whose integer values equal their angles in degrees.
 */
namespace Landenia
{
    public enum PlacementRotation
    {
        Degrees0 = 0,
        Degrees90 = 90,
        Degrees180 = 180,
        Degrees270 = 270
    }
}
