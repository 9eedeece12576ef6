/*
 * Placeable effect that holds a number of workplaces, floored at 0 in the inspector and found by
 * type through PlaceableData.TryGetEffect.
 */
using UnityEngine;

namespace Landenia
{
    [CreateAssetMenu(fileName = "WorkplaceEffect", menuName = "EviLab/Data/Workplace effect")]
    public class WorkplaceEffectData : PlaceableEffectData
    {
        [SerializeField, Min(0)] private int _workplaceCount;
        public int WorkplaceCount => _workplaceCount;
    }
}
