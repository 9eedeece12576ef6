/*
 * Abstract base for effect assets attached to placeables; PlaceableData.TryGetEffect finds them by
 * concrete type.
 */
using UnityEngine;

namespace Landenia 
{
    public abstract class PlaceableEffectData : ScriptableObject
    {
    }
}
