/*
 * Makes a placed item interactable. It exposes the PlacedItem, always reports that interaction is
 * allowed, and shows the outline while the item is hovered.
 */
using UnityEngine;

namespace Landenia
{
    public class PlacedItemView : MonoBehaviour, IInteractable
    {
        [SerializeField] private PlacedItem _placedItem;
        [SerializeField] private OutlineHighlighter _outlineHighlighter;

        public PlacedItem PlacedItem => _placedItem;
        public bool CanInteract => true;
        /// <summary>
        /// In the editor, missing references are filled from components on the same GameObject.
        /// </summary>
        private void OnValidate()
        {
            if (_placedItem == null)
                _placedItem = GetComponent<PlacedItem>();
            
            if (_outlineHighlighter == null)
                _outlineHighlighter = GetComponent<OutlineHighlighter>();
        }

        public void OnHoverEnter()
        {
            _outlineHighlighter.SetHighlighted(true);
        }

        public void OnHoverExit()
        {
            _outlineHighlighter.SetHighlighted(false);
        }
    }
}
