/*
 * Tween easing curves; Linear is zero and the rest follow in order.
 */
namespace RAID.Ralvelia.Tweening
{
    public enum Ease
    {
        Linear = 0,
        InOutSine,
        InOutQuad,
        OutCubic,
        InCubic,
        OutBack,
        OutQuint,
    }
}
