/*
 * Classifies placeables by a broad category and by shop group, where the shop group None is zero.
 */
namespace Landenia
{
    public enum PlaceableCategory
    {
        Decor = 0,
        Equipment = 1
    }

    public enum PlaceableShopGroup
    {
        None = 0,
        Decor = 1,
        Lab = 2,
        Storage = 3
    }
}
