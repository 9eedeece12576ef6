/*
 * Placeable effect that holds a storage capacity value, floored at 0 in the inspector and found by
 * type through PlaceableData.TryGetEffect.
 */
using UnityEngine;

namespace Landenia
{
    [CreateAssetMenu(fileName = "StorageCapacityEffectData", menuName = "EviLab/Data/Storage capacity effect")]
    public class StorageCapacityEffectData : PlaceableEffectData
    {
        [SerializeField, Min(0)] private int _capacity;

        public int Capacity => _capacity;
    }
}
