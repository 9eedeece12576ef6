/*
 * Four laser colors with explicit values zero to three, starting with Green.
 */
namespace Landenia
{
    public enum CthulhuLaserColor
    {
        Green = 0,
        Blue = 1,
        Violet = 2,
        Red = 3
    }
}
