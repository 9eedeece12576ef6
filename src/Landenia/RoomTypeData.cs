/*
 * Describes a room type: display name, whether items can be placed, and a repeat repair price
 * multiplier. The multiplier is kept at 1 or above both by the Min attribute and by OnValidate, so
 * a value of 0.5 entered in the inspector becomes 1.
 */
using Landenia.Saving;
using UnityEngine;

namespace Landenia
{
    [CreateAssetMenu(fileName = "RoomTypeData", menuName = "EviLab/Data/Room type")]
    public class RoomTypeData : SaveIdentifiableData
    {
        [SerializeField] private string _displayName;
        [SerializeField] private bool _canPlaceItems;

        [SerializeField, Min(1f), Tooltip("Каждая следующая открытая комната этого типа стоит в N раз дороже базовой цены ремонта. 1 — без надбавки.")]
        private float _repeatRepairPriceMultiplier = 1f;

        public string DisplayName => _displayName;

        public bool CanPlaceItems => _canPlaceItems;

        public float RepeatRepairPriceMultiplier => _repeatRepairPriceMultiplier;

        private void OnValidate()
        {
            if (_repeatRepairPriceMultiplier < 1f)
                _repeatRepairPriceMultiplier = 1f;
        }
    }
}
