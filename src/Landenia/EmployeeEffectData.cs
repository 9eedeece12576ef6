using UnityEngine;

namespace Landenia
{
    /// <summary>
    /// Base for effects attached to employee roles; consumers find an effect by its type through
    /// EmployeeRoleData.TryGetEffect.
    /// </summary>
    public abstract class EmployeeEffectData : ScriptableObject
    {
    }
}
