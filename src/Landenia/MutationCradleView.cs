/*
 * Makes a placed item a selectable mutation cradle. It creates its MutationCradle from the
 * serialized data on the first Initialize, answers whether production may run from the room grid
 * it sits on, and toggles an outline on hover. RequireComponent guarantees the PlacedItem read in
 * Awake.
 */
using UnityEngine;

namespace Landenia
{
    [RequireComponent(typeof(PlacedItem))]
    public class MutationCradleView : MonoBehaviour, IInteractable
    {
        [SerializeField]
        private MutationCradleData _data;

        [SerializeField]
        private OutlineHighlighter _outliner;

        private PlacedItem _placedItem;

        public MutationCradleData Data => _data;

        public MutationCradle Cradle { get; private set; }

        public bool CanInteract => true;

        private void Awake()
        {
            _placedItem = GetComponent<PlacedItem>();
        }

        /// <summary>
        /// Runs in the editor whenever values change, overwriting any manually assigned outliner
        /// with this object's OutlineHighlighter.
        /// </summary>
        private void OnValidate()
        {
            _outliner = GetComponent<OutlineHighlighter>();
        }

        /// <summary>
        /// Creates the cradle only once, so repeated calls keep the same cradle and its state.
        /// </summary>
        public void Initialize()
        {
            if (Cradle == null)
            {
                Cradle = new MutationCradle(_data);
            }
        }

        /// <summary>
        /// Returns false while the item is not on any room grid; otherwise the grid's
        /// CanRunProcesses decides.
        /// </summary>
        public bool CanRunProduction()
        {
            if (_placedItem == null || _placedItem.RoomGrid == null)
            {
                return false;
            }

            return _placedItem.RoomGrid.CanRunProcesses();
        }

        public void OnHoverEnter()
        {
            if (_outliner != null)
            {
                _outliner.SetHighlighted(true);
            }
        }

        public void OnHoverExit()
        {
            if (_outliner != null)
            {
                _outliner.SetHighlighted(false);
            }
        }
    }
}
