using System;
using UnityEngine;

namespace Landenia
{
    /// <summary>
    /// Установленный объект на сетке комнаты: его данные, комната, опорная клетка, размер и поворот.
    /// Клетки в сетке занимает и освобождает RoomGrid; здесь хранится только то, где объект стоит.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlacedItem : MonoBehaviour
    {
        [SerializeField]
        private PlaceableData _data;

        [SerializeField]
        private RoomGrid _roomGrid;

        [SerializeField]
        private Vector2Int _startCell;

        /// <summary>
        /// Footprint already turned by the rotation, e.g. data 2×3 at 90 degrees is stored as 3×2.
        /// </summary>
        [SerializeField]
        private Vector2Int _footprintSize;

        [SerializeField]
        private PlacementRotation _rotation;

        /// <summary>
        /// Hidden from the inspector; a new id is made when an item is placed without one.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private string _saveInstanceId;

        private bool _interactionsLocked;

        public PlaceableData Data => _data;
        public RoomGrid RoomGrid => _roomGrid;
        public Vector2Int StartCell => _startCell;
        public Vector2Int FootprintSize => _footprintSize;
        public PlacementRotation Rotation => _rotation;
        public string SaveInstanceId => _saveInstanceId;

        /// <summary>
        /// Locked items cannot be moved or sold (for example a laser fixed by the Cthulhu ritual).
        /// </summary>
        public bool AreInteractionsLocked => _interactionsLocked;

        /// <summary>
        /// Binds the item to its grid, cells and rotation. A restore passes the saved id so the
        /// item keeps its identity; a new purchase passes none and gets a new id.
        /// </summary>
        public void Initialize(
            PlaceableData data,
            RoomGrid roomGrid,
            Vector2Int startCell,
            Vector2Int footprintSize,
            PlacementRotation rotation,
            string saveInstanceId = null)
        {
            _data = data;

            // A fresh id is made even if the prefab carried one, so two copies never share it.
            _saveInstanceId = string.IsNullOrWhiteSpace(saveInstanceId)
                ? Guid.NewGuid().ToString("N")
                : saveInstanceId;

            UpdatePlacement(roomGrid, startCell, footprintSize, rotation);
        }

        /// <summary>
        /// Only records the new place; the move service has already moved the cells in the grids.
        /// </summary>
        public void UpdatePlacement(
            RoomGrid roomGrid,
            Vector2Int startCell,
            Vector2Int footprintSize,
            PlacementRotation rotation)
        {
            _roomGrid = roomGrid;
            _startCell = startCell;
            _footprintSize = footprintSize;
            _rotation = rotation;
        }

        public void LockInteractions() => _interactionsLocked = true;

        public void UnlockInteractions() => _interactionsLocked = false;

        /// <summary>
        /// An item destroyed without being sold still frees its cells, so they do not stay taken.
        /// </summary>
        private void OnDestroy()
        {
            if (_roomGrid != null)
                _roomGrid.TryReleaseCells(this);
        }
    }
}
