using UnityEngine;

namespace Landenia
{
    [CreateAssetMenu(fileName = "ShipmentEffect", menuName = "EviLab/Data/Employee Effects/Shipment")]
    public class ShipmentEffectData : EmployeeEffectData
    {
        /// <summary>
        /// Monsters one operational stockman moves per game hour.
        /// </summary>
        [SerializeField, Min(0)] private double _unitsPerGameHour;
        public double UnitsPerGameHour => _unitsPerGameHour;
    }
}
