using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Landenia
{
    /// <summary>
    /// Сетка комнаты для установки объектов. Клетки — прямоугольник RoomWidth × RoomDepth
    /// от нулевой клетки Unity Grid; каждая занятая клетка помнит свой объект.
    /// Комната (Room) берётся у RoomView этой комнаты, так что ремонт, цены и доступ магазина
    /// работают с одним и тем же экземпляром.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Grid))]
    public class RoomGrid : MonoBehaviour
    {
        [SerializeField]
        private Grid _grid;

        [SerializeField]
        private RoomView _roomView;

        [Tooltip("Ширина комнаты в клетках (ось X сетки).")]
        [SerializeField, Min(1)]
        private int _roomWidth = 1;

        [Tooltip("Глубина комнаты в клетках (ось Y сетки).")]
        [SerializeField, Min(1)]
        private int _roomDepth = 1;

        [Tooltip("Визуал сетки, который BuildGridOverlay показывает во время установки. Можно оставить пустым.")]
        [SerializeField]
        private GameObject _gridVisual;

        private readonly Dictionary<Vector2Int, PlacedItem> _occupiedCells = new();
        private readonly List<PlacedItem> _placedItems = new();
        private bool _sceneItemsRegistered;

        /// <summary>
        /// Null when the grid has no RoomView; such a grid still holds items but never counts as a
        /// room.
        /// </summary>
        public Room Room => RoomView != null ? RoomView.Room : null;

        public RoomData RoomData => Room?.RoomData;

        public int RoomWidth => _roomWidth;
        public int RoomDepth => _roomDepth;

        /// <summary>
        /// The save id of the room's RoomView; empty for a grid without one.
        /// </summary>
        public string SaveInstanceId => RoomView != null ? RoomView.SaveInstanceId : string.Empty;

        public IReadOnlyList<PlacedItem> PlacedItems
        {
            get
            {
                EnsureSceneItemsRegistered();
                return _placedItems;
            }
        }

        private void Awake()
        {
            SetGridVisualShown(false);
        }

        /// <summary>
        /// The cell under a world point; false when the point lies outside the room.
        /// </summary>
        public bool TryGetCell(Vector3 worldPosition, out Vector2Int cell)
        {
            Vector3Int gridCell = Grid.WorldToCell(worldPosition);
            cell = new Vector2Int(gridCell.x, gridCell.y);
            return IsInsideRoom(cell);
        }

        public Vector3 GetCellCenterWorld(Vector2Int cell)
        {
            return Grid.GetCellCenterWorld(new Vector3Int(cell.x, cell.y, 0));
        }

        /// <summary>
        /// A cell is available when it lies inside the room and is free or held by the given item
        /// (so a moved item does not block itself).
        /// </summary>
        public bool IsCellAvailableFor(Vector2Int cell, PlacedItem placedItem)
        {
            if (!IsInsideRoom(cell))
                return false;

            EnsureSceneItemsRegistered();

            if (!_occupiedCells.TryGetValue(cell, out PlacedItem occupant))
                return true;

            // A destroyed occupant no longer holds its cells.
            return occupant == null || occupant == placedItem;
        }

        /// <summary>
        /// Комната принимает объект, если она открыта, её тип разрешает установку, объект есть
        /// в правилах комнаты и не превышен его максимум. excludedItem не считается (перенос внутри
        /// комнаты).
        /// </summary>
        public bool CanAcceptItem(PlaceableData placeableData, PlacedItem excludedItem)
        {
            if (placeableData == null)
                return false;

            Room room = Room;
            if (room == null || !room.IsOpen)
                return false;

            RoomData roomData = room.RoomData;
            if (roomData == null || roomData.RoomType == null || !roomData.RoomType.CanPlaceItems)
                return false;

            if (!roomData.TryGetItemData(placeableData, out RoomItemData itemRule))
                return false;

            // With a maximum of 2 and two such items already standing, a third is refused.
            if (itemRule.HasMaximumCount && CountItems(placeableData, excludedItem) >= itemRule.MaximumCount)
                return false;

            return true;
        }

        public bool CanOccupyCells(Vector2Int startCell, Vector2Int footprintSize, PlacedItem placedItem)
        {
            if (footprintSize.x <= 0 || footprintSize.y <= 0)
                return false;

            foreach (Vector2Int cell in FootprintCells(startCell, footprintSize))
            {
                if (!IsCellAvailableFor(cell, placedItem))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// An item that already stands in this grid must release its cells first, so an item never
        /// holds two areas at once.
        /// </summary>
        public bool TryOccupyCells(Vector2Int startCell, Vector2Int footprintSize, PlacedItem placedItem)
        {
            if (placedItem == null)
                return false;

            EnsureSceneItemsRegistered();

            if (_placedItems.Contains(placedItem))
                return false;

            if (!CanOccupyCells(startCell, footprintSize, placedItem))
                return false;

            foreach (Vector2Int cell in FootprintCells(startCell, footprintSize))
                _occupiedCells[cell] = placedItem;

            _placedItems.Add(placedItem);
            return true;
        }

        public bool CanReleaseCells(PlacedItem placedItem)
        {
            if (placedItem == null)
                return false;

            EnsureSceneItemsRegistered();
            return _placedItems.Contains(placedItem);
        }

        public bool TryReleaseCells(PlacedItem placedItem)
        {
            if (!CanReleaseCells(placedItem))
                return false;

            foreach (Vector2Int cell in _occupiedCells.Where(pair => ReferenceEquals(pair.Value, placedItem))
                         .Select(pair => pair.Key).ToList())
                _occupiedCells.Remove(cell);

            _placedItems.Remove(placedItem);
            return true;
        }

        /// <summary>
        /// Рабочие места: встроенные в комнату плюс WorkplaceEffectData всех установленных объектов.
        /// Example: 1 built-in and two desks of 2 give 5.
        /// </summary>
        public int GetWorkplaceCount()
        {
            RoomData roomData = RoomData;
            int count = roomData != null ? roomData.BuiltInWorkplaceCount : 0;

            foreach (PlacedItem placedItem in PlacedItems)
            {
                if (placedItem.Data.TryGetEffect(out WorkplaceEffectData workplaceEffect))
                    count += workplaceEffect.WorkplaceCount;
            }

            return count;
        }

        /// <summary>
        /// Комната работает, когда она открыта, в ней есть нужные сотрудники (Room.HasRequiredEmployees)
        /// и выполнены минимумы предметов из правил комнаты.
        /// </summary>
        public bool CanRunProcesses()
        {
            Room room = Room;
            return room != null && room.HasRequiredEmployees() && HasRequiredItems(room.RoomData);
        }

        /// <summary>
        /// Shows or hides the optional grid visual; used by BuildGridOverlay while placing.
        /// </summary>
        public void SetGridVisualShown(bool shown)
        {
            if (_gridVisual != null && _gridVisual.activeSelf != shown)
                _gridVisual.SetActive(shown);
        }

        /// <summary>
        /// Rules with an empty group must each be met on their own. Rules sharing a group are an OR:
        /// one met rule satisfies the whole group. Rules with a zero minimum require nothing.
        /// </summary>
        private bool HasRequiredItems(RoomData roomData)
        {
            if (roomData == null)
                return false;

            IReadOnlyList<RoomItemData> itemRules = roomData.ItemRules;
            if (itemRules == null)
                return true;

            Dictionary<string, bool> groups = new Dictionary<string, bool>();

            foreach (RoomItemData itemRule in itemRules)
            {
                if (itemRule == null || itemRule.MinimumCount <= 0)
                    continue;

                bool isMet = itemRule.PlaceableData != null &&
                             CountItems(itemRule.PlaceableData, null) >= itemRule.MinimumCount;

                if (string.IsNullOrWhiteSpace(itemRule.RequirementGroup))
                {
                    if (!isMet)
                        return false;

                    continue;
                }

                groups.TryGetValue(itemRule.RequirementGroup, out bool groupMet);
                groups[itemRule.RequirementGroup] = groupMet || isMet;
            }

            foreach (bool groupMet in groups.Values)
            {
                if (!groupMet)
                    return false;
            }

            return true;
        }

        private int CountItems(PlaceableData placeableData, PlacedItem excludedItem)
        {
            int count = 0;

            foreach (PlacedItem placedItem in PlacedItems)
            {
                // Items are matched by reference to the same data asset.
                if (placedItem != excludedItem && placedItem.Data == placeableData)
                    count++;
            }

            return count;
        }

        private bool IsInsideRoom(Vector2Int cell)
        {
            return cell.x >= 0 && cell.y >= 0 && cell.x < _roomWidth && cell.y < _roomDepth;
        }

        private static IEnumerable<Vector2Int> FootprintCells(Vector2Int startCell, Vector2Int footprintSize)
        {
            for (int x = 0; x < footprintSize.x; x++)
            {
                for (int y = 0; y < footprintSize.y; y++)
                    yield return startCell + new Vector2Int(x, y);
            }
        }

        /// <summary>
        /// RequireComponent guarantees the Grid; the field is filled on first use when the scene
        /// left it empty.
        /// </summary>
        private Grid Grid => _grid != null ? _grid : _grid = GetComponent<Grid>();

        private RoomView RoomView => _roomView == null ? _roomView = GetComponentInChildren<RoomView>(true) : _roomView;

        /// <summary>
        /// Takes child PlacedItems that were put into the scene by hand, once, on the grid's first
        /// use (GameManager.Start at the latest), when the whole scene exists; inactive grids are
        /// covered too. An item already bound to this grid keeps its saved cells; an unbound one is
        /// placed by its position, which is the centre of its anchor cell, as PlacementController
        /// places items.
        /// </summary>
        private void EnsureSceneItemsRegistered()
        {
            if (_sceneItemsRegistered)
                return;

            _sceneItemsRegistered = true;

            foreach (PlacedItem placedItem in GetComponentsInChildren<PlacedItem>(true))
            {
                if (placedItem.Data == null || (placedItem.RoomGrid != null && placedItem.RoomGrid != this))
                    continue;

                PlacementRotation rotation = placedItem.Rotation;
                Vector2Int startCell = placedItem.StartCell;
                Vector2Int footprintSize = placedItem.FootprintSize;

                if (placedItem.RoomGrid != this || footprintSize.x <= 0 || footprintSize.y <= 0)
                {
                    footprintSize = PlacementController.GetFootprintForRotation(placedItem.Data.FootprintSize, rotation);

                    if (!TryGetCell(placedItem.transform.position, out Vector2Int anchorCell))
                    {
                        Debug.LogWarning($"[RoomGrid] {placedItem.name} стоит вне сетки {name}.", placedItem);
                        continue;
                    }

                    startCell = anchorCell - PlacementController.GetAnchorForRotation(
                        placedItem.Data.FootprintSize,
                        placedItem.Data.AnchorCell,
                        rotation);
                }

                // Cells are taken before the item is bound, so an overlapping item stays unplaced.
                if (!TryOccupyCells(startCell, footprintSize, placedItem))
                {
                    Debug.LogWarning($"[RoomGrid] {placedItem.name} пересекается с другим объектом в {name}.", placedItem);
                    continue;
                }

                placedItem.Initialize(placedItem.Data, this, startCell, footprintSize, rotation, placedItem.SaveInstanceId);
            }
        }
    }
}
