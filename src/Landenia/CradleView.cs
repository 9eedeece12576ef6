using UnityEngine;

namespace Landenia
{
    /// <summary>
    /// Scene side of a growth cradle: holds its data, creates the Cradle model and reports whether
    /// the room it stands in lets it produce.
    /// </summary>
    [RequireComponent(typeof(PlacedItem))]
    public class CradleView : MonoBehaviour, IInteractable
    {
        [SerializeField]
        private CradleData _data;

        [SerializeField]
        private OutlineHighlighter _outliner;

        private PlacedItem _placedItem;

        public CradleData Data => _data;

        public Cradle Cradle { get; private set; }

        public bool CanInteract => true;

        /// <summary>
        /// Creates the cradle once; later calls keep the existing instance and its state.
        /// </summary>
        public void Initialize()
        {
            if (Cradle == null)
            {
                Cradle = new Cradle(_data);
            }
        }

        /// <summary>
        /// Production runs only while the item sits in a grid that allows processes; unplaced items
        /// never produce.
        /// </summary>
        public bool CanRunProduction()
        {
            // Fetched on first use: the cradle may be registered before this component's Awake
            // (an item under an inactive room is never awoken).
            if (_placedItem == null)
            {
                _placedItem = GetComponent<PlacedItem>();
            }

            return _placedItem.RoomGrid != null && _placedItem.RoomGrid.CanRunProcesses();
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
