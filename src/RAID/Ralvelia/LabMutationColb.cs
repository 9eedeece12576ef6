using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Tags a flask as the monster or victim slot so the controller can tell which list to open.
    /// </summary>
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
            // Reference null check, not Unity's overloaded one, so a destroyed but assigned
            // reference is not re-fetched.
            if (_colb is null)
            {
                _colb = GetComponent<ColbSelectable>();
            }
        }

        private void Awake()
        {
            if (_colb is null)
            {
                _colb = GetComponent<ColbSelectable>();
            }
        }
    }
}
