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

        public void Initialize(PlacementController placementController)
        {
            _placementController = placementController;
            _placementController.PlacementActiveChanged += OnPlacementActiveChanged;
            _placementController.PlacementTargetChanged += Refresh;
            // Grids are looked up once; inactive rooms are included.
            _roomGrids = FindObjectsByType<RoomGrid>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            Refresh();
        }

        private void OnDestroy()
        {
            if (_placementController == null)
                return;

            _placementController.PlacementActiveChanged -= OnPlacementActiveChanged;
            _placementController.PlacementTargetChanged -= Refresh;
        }

        private void OnPlacementActiveChanged(bool isActive) => Refresh();

        /// <summary>
        /// CurrentPlaceable and CurrentMovedItem are null while no placement runs, so every grid
        /// hides then.
        /// </summary>
        private void Refresh()
        {
            PlaceableData placeable = _placementController.CurrentPlaceable;
            PlacedItem movedItem = _placementController.CurrentMovedItem;

            foreach (RoomGrid roomGrid in _roomGrids)
            {
                roomGrid.SetGridVisualShown(placeable != null && roomGrid.CanAcceptItem(placeable, movedItem));
            }
        }
    }
}
