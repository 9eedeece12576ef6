/*
 * Describes a cradle asset with a display name and a list of possible monsters, exposed as a
 * read-only list over the serialized array.
 */
using System.Collections.Generic;
using Landenia.Saving;
using UnityEngine;

namespace Landenia
{
    [CreateAssetMenu(fileName = "CradleData", menuName = "EviLab/Data/Cradle")]
    public class CradleData : SaveIdentifiableData
    {
        [SerializeField] private string _displayName;
        [SerializeField] private MonsterData[] _possibleMonsters;

        public string DisplayName => _displayName;

        public IReadOnlyList<MonsterData> PossibleMonsters => _possibleMonsters;
    }
}
