using UnityEngine;

namespace Landenia
{
    /// <summary>
    /// Показывает сетку комнат, пока идёт установка или перенос объекта, и прячет её после.
    /// Сетка видна только в комнатах, которые принимают текущий объект. Сам визуал сетки задаётся
    /// в RoomGrid; этот компонент лишь включает и выключает его.
    /// </summary>
    [DisallowMultipleComponent]
    public class BuildGridOverlay : MonoBehaviour
    {
        private PlacementController _placementController;
        private RoomGrid[] _roomGrids;

        /// <summary>
        /// May be called again with another controller; the old one is unsubscribed first.
        /// </summary>
        public void Initialize(PlacementController placementController)
        {
            Unsubscribe();
            _placementController = placementController;

            if (_placementController != null)
            {
                _placementController.PlacementActiveChanged += OnPlacementActiveChanged;
                _placementController.PlacementTargetChanged += OnPlacementTargetChanged;
            }

            Refresh();
        }

        private void OnDestroy()
        {
            Unsubscribe();
        }

        private void Unsubscribe()
        {
            if (_placementController == null)
                return;

            _placementController.PlacementActiveChanged -= OnPlacementActiveChanged;
            _placementController.PlacementTargetChanged -= OnPlacementTargetChanged;
        }

        private void OnPlacementActiveChanged(bool isActive) => Refresh();

        private void OnPlacementTargetChanged() => Refresh();

        private void Refresh()
        {
            bool isActive = _placementController != null && _placementController.IsPlacementActive;

            // Grids are looked up once, when first needed; inactive rooms are included.
            if (_roomGrids == null)
                _roomGrids = FindObjectsByType<RoomGrid>(FindObjectsInactive.Include, FindObjectsSortMode.None);

            PlaceableData placeable = isActive ? _placementController.CurrentPlaceable : null;
            PlacedItem movedItem = isActive ? _placementController.CurrentMovedItem : null;

            foreach (RoomGrid roomGrid in _roomGrids)
            {
                if (roomGrid == null)
                    continue;

                roomGrid.SetGridVisualShown(isActive && roomGrid.CanAcceptItem(placeable, movedItem));
            }
        }
    }
}
