/*
 * Describes an item that can be bought and placed: shop data, required room type, prestige
 * threshold, purchase limit, effects, prefab and grid footprint. OnValidate keeps the footprint at
 * least 1×1 cell, keeps the anchor cell inside it and keeps the price at zero or above.
 * TryGetEffect returns the first effect asset of a requested type from the effects list.
 */
using UnityEngine;
using Landenia.Saving;

namespace Landenia
{
    [CreateAssetMenu(fileName = "PlaceableData", menuName = "EviLab/Data/Placeable")]
    public class PlaceableData : SaveIdentifiableData
    {
        [Header("Placeable settings")]
        [SerializeField] private string _displayName;
        [SerializeField] private Sprite _shopIcon;
        [SerializeField] private double _price;
        [SerializeField] private PlaceableCategory _category;

        [Tooltip("Полка магазина. None — предмет виден только во вкладке Все.")]
        [SerializeField] private PlaceableShopGroup _shopGroup;

        [Tooltip("Какой тип комнаты должен быть открыт, чтобы предмет стал покупаемым. Пусто — комната не нужна.")]
        [SerializeField] private RoomTypeData _requiredRoomType;

        [Tooltip("Порог ОП для постоянной разблокировки. 0 — понты не нужны.")]
        [SerializeField, Min(0)] private int _prestigeUnlockPoints;

        [Tooltip("Сколько раз предмет можно купить за прохождение. 0 — без ограничения.")]
        [SerializeField, Min(0)] private int _purchaseLimit;

        [SerializeField] private PlaceableEffectData[] _effects;

        [Header("Placeable prefab")]
        [SerializeField] private GameObject _placeablePrefab;

        [Header("Placeable sizes")]
        [SerializeField] private Vector2Int _footprintSize = Vector2Int.one;
        [SerializeField] private Vector2Int _anchorCell = Vector2Int.zero;

        public string DisplayName => _displayName;
        public Sprite ShopIcon => _shopIcon;
        public double Price => _price;
        public PlaceableCategory Category => _category;
        public PlaceableShopGroup ShopGroup => _shopGroup;
        public RoomTypeData RequiredRoomType => _requiredRoomType;
        public int PrestigeUnlockPoints => _prestigeUnlockPoints;
        /// <summary>
        /// Also clamped here, so a negative stored value reads as 0.
        /// </summary>
        public int PurchaseLimit => Mathf.Max(0, _purchaseLimit);
        public GameObject PlaceablePrefab => _placeablePrefab;
        public Vector2Int FootprintSize => _footprintSize;
        public Vector2Int AnchorCell => _anchorCell;

        private void OnValidate()
        {
            // The footprint is fixed first so the anchor bounds below use the corrected size; a
            // (0,0) footprint becomes (1,1) and forces the anchor to (0,0).
            if(_footprintSize.x < 1)
                _footprintSize.x = 1;
            if(_footprintSize.y < 1)
                _footprintSize.y = 1;

            // The anchor is clamped on each axis to 0 through size minus 1; a footprint of (2,3)
            // with an anchor of (5,-1) gives an anchor of (1,0).
            if(_anchorCell.x < 0)
                _anchorCell.x = 0;
            else if(_anchorCell.x >= _footprintSize.x)
                _anchorCell.x = _footprintSize.x - 1;
            if(_anchorCell.y < 0)
                _anchorCell.y = 0;
            else if(_anchorCell.y >= _footprintSize.y)
                _anchorCell.y = _footprintSize.y - 1;

            if (_price < 0)
                _price = 0;
        }

        public bool TryGetEffect<T>(out T effect) where T : PlaceableEffectData
        {
            effect = null;

            if(_effects == null)
                return false;

            // Array order decides: the first entry that is a T or a subtype wins, and null entries
            // fail the type test.
            foreach (var item in _effects)
            {
                if(item is T typedEffect)
                {
                    effect = typedEffect;
                    return true;
                }
            }

            return false;
        }
    }
}
