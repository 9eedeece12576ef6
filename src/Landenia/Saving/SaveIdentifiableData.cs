/*
 * Base ScriptableObject carrying a hidden serialized save id. A null, empty or whitespace-only id
 * counts as missing.
 */
using UnityEngine;

namespace Landenia.Saving
{
    public abstract class SaveIdentifiableData : ScriptableObject
    {
        [SerializeField]
        [HideInInspector]
        private string _saveId;

        public string SaveId => _saveId;
        public bool HasSaveId => !string.IsNullOrWhiteSpace(_saveId);
    }
}
