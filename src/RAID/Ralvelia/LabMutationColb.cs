/*
 * Marks a ColbSelectable on the same object with a role. The mutation controller reads Role to
 * choose which picker list a selection opens. It also finds colbs by role when its own references
 * are empty.
 */
using UnityEngine;

namespace RAID.Ralvelia
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(ColbSelectable))]
    public sealed class LabMutationColb : MonoBehaviour
    {
        [SerializeField] private LabMutationColbRole _role;
        [SerializeField] private ColbSelectable _colb;

        public LabMutationColbRole Role => _role;
        public ColbSelectable Colb => _colb;

        private void OnValidate()
        {
            // Unity's overloaded null check, so an unassigned or destroyed reference is re-fetched.
            if (_colb == null)
            {
                _colb = GetComponent<ColbSelectable>();
            }
        }

        private void Awake()
        {
            if (_colb == null)
            {
                _colb = GetComponent<ColbSelectable>();
            }
        }
    }
}
