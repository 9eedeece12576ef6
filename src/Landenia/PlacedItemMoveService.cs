using System;
using UnityEngine;

namespace Landenia
{
    // Сервис переноса уже установленных объектов.
    // Он не знает ничего о вводе игрока и UI.
    // Его задача - атомарно перенести объект из одной клетки в другую.
    public class PlacedItemMoveService
    {
        // Можно ли перенести объект в новую клетку.
        public bool CanMove(PlacedItem movingItem, RoomGrid roomGrid, Vector2Int startCell, Vector2Int footprintSize)
        {
            // Защита от пустых ссылок.
            if (movingItem == null)
            {
                return false;
            }

            // Объект в процессе удаления — переносить нельзя.
            if (movingItem.AreInteractionsLocked)
            {
                return false;
            }

            // Сервис переноса отвечает за объект, который уже находится на корабле.
            if (movingItem.RoomGrid == null)
            {
                return false;
            }

            // Нельзя перенести объект, если целевая комната не найдена.
            if (roomGrid == null)
            {
                return false;
            }

            // Сначала проверяем, что объект можно корректно сняться со старой позиции.
            if (!movingItem.RoomGrid.CanReleaseCells(movingItem))
            {
                return false;
            }

            // Далее проверяем, что в новой позиции есть место под объект.
            if (!roomGrid.CanOccupyCells(startCell, footprintSize, movingItem))
            {
                return false;
            }

            // При переносе между комнатами проверяем тип целевой комнаты.
            // Это позволяет запретить, например, перенести еду из офиса на кухню.
            if (!roomGrid.CanAcceptItem(movingItem.Data, movingItem))
            {
                return false;
            }

            // При переносе в другую комнату нельзя переносить объект, пока его spawn-точки заняты работниками.
            if (roomGrid != movingItem.RoomGrid)
            {
                // Spawn points are searched including inactive children, so a point on a disabled
                // child still blocks a cross-room move while it is occupied.
                foreach (var spawnPoint in movingItem.GetComponentsInChildren<EmployeeSpawnPoint>(true))
                {
                    if (spawnPoint != null && spawnPoint.IsOccupied)
                    {
                        return false;
                    }
                }
            }

            // Все проверки пройдены - перенос возможен.
            return true;
        }

        // Пытается перенести объект.
        // Порядок важен: сначала снимаем объект со старого места, потом занимаем новое.
        // Если занять новое место не удалось - сразу возвращаем объект назад.
        public bool TryMove(
            PlacedItem movingItem,
            RoomGrid roomGrid,
            Vector2Int startCell,
            Vector2Int footprintSize,
            PlacementRotation rotation)
        {
            // Сначала механически проверяем доступность всех нужных клеток.
            if (!CanMove(movingItem, roomGrid, startCell, footprintSize))
            {
                return false;
            }

            // Сохраняем старую позицию отдельно.
            // Она нужна, если перенос в новом месте не получится и объект придется вернуть назад.
            var oldRoomGrid = movingItem.RoomGrid;
            // The old cell and footprint are saved before release, because UpdatePlacement only
            // runs after the new cells are taken.
            var oldStartCell = movingItem.StartCell;
            var oldFootprintSize = movingItem.FootprintSize;

            // На этом этапе освобождаем клетки, которые занимал сам перемещаемый объект.
            // Благодаря этому объект не спорит сам с собой при проверке новой позиции.
            if (!oldRoomGrid.TryReleaseCells(movingItem))
            {
                // If the release fails here, nothing has changed yet, so returning false leaves
                // the item exactly where it was.
                return false;
            }

            // Пытаемся занять новые клетки.
            if (!roomGrid.TryOccupyCells(startCell, footprintSize, movingItem))
            {
                // Если занять новое место не удалось,
                // возвращаем объект на старое место, чтобы не потерять его в карте.
                if (!oldRoomGrid.TryOccupyCells(oldStartCell, oldFootprintSize, movingItem))
                {
                    // Этого не должно происходить,
                    // потому что объект только что самостоятельно освободил это место.
                    throw new InvalidOperationException("Не получилось вернуть объект на место!");
                }

                // After the rollback the item sits in its old cells again and its own placement
                // data was never touched.
                return false;
            }

            // Когда новая позиция успешно занята,
            // обновляем внутренние данные объекта.
            movingItem.UpdatePlacement(roomGrid, startCell, footprintSize, rotation);

            // The item's stored room, cell, footprint and rotation now match the cells it holds in
            // the grid.
            return true;
        }
    }
}
