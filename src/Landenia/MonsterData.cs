/*
 * Describes a monster: name, icon, growth duration, sale price and the prefab shown in a cradle.
 * Only the sale price has a Min floor; the growth duration is not clamped here. MutationRecipe
 * falls back to GrowthDuration when it has no irradiation time of its own.
 */
using Landenia.Saving;
using UnityEngine;

namespace Landenia
{
    [CreateAssetMenu(fileName = "MonsterData", menuName = "EviLab/Data/Monster")]
    public class MonsterData : SaveIdentifiableData
    {
        [SerializeField] private string _displayName;
        [SerializeField] private Sprite _icon;
        [SerializeField] private double _growthDuration;
        [SerializeField, Min(0)] private double _salePrice;

        [Header("Monster view in cradle")]
        [SerializeField] private GameObject _worldPrefab;

        public string DisplayName => _displayName;
        public Sprite Icon => _icon;
        public double GrowthDuration => _growthDuration;
        public double SalePrice => _salePrice;
        public GameObject WorldPrefab => _worldPrefab;
    }
}
