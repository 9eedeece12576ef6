/*
 * Effect asset for an employee role that holds a prestige point count, kept at 0 or above in the
 * inspector; EmployeeRoleData.TryGetEffect finds it by type.
 */
using UnityEngine;

namespace Landenia
{
    [CreateAssetMenu(fileName = "EmployeePrestigeEffect", menuName = "EviLab/Data/Employee Effects/Prestige")]
    public class EmployeePrestigeEffectData : EmployeeEffectData
    {
        [SerializeField, Min(0)] private int _points;
        public int Points => _points;
    }
}
