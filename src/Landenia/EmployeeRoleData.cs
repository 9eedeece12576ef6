/*
 * Describes an employee role: name, portrait, world prefab, hire cost, weekly salary and a list of
 * effect assets. TryGetEffect lets callers ask for one effect by its type.
 */
using UnityEngine;
using Landenia.Saving;

namespace Landenia
{
    [CreateAssetMenu(fileName = "EmployeeRoleData", menuName = "EviLab/Data/Employee")]
    public class EmployeeRoleData : SaveIdentifiableData
    {
        [SerializeField] private string _displayName;
        [SerializeField] private Sprite _portrait;
        [SerializeField] private GameObject _worldPrefab;
        [SerializeField, Min(0)] private double _hireCost;
        [SerializeField, Min(0)] private double _weekSalary;
        [SerializeField] private EmployeeEffectData[] _employeeEffectDatas;

        public string DisplayName => _displayName;
        public Sprite Portrait => _portrait;
        public GameObject WorldPrefab => _worldPrefab;
        public double HireCost => _hireCost;
        public double WeekSalary => _weekSalary;

        /// <summary>
        /// Scans in array order and returns the first effect that is a T or derives from it; null
        /// entries fail the type test. A null array or no match returns false with a null effect.
        /// </summary>
        public bool TryGetEffect<T>(out T effect) where T : EmployeeEffectData
        {
            effect = null;

            if(_employeeEffectDatas ==  null)
                return false;
            foreach(var item in _employeeEffectDatas)
            {
                if (item is T typedEffect)
                {
                    effect = typedEffect;
                    return true;
                }
            }    
            return false;
        }
    }
}
