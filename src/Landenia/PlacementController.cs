using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Landenia
{
    public class PlacementController : MonoBehaviour
    {
        [Header("Input action references")]
        [SerializeField]
        private InputActionReference _pointAction;

        [SerializeField]
        private InputActionReference _placeAction;

        [SerializeField]
        private InputActionReference _cancelAction;

        [SerializeField]
        private InputActionReference _rotateAction;

        [Header("RMB cancel")]
        [Tooltip("Если ПКМ сдвинулся больше этого (px) — считаем орбитой камеры, не отменой.")]
        [SerializeField]
        private float _rmbCancelSlopPixels = 8f;

        [Header("Camera and layer settings")]
        [SerializeField]
        private Camera _camera;

        [SerializeField]
        private LayerMask _buildSurfaceMask;

        [Header("Placement materials")]
        [SerializeField]
        private Material _ghostValid;

        [SerializeField]
        private Material _ghostInvalid;

        [SerializeField]
        private PlacementInvalidReasons _invalidReason;

        public PlacementInvalidReasons PlacementInvalidReason => _invalidReason;

        private Economy _economy;
        private PlacedItemMoveService _moveService;
        private PlaceableData _placeableData;
        private PlacedItem _movedItem;
        private GameObject _ghost;
        private Renderer[] _ghostRenderers;
        private PlacementController.PlacementMode _currentMode;
        private PlacementRotation _currentRotation;

        private bool _rmbDown;
        private bool _rmbDragged;
        private Vector2 _rmbPressScreenPos;

        private RoomGrid _previewRoomGrid;
        private Vector2Int _previewStartCell;
        private Vector2Int _previewFootprint;
        private bool _previewValid;
        private bool _hasFootprintPreview;

        public event Action<bool> PlacementActiveChanged;
        public event Action<PlacedItem> ItemPlaced;
        public event Action<PlacedItem> ItemPurchased;

        /// <summary>Вызывается, когда меняется активная цель установки (NewItem / Move / None), а не клик по клетке.</summary>
        public event Action PlacementTargetChanged;
        
        public bool IsPlacementActive => _currentMode != PlacementMode.None;
        
        public PlaceableData CurrentPlaceable =>
            IsPlacementActive ? _placeableData : null;

        /// <summary>Объект при перемещении; иначе null.</summary>
        public PlacedItem CurrentMovedItem =>
            _currentMode == PlacementMode.MoveExistingItem ? _movedItem : null;

        public bool TryGetFootprintPreview(out RoomGrid roomGrid, out Vector2Int startCell, out Vector2Int footprintSize, out bool isValid)
        {
            roomGrid = _previewRoomGrid;
            startCell = _previewStartCell;
            footprintSize = _previewFootprint;
            isValid = _previewValid;
            return _hasFootprintPreview && _previewRoomGrid != null;
        }

        private void OnValidate()
        {
            // Unity's overloaded null check, so an unassigned or destroyed camera reference is
            // replaced here.
            if (_camera == null)
            {
                _camera = Camera.main;
            }
        }

        public void Initialize(Economy economy, PlacedItemMoveService placedItemMoveService)
        {
            _economy = economy;
            _moveService = placedItemMoveService;
        }

        private void Update()
        {
            if (_currentMode == PlacementMode.None)
            {
                // When no placement is active, the right-click tracking is reset so a stale press
                // cannot cancel the next placement.
                _rmbDown = false;
                _rmbDragged = false;
                ClearFootprintPreview();
                return;
            }

            // The cancel checks run before any preview work, so a cancelled frame never reaches
            // the placement click below.
            if (TryCancelFromEscape())
            {
                return;
            }

            if (TryCancelFromRightClick())
            {
                return;
            }

            if (_rotateAction != null && _rotateAction.action != null && _rotateAction.action.WasPressedThisFrame())
            {
                RotateObject();
            }

            // Если курсор не смотрит на поверхность установки, ничего не делаем.
            if (!TryGetCellUnderPointer(out var roomGrid, out var hoveredCell))
            {
                _invalidReason = PlacementInvalidReasons.NoBuildSurface;
                ClearFootprintPreview();
                return;
            }

            // Меняем размер и опорную клетку объекта в зависимости от поворота
            var tempFootprint = GetFootprintForRotation(_placeableData.FootprintSize, _currentRotation);
            // The anchor is the cell of the footprint that sits under the cursor, turned together
            // with the footprint.
            var tempAnchor = GetAnchorForRotation(_placeableData.FootprintSize, _placeableData.AnchorCell, _currentRotation);

            // Ставим левый нижний угол нового объекта, не зависимо на какую клетку навелись.
            Vector2Int startCell = hoveredCell - tempAnchor;
            
            // Сначала проверяем, что находится под призраком на момент перемещения.
            var excludedMovedItem = _currentMode == PlacementMode.MoveExistingItem ? _movedItem : null;

            // Комната подходит под объект по типу (категории)?
            bool canAcceptItem = roomGrid.CanAcceptItem(_placeableData, excludedMovedItem);
            // Money only matters for new purchases. Moving an item that is already placed is free.
            bool hasEnoughMoney = _currentMode != PlacementMode.NewItem || _economy.Money >= _placeableData.Price;
            bool isPlacementValid = canAcceptItem && hasEnoughMoney;

            // Рисуем сетку объекта, чтобы видеть, какие клетки занял бы объект, если бы мы сейчас его ставили.
            for (int x = 0; x < tempFootprint.x; x++)
            {
                for (int y = 0; y < tempFootprint.y; y++)
                {
                    var tempCell = startCell + new Vector2Int(x, y);

                    // Проверяем, не занята ли клетка.
                    var isValidForPlacement = _currentMode == PlacementMode.MoveExistingItem ? 
                        roomGrid.IsCellAvailableFor(tempCell, _movedItem) : roomGrid.IsCellAvailableFor(tempCell, null);

                    // Если хоть одна клетка неверна, то аннулируем.
                    if (!isValidForPlacement)
                    {
                        isPlacementValid = false;
                    }

                    // Рисуем сетку короткими лучами, чтобы видеть, какие именно клетки занимает объект.
                    // Зелёный — клетка подходит для установки, красный — в эту клетку нельзя установить.
                    var centerPosition = roomGrid.GetCellCenterWorld(tempCell);
                    var color = isValidForPlacement ? Color.green : Color.red;
                    Debug.DrawRay(centerPosition, Vector3.up, color);
                }
            }

            // Money is checked before room type, so a player who is short of money sees that
            // reason even when the room is also wrong.
            UpdateInvalidReason(canAcceptItem, hasEnoughMoney, isPlacementValid);

            _previewRoomGrid = roomGrid;
            _previewStartCell = startCell;
            _previewFootprint = tempFootprint;
            _previewValid = isPlacementValid;
            _hasFootprintPreview = true;

            // Точка мировой позиции, куда мы сейчас указываем.
            var hoveredPosition = roomGrid.GetCellCenterWorld(hoveredCell);
            var hoveredColor = isPlacementValid ? Color.green : Color.red;
            
            foreach (var ghostRenderer in _ghostRenderers)
            {
                ghostRenderer.sharedMaterial = isPlacementValid ? _ghostValid : _ghostInvalid;
            }

            // Луч вверх от центра клетки — цвет показывает валидность места установки (дублируется цветом призрака).
            Debug.DrawRay(hoveredPosition, Vector3.up * 2f, hoveredColor);

            // Запускаем призрака объекта и выравниваем по клетке
            _ghost.SetActive(true);
            _ghost.transform.position = hoveredPosition;

            var itemRotation = GetItemWorldRotation(roomGrid, _currentRotation);
            _ghost.transform.rotation = itemRotation;

            // The preview and ghost are updated every frame, but the placement only happens on the
            // frame the place action is pressed.
            if (!_placeAction.action.WasPressedThisFrame())
            {
                return;
            }

            if (!isPlacementValid)
            {
                return;
            }

            // Перенос уже установленного объекта.
            if (_currentMode == PlacementMode.MoveExistingItem)
            {
                // TryMove checks everything again against the grid, so a move can still be refused
                // here even if the preview showed it as valid.
                if (!_moveService.TryMove(_movedItem, roomGrid, startCell, tempFootprint, _currentRotation))
                {
                    return;
                }

                // The item is placed at the hovered cell centre, the same spot the ghost was at.
                _movedItem.transform.SetPositionAndRotation(hoveredPosition, itemRotation);
                _movedItem.gameObject.SetActive(true);
                _ghost.SetActive(false);
                // The feedback is started only after the item is positioned and active, because it
                // records the current pose as its rest pose.
                PlacedItemPlacementFeedback.PlayOn(_movedItem);

                // The moved item is cleared before the mode change, so listeners do not see a
                // finished move as still in progress.
                _movedItem = null;
                SetPlacementMode(PlacementMode.None);
                NotifyPlacementTargetChanged();
                return;
            }

            // Создаем настоящий объект в сцене на позиции установки призрака
            var instance = Instantiate(
                _placeableData.PlaceablePrefab,
                hoveredPosition,
                itemRotation);
            
            var instancePlacedItem = instance.GetComponent<PlacedItem>();

            // Завершаем инициализацию объекта с новой позицией
            instancePlacedItem.Initialize(_placeableData, roomGrid,
                startCell, tempFootprint, _currentRotation);

            // If the cells cannot be taken, the instance is destroyed and no money is charged.
            if (roomGrid.TryOccupyCells(startCell, tempFootprint, instancePlacedItem) == false)
            {
                Destroy(instance);
                return;
            }

            // Спишем деньги только если удалось разместить объект на сетке
            _economy.Pay(_placeableData.Price);

            // Вызываем ивенты
            ItemPlaced?.Invoke(instancePlacedItem);
            ItemPurchased?.Invoke(instancePlacedItem);
            PlacedItemPlacementFeedback.PlayOn(instancePlacedItem);

            // Убираем призрака со сцены
            if (_ghost != null)
            {
                _ghost.SetActive(false);
            }

            SetPlacementMode(PlacementMode.None);
            NotifyPlacementTargetChanged();
        }


        public void StartPlacement(PlaceableData placeableData)
        {
            if (placeableData == null || placeableData.PlaceablePrefab == null)
            {
                return;
            }

            var placedItemComponent = placeableData.PlaceablePrefab.GetComponent<PlacedItem>();

            if (placedItemComponent == null)
            {
                return;
            }

            // Если уже есть активный переносимый объект, возвращаем его
            if (_currentMode == PlacementMode.MoveExistingItem)
            {
                // An item that was being moved is shown again in its old place before a new
                // purchase starts.
                CancelPlacement();
            }

            _movedItem = null;

            // Очистка старого призрака если есть
            if (_ghost != null)
            {
                _ghost.SetActive(false);
                Destroy(_ghost);
            }

            // Новый объект выбран
            _placeableData = placeableData;
            CreateGhost();
            
            _currentRotation = PlacementRotation.Degrees0;

            SetPlacementMode(PlacementMode.NewItem);
            NotifyPlacementTargetChanged();
        }

        /// <summary>Отмена установки/переноса из UI (кнопка на экране и т.п.).</summary>
        public void CancelActivePlacement()
        {
            if (!IsPlacementActive)
            {
                return;
            }

            CancelPlacement();
        }

        public void StartMove(PlacedItem placedItem)
        {
            if (placedItem == null || placedItem.Data == null || placedItem.Data.PlaceablePrefab == null)
            {
                return;
            }

            if (placedItem.AreInteractionsLocked)
                return;
            
            if (_currentMode == PlacementMode.MoveExistingItem && _movedItem != null && _movedItem != placedItem)
            {
                _movedItem.gameObject.SetActive(true);
            }

            _movedItem = placedItem;
            _placeableData = _movedItem.Data;
            _currentRotation = _movedItem.Rotation;

            // Очищаем старого призрака
            if (_ghost != null)
            {
                // The ghost is destroyed but not deactivated first, so it may stay visible for the
                // rest of this frame.
                Destroy(_ghost);
            }

            CreateGhost();

            // The real item is hidden while it is being moved. It stays in its grid cells until
            // TryMove releases them.
            _movedItem.gameObject.SetActive(false);

            SetPlacementMode(PlacementMode.MoveExistingItem);
            NotifyPlacementTargetChanged();
        }

        public bool TryRestoreItem(
        PlaceableData data,
        RoomGrid roomGrid,
        Vector2Int startCell,
        Vector2Int footprintSize,
        PlacementRotation rotation,
        string saveInstanceId,
        out PlacedItem placedItem)
        {
            placedItem = null;

            if (data == null || data.PlaceablePrefab == null || roomGrid == null)
            {
                return false;
            }

            // Проверяем совпадение footprint и поворота.
            var expectedFootprint = GetFootprintForRotation(data.FootprintSize, rotation);

            // A saved footprint that does not match the data turned by the saved rotation is
            // rejected. This stops data changes from placing a wrongly sized item.
            if (expectedFootprint != footprintSize)
            {
                return false;
            }
            
            var placedItemComponent = data.PlaceablePrefab.GetComponent<PlacedItem>();

            if (placedItemComponent == null)
            {
                return false;
            }

            // Проверяем тип комнаты и свободность всех клеток ДО создания объекта.
            // Иначе объект появится на прежней точке поверх другого.
            if (!roomGrid.CanAcceptItem(data, null))
            {
                return false;
            }

            // Passing null for the item means no existing item is excluded, so every target cell
            // must be completely free.
            if (!roomGrid.CanOccupyCells(startCell, footprintSize, null))
            {
                return false;
            }
            
            var tempAnchor = GetAnchorForRotation(
                data.FootprintSize,
                data.AnchorCell,
                rotation);

            // The start cell plus the turned anchor gives back the hovered cell, so a restored
            // item ends up where the player's cursor was.
            var worldPosition = roomGrid.GetCellCenterWorld(startCell + tempAnchor);
            var itemRotation = GetItemWorldRotation(roomGrid, rotation);

            // Создаём мировой объект только после успешной проверки разметки.
            var instance = Instantiate(
                data.PlaceablePrefab,
                worldPosition,
                itemRotation);

            placedItem = instance.GetComponent<PlacedItem>();
            // The save id is passed through so the restored item keeps the same identity it had
            // when it was saved.
            placedItem.Initialize(data, roomGrid, startCell, footprintSize, rotation, saveInstanceId);

            if (!roomGrid.TryOccupyCells(startCell, footprintSize, placedItem))
            {
                Destroy(instance);
                placedItem = null;
                return false;
            }

            // Restoring raises neither ItemPlaced nor ItemPurchased and never charges money: the
            // item's prestige is already in the saved total, and the caller registers production.
            return true;
        }
        
        private void CreateGhost()
        {
            _ghost = Instantiate(_placeableData.PlaceablePrefab);
            
            // Выключаем коллайдеры призрака, чтобы они не мешали лучу камеры
            var colliders = _ghost.GetComponentsInChildren<Collider>(true);
            
            foreach (var collider in colliders)
            {
                // Inactive children are included, so colliders that turn on later cannot block the
                // camera ray either.
                collider.enabled = false;
            }
            
            // Only renderers that are active at this moment are collected, so later colour swaps
            // do not reach inactive children.
            _ghostRenderers = _ghost.GetComponentsInChildren<Renderer>();
            _ghost.SetActive(false);
        }
        
        // Пускаем луч камеры, пересеклись мы с поверхностью строительства или нет
        private bool TryGetCellUnderPointer(out RoomGrid roomGrid, out Vector2Int cell)
        {
            roomGrid = null;
            cell = default;

            if (_camera == null)
            {
                return false;
            }

            // Если курсор нажат на элемент интерфейса - ничего не делаем.
            // Ghost при наведении на кнопки UI не должен показывать подсказки и проверки.
            if (EventSystem.current != null &&
                EventSystem.current.IsPointerOverGameObject())
            {
                // Для правой кнопки мыши делаем патч - чтобы FOV из Vcam мог вращаться при наведении на UI элементы только
                // с помощью зажатой правой кнопки
                if (Mouse.current == null || !Mouse.current.rightButton.isPressed)
                    return false;
            }

            // Позиция курсора на экране
            var point = _pointAction.action.ReadValue<Vector2>();

            // Стреляет лучом от камеры через точку, соответствующую позиции курсора
            var ray = _camera.ScreenPointToRay(point);

            // Проверяет, пересёк ли этот луч какой-либо коллайдер на разрешённых слоях.
            if (!Physics.Raycast(
                    ray,
                    out RaycastHit hit,
                    Mathf.Infinity,
                    _buildSurfaceMask))
            {
                return false;
            }
            
            // Если мы нашли поверхность установки, то получаем объект, по которому нажали
            roomGrid = hit.collider.GetComponentInParent<RoomGrid>();
            
            // Вычисление по координатам удара, а также по бокам, на какую клетку навели в этот момент
            return roomGrid.TryGetCell(hit.point, out cell);
        }
        
        private void RotateObject()
        {
            // Each press turns the item clockwise by one quarter, and 270 wraps around to 0.
            switch (_currentRotation)
            {
                case PlacementRotation.Degrees0:
                    _currentRotation = PlacementRotation.Degrees90;
                    break;
                case PlacementRotation.Degrees90:
                    _currentRotation = PlacementRotation.Degrees180; 
                    break;
                case PlacementRotation.Degrees180:
                    _currentRotation = PlacementRotation.Degrees270;
                    break;
                case PlacementRotation.Degrees270:
                    _currentRotation = PlacementRotation.Degrees0;
                    break;
            }
        }
        
        
        #region Math methods

        public static Vector2Int GetFootprintForRotation(
            Vector2Int defaultFootprint,
            PlacementRotation rotation)
        {
            // Поворот на 90° или 270° меняет местами длину и ширину занимаемой области.
            if (rotation == PlacementRotation.Degrees0 ||
                rotation == PlacementRotation.Degrees180)
            {
                return defaultFootprint;
            }

            // For example, a 2x3 footprint becomes 3x2 at 90 or 270 degrees.
            return new Vector2Int(defaultFootprint.y, defaultFootprint.x);
        }

        public static Vector2Int GetAnchorForRotation(
            Vector2Int defaultFootprint,
            Vector2Int defaultAnchor,
            PlacementRotation rotation)
        {
            // Anchor преобразуется вместе с footprint. Это даёт предсказуемое поведение
            // для объектов, у которых опорная точка находится не в геометрическом центре.
            switch (rotation)
            {
                // For example, with a 3x2 footprint and an anchor of (0,0), turning by 90 gives an
                // anchor of (0,2) inside the new 2x3 footprint.
                case PlacementRotation.Degrees90:
                    return new Vector2Int(
                        defaultAnchor.y,
                        defaultFootprint.x - 1 - defaultAnchor.x);

                case PlacementRotation.Degrees180:
                    return new Vector2Int(
                        defaultFootprint.x - 1 - defaultAnchor.x,
                        defaultFootprint.y - 1 - defaultAnchor.y);

                case PlacementRotation.Degrees270:
                    return new Vector2Int(
                        defaultFootprint.y - 1 - defaultAnchor.y,
                        defaultAnchor.x);
            }

            // An undefined rotation value is treated the same as 0 degrees.
            return defaultAnchor;
        }

        public static Quaternion GetItemWorldRotation(
            RoomGrid roomGrid,
            PlacementRotation rotation)
        {
            // Поворот объекта строится вокруг вертикальной оси.
            // 0° — передняя сторона объекта смотрит вдоль направления клетки.
            // 90°/180°/270° выполняют равномерный шаг и снова возвращаются к исходной ориентации.
            return GetRoomFloorAlignment(roomGrid) * Quaternion.Euler(0.0f, (float)rotation, 0.0f);
        }

        public static Quaternion GetRoomFloorAlignment(RoomGrid roomGrid)
        {
            if (roomGrid == null)
            {
                return Quaternion.identity;
            }

            // Берём ось, которая задаёт клетки сетки, проецируем её на горизонталь
            // и гарантированно ставим объект вертикально.
            var gridForward = roomGrid.transform.TransformDirection(Vector3.right);
            // The grid's local X axis is flattened onto the ground, so a tilted grid still gives
            // upright items.
            gridForward.y = 0.0f;

            // If the grid's X axis points straight up or down, there is no horizontal direction,
            // so no alignment is applied.
            if (gridForward.sqrMagnitude < 0.0001f)
            {
                return Quaternion.identity;
            }

            gridForward.Normalize();

            var gridRight = Vector3.Cross(gridForward, Vector3.up);

            if (gridRight.sqrMagnitude < 0.0001f)
            {
                return Quaternion.identity;
            }

            // The item faces along the cross product of the grid axis and up, which is the grid's
            // X axis turned by a quarter around the vertical.
            return Quaternion.LookRotation(gridRight, Vector3.up);
        }
        #endregion

        private void SetPlacementMode(PlacementController.PlacementMode state)
        {
            // Чтобы не дергать интерфейс и призрака, если мы и так в состоянии выбранного объекта
            if (_currentMode == state)
            {
                return;
            }

            // Фиксируем состояние до вызова события, чтобы подписчики видели как новое состояние
            var wasActive = _currentMode != PlacementMode.None;
            _currentMode = state;
            var isActive = _currentMode != PlacementMode.None;

            // PlacementActiveChanged fires only when switching between active and inactive, not
            // when going from NewItem to MoveExistingItem.
            if (wasActive != isActive)
            {
                PlacementActiveChanged?.Invoke(isActive);
            }
        }

        private bool TryCancelFromEscape()
        {
            // Добавляем возможность прерывать установку по клавише ESC.
            if (_cancelAction != null &&
                _cancelAction.action != null &&
                _cancelAction.action.WasPressedThisFrame())
            {
                // RMB-шлейф: ESC не должен совпадать по кадру с отменой по ПКМ.
                if (Mouse.current != null && Mouse.current.rightButton.wasPressedThisFrame)
                {
                    return false;
                }

                CancelPlacement();
                return true;
            }

            // The Escape key is checked directly as well, so it still cancels when no cancel
            // action is assigned.
            var keyboard = Keyboard.current;

            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                CancelPlacement();
                return true;
            }

            return false;
        }

        private bool TryCancelFromRightClick()
        {
            var mouse = Mouse.current;
            if (mouse == null)
            {
                _rmbDown = false;
                _rmbDragged = false;
                return false;
            }

            // A right-click press only starts tracking. The cancel happens on release, if the
            // mouse moved less than the slop distance.
            if (mouse.rightButton.wasPressedThisFrame)
            {
                _rmbDown = true;
                _rmbDragged = false;
                _rmbPressScreenPos = mouse.position.ReadValue();
                return false;
            }

            if (!_rmbDown)
                return false;

            if (mouse.rightButton.isPressed)
            {
                // Once the mouse has moved past the slop distance, the drag counts as a camera
                // orbit for the rest of the hold, even if it comes back.
                if ((mouse.position.ReadValue() - _rmbPressScreenPos).magnitude >= _rmbCancelSlopPixels)
                    _rmbDragged = true;

                return false;
            }

            // On the frame the button is released: a short click cancels the placement, while a
            // drag does nothing.
            var shouldCancel = !_rmbDragged;

            _rmbDown = false;
            _rmbDragged = false;

            if (!shouldCancel)
                return false;

            CancelPlacement();
            return true;
        }
        
        /// <summary>
        /// Отмена установки или переноса.
        /// </summary>
        private void CancelPlacement()
        {
            if (_currentMode == PlacementMode.None)
            {
                return;
            }

            _rmbDown = false;
            _rmbDragged = false;

            // Если отменяем перенос, возвращаем объект обратно на сцену
            if (_currentMode == PlacementMode.MoveExistingItem && _movedItem != null)
            {
                // A cancelled move never touched the grid, so showing the item again is enough to
                // put it back in place.
                _movedItem.gameObject.SetActive(true);
            }

            // Скрываем призрака отмены
            if (_ghost != null)
            {
                _ghost.SetActive(false);
            }

            _movedItem = null;

            SetPlacementMode(PlacementMode.None);
            NotifyPlacementTargetChanged();
        }

        private void NotifyPlacementTargetChanged()
        {
            PlacementTargetChanged?.Invoke();
        }
        
        private void ClearFootprintPreview()
        {
            _hasFootprintPreview = false;
            _previewRoomGrid = null;
            _previewValid = false;
        }

        private void UpdateInvalidReason(
            bool canAcceptItem,
            bool hasEnoughMoney,
            bool isPlacementValid)
        {
            if (isPlacementValid)
            {
                _invalidReason = PlacementInvalidReasons.None;
            }
            else if (!hasEnoughMoney)
            {
                _invalidReason = PlacementInvalidReasons.NotEnoughMoney;
            }
            else if (!canAcceptItem)
            {
                _invalidReason = PlacementInvalidReasons.IncompatibleRoom;
            }
            else
            {
                _invalidReason = PlacementInvalidReasons.Occupied;
            }
        }
        
        public void RequestCancel()
        {
            CancelPlacement();
        }
        
        
        private enum PlacementMode
        {
            None,
            NewItem,
            MoveExistingItem
        }
    }
    
    
}
