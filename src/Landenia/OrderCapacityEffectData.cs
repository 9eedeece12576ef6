using UnityEngine;

namespace Landenia
{
    [CreateAssetMenu(fileName = "OrderCapacityEffect", menuName = "EviLab/Data/Employee Effects/Order capacity")]
    public class OrderCapacityEffectData : EmployeeEffectData
    {
        /// <summary>
        /// Active orders one operational seller can hold at once.
        /// </summary>
        [SerializeField, Min(0)] private int _activeOrderCapacity;
        public int ActiveOrderCapacity => _activeOrderCapacity;
    }
}
