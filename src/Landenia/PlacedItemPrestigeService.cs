/*
 * Adds an item's prestige points when it is placed and removes the same points when it is sold,
 * returning whether prestige changed. An item with no data, no prestige effect, or zero or
 * negative points leaves prestige untouched.
 */
namespace Landenia
{
    public class PlacedItemPrestigeService
    {
        private readonly Prestige _prestige;

        public PlacedItemPrestigeService(Prestige prestige)
        {
            _prestige = prestige;
        }

        public bool TryApplyOnPlacement(PlacedItem placedItem)
        {
            if (placedItem == null)
                return false;

            if (placedItem.Data == null)
                return false;

            if (!placedItem.Data.TryGetEffect(out PrestigeEffectData effect))
                return false;

            if (effect.Points <= 0)
                return false;

            _prestige.Gain(effect.Points);
            return true;
        }

        public bool TryRemoveOnSale(PlacedItem placedItem)
        {
            if (placedItem == null)
                return false;

            if (placedItem.Data == null)
                return false;

            if (!placedItem.Data.TryGetEffect(out PrestigeEffectData effect))
                return false;

            if (effect.Points <= 0)
                return false;

            // This loses the same Points value that placement gained, so placing and then selling
            // an item nets zero.
            _prestige.Lose(effect.Points);
            return true;
        }
    }
}
