/*
 * Decides whether a placed item may be sold and carries out the sale. CanSell chains checks over
 * the item, its grid cells, occupied employee spawn points, storage capacity and any cradle it
 * holds. TrySell repeats those checks, removes the cradle from its production system, releases the
 * grid cells, then pays Price times the sell coefficient and removes the item's prestige. If
 * releasing the cells fails, the removed cradle is added back.
 */
namespace Landenia
{
    public class PlacedItemSaleService
    {
        private Economy _economy;
        private Storage _storage;
        private ProductionSystem _productionSystem;
        private MutationProductionSystem _mutationProductionSystem;
        private PlacedItemPrestigeService _placedItemPrestigeService;
        /// <summary>
        /// Fraction of the item's Price paid back: Price 200 with 0.5 pays 100.
        /// </summary>
        private double _sellCoefficient;
        
        public PlacedItemSaleService(Economy economy, Storage storage, ProductionSystem productionSystem, MutationProductionSystem mutationProductionSystem, double sellCoefficient, PlacedItemPrestigeService placedItemPrestigeService)
        {
            _economy = economy;
            _storage = storage;
            _productionSystem = productionSystem;
            _mutationProductionSystem = mutationProductionSystem;
            _sellCoefficient = sellCoefficient;
            _placedItemPrestigeService = placedItemPrestigeService;
        }
        
        public bool CanSell(PlacedItem placedItem)
        {
            if (placedItem == null)
                return false;
            
            if (placedItem.AreInteractionsLocked)
                return false;
            
            if (placedItem.Data == null)
                return false;
            
            if (placedItem.RoomGrid == null)
                return false;
            
            if (!placedItem.RoomGrid.CanReleaseCells(placedItem)) 
                return false;

            // Inactive children are included, so an occupied spawn point on a disabled child also
            // blocks the sale.
            foreach (EmployeeSpawnPoint spawnPoint in placedItem.GetComponentsInChildren<EmployeeSpawnPoint>(true))
            {
                if (spawnPoint != null && spawnPoint.IsOccupied)
                    return false;
            }
            
            // An item that adds storage capacity can be sold only if storage allows its capacity
            // to drop by that amount.
            if (placedItem.Data.TryGetEffect(out StorageCapacityEffectData storageCapacityEffectData) &&
                !_storage.CanDecreaseCapacityBy(storageCapacityEffectData.Capacity))
                return false;

            // A mutation cradle is checked first, so an item with both components is treated only
            // as a mutation cradle.
            if (placedItem.TryGetComponent(out MutationCradleView mutationCradleView))
            {
                if (mutationCradleView.Cradle == null)
                    return false;

                if (_mutationProductionSystem == null || !_mutationProductionSystem.CanRemoveCradle(mutationCradleView.Cradle))
                    return false;
            }
            else if (placedItem.TryGetComponent(out CradleView cradleView))
            {
                if (cradleView.Cradle == null)
                    return false;

                if (!_productionSystem.CanRemoveCradle(cradleView.Cradle))
                    return false;
            }
            
            return true;
        }
        
        public bool TrySell(PlacedItem placedItem)
        {
            if (!CanSell(placedItem))
                return false;

            // The views are kept so the right cradle can be added back if releasing the cells
            // fails.
            MutationCradleView mutationCradleView = null;
            CradleView cradleView = null;

            if (placedItem.TryGetComponent(out MutationCradleView currentMutationCradleView))
            {
                mutationCradleView = currentMutationCradleView;

                // The cradle is removed before the cells are released; if removal fails, the sale
                // stops before anything else in this method changes.
                if (!_mutationProductionSystem.TryRemoveCradle(mutationCradleView.Cradle))
                    return false;
            }
            else if (placedItem.TryGetComponent(out CradleView currentCradleView))
            {
                cradleView = currentCradleView;

                if (!_productionSystem.TryRemoveCradle(cradleView.Cradle))
                    return false;
            }
            
            // On failure the cradle is added back with its view's CanRunProduction flag, and the
            // sale is refused.
            if (!placedItem.RoomGrid.TryReleaseCells(placedItem))
            {
                if (mutationCradleView != null)
                    _mutationProductionSystem.TryAddCradle(mutationCradleView.Cradle, mutationCradleView.CanRunProduction);
                else if (cradleView != null)
                    _productionSystem.TryAddCradle(cradleView.Cradle, cradleView.CanRunProduction);

                return false;
            }
            
            // Money and prestige change only after every earlier step succeeds. A false prestige
            // result here only means the item had no positive prestige effect.
            _economy.Receive(placedItem.Data.Price * _sellCoefficient);
            _placedItemPrestigeService.TryRemoveOnSale(placedItem);
            return true;
        }
    }
}
