/*
 * Describes one room as a save-identifiable asset: its type, repair price, prestige value,
 * built-in workplace count, item rules and employee rules. OnValidate keeps the price and counts
 * at zero or above. The two lookups scan their rule arrays in order and return the first rule for
 * a given placeable or employee role. RoomItemData and RoomEmployeeData are serializable rows
 * edited inside the asset and only hold values.
 */
using UnityEngine;
using Landenia.Saving;
using System.Collections.Generic;

namespace Landenia
{
    [CreateAssetMenu(fileName = "RoomData", menuName = "EviLab/Data/Room")]
    public class RoomData : SaveIdentifiableData
    {
        [SerializeField] private RoomTypeData _roomTypeData;
        [SerializeField] private double _repairPrice;

        [Tooltip("ОП за единоразовое открытие этой комнаты. 0 — очки не даёт.")]
        [SerializeField, Min(0)] private int _prestigeOnOpen;
        [SerializeField, Min(0)] private int _builtInWorkplaceCount;
        [SerializeField] private RoomItemData[] _roomItemData;
        [SerializeField] private RoomEmployeeData[] _roomEmployeeDatas;

        public RoomTypeData RoomType => _roomTypeData;
        public double RepairPrice => _repairPrice;
        public int PrestigeOnOpen => _prestigeOnOpen;
        public int BuiltInWorkplaceCount => _builtInWorkplaceCount;
        public IReadOnlyList<RoomItemData> ItemRules => _roomItemData;
        public IReadOnlyList<RoomEmployeeData> RoomEmployeeDatas => _roomEmployeeDatas;

        private void OnValidate()
        {
            // The repair price has no Min attribute, so this is its only floor; the two counts are
            // also clamped here.
            if (_repairPrice < 0)
                _repairPrice = 0;

            if (_prestigeOnOpen < 0)
                _prestigeOnOpen = 0;

            if (_builtInWorkplaceCount < 0)
                _builtInWorkplaceCount = 0;
        }

        public bool TryGetItemData(PlaceableData placeableData, out RoomItemData roomItemData)
        {
            roomItemData = null;

            if (placeableData == null)
                return false;

            if (_roomItemData == null)
                return false;

            // Null rows are skipped, and if two rows name the same placeable only the first is
            // found. A null placeable or a null array returns false.
            foreach (RoomItemData itemData in _roomItemData)
            {
                if (itemData == null)
                    continue;

                if (itemData.PlaceableData != placeableData)
                    continue;

                roomItemData = itemData;
                return true;
            }

            return false;
        }

        public bool TryGetEmployeeData(EmployeeRoleData employeeRoleData, out RoomEmployeeData roomEmployeeData)
        {
            roomEmployeeData = null;

            if (employeeRoleData == null)
                return false;

            if (_roomEmployeeDatas == null)
                return false;

            // Same scan as TryGetItemData, matched on the employee role.
            foreach (RoomEmployeeData employeeData in _roomEmployeeDatas)
            {
                if (employeeData == null)
                    continue;

                if (employeeData.EmployeeRoleData != employeeRoleData)
                    continue;

                roomEmployeeData = employeeData;
                return true;
            }

            return false;
        }
    }

    [System.Serializable]
    public class RoomItemData
    {
        [SerializeField] private PlaceableData _placeableData;
        [SerializeField, Min(0)] private int _minimumCount;

        [Tooltip("Одинаковая группа = ИЛИ: хватит любого предмета из группы. Пусто — правило считается отдельно.")]
        [SerializeField] private string _requirementGroup;

        /// <summary>
        /// Whether a maximum applies is stored apart from the count, so a MaximumCount of 0 alone
        /// does not tell whether a limit is set.
        /// </summary>
        [SerializeField] private bool _hasMaximumCount;
        [SerializeField, Min(0)] private int _maximumCount;

        public PlaceableData PlaceableData => _placeableData;
        public int MinimumCount => _minimumCount;
        public string RequirementGroup => _requirementGroup;
        public bool HasMaximumCount => _hasMaximumCount;
        public int MaximumCount => _maximumCount;
    }

    [System.Serializable]
    public class RoomEmployeeData
    {
        [SerializeField] private EmployeeRoleData _employeeRoleData;
        [SerializeField, Min(0)] private int _minimalEmployeeCount;
        public EmployeeRoleData EmployeeRoleData => _employeeRoleData;
        public int MinimalEmployeeCount => _minimalEmployeeCount;
    }
}
