/*
 * Turns an outline on or off for a set of renderers by adding or removing the bits of a rendering
 * layer mask. The outline is off after Awake and whenever the object is disabled.
 */
using UnityEngine;

namespace Landenia
{
    public class OutlineHighlighter : MonoBehaviour
    {
        [SerializeField] private Renderer[] _renderers;
        [SerializeField] private RenderingLayerMask _outlineMask;
        
        private void OnValidate()
        {
            // In the editor the list is refilled from this object and its children on every
            // validation, which replaces anything assigned by hand.
            _renderers = GetComponentsInChildren<Renderer>();
        }
        
        private void Awake()
        {
            SetHighlighted(false);
        }
        
        private void OnDisable()
        {
            SetHighlighted(false);
        }
        
        public void SetHighlighted(bool highlighted)
        {
            foreach (var renderer in _renderers)
            {
                if (renderer == null)
                    continue;
                
                // OR sets only the outline bits and AND-NOT clears only those bits, so the
                // renderer's other layers stay unchanged.
                if (highlighted)
                    renderer.renderingLayerMask |= _outlineMask.value;
                else
                    renderer.renderingLayerMask &= ~_outlineMask.value;
            }
        }
    }
}
