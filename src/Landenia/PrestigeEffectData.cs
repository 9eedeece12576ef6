/*
 * Placeable effect that holds a prestige point count, floored at 0 in the inspector and looked up
 * by type through PlaceableData.TryGetEffect.
 */
using UnityEngine;

namespace Landenia
{
    [CreateAssetMenu(fileName = "PrestigeEffect", menuName = "EviLab/Data/Effects/Prestige")]
    public class PrestigeEffectData : PlaceableEffectData
    {
        [SerializeField, Min(0)] private int _points;

        public int Points => _points;
    }
}
