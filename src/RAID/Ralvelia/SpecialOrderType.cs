/*
 * Two special order kinds, research and experimental, valued zero and one.
 */
namespace RAID.Ralvelia
{
    public enum SpecialOrderType
    {
        Research = 0,
        Experimental = 1
    }
}
