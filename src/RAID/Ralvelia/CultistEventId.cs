/*
 * Cultist event ids: an intro, then one event per laser color, numbered zero to four.
 */
namespace RAID.Ralvelia
{
    public enum CultistEventId
    {
        Intro = 0,
        GreenLaser = 1,
        BlueLaser = 2,
        VioletLaser = 3,
        RedLaser = 4
    }
}
