/*
 * Toggles an outline on a group of child renderers by adding or removing a rendering-layer bit,
 * while keeping every other bit each renderer had. The renderer list is gathered from children,
 * optionally dropping those under a ColbSelectable, and each gathered renderer's GameObject is
 * moved onto this object's layer. Base masks (each renderer's mask minus the outline bits) are
 * cached per index and discarded whenever the list is rebuilt, so SetHighlighted recaches them
 * lazily. Awake rebuilds, sets the default mask, caches and then clears the highlight, in that
 * order so the cache matches the final list and mask.
 */
using UnityEngine;

namespace RAID.Ralvelia
{
    [DisallowMultipleComponent]
    public sealed class OutlineHighlighter : MonoBehaviour
    {
        [SerializeField] private Renderer[] _renderers;
        /// <summary>
        /// Rendering-layer bits that mean "outlined"; a zero value is replaced by 2 in both Awake
        /// and OnValidate.
        /// </summary>
        [SerializeField] private RenderingLayerMask _outlineMask;

        [Tooltip("Если true — меши ColbSelectable не входят в этот outline.")]
        [SerializeField] private bool _excludeColbSelectableChildren;

        /// <summary>
        /// Each renderer's mask without the outline bits, indexed like _renderers; null means it
        /// must be rebuilt before use.
        /// </summary>
        private uint[] _baseMasks;

        private void Awake()
        {
            RebuildRenderersFromChildren(_excludeColbSelectableChildren);

            if (_outlineMask.value == 0)
                _outlineMask = 2;

            CacheBaseMasks();
            SetHighlighted(false);
        }

        private void OnDisable()
        {
            SetHighlighted(false);
        }

        private void OnValidate()
        {
            RebuildRenderersFromChildren(_excludeColbSelectableChildren);

            if (_outlineMask.value == 0)
                _outlineMask = 2;
        }

        /// <summary>
        /// Includes inactive children. Every path nulls _baseMasks, because old entries would no
        /// longer line up with the new array.
        /// </summary>
        public void RebuildRenderersFromChildren(bool excludeColbSelectableOnly = false)
        {
            Renderer[] all = GetComponentsInChildren<Renderer>(true);

            if (!excludeColbSelectableOnly)
            {
                _renderers = all;
                SyncRenderersToOwnerLayer();
                _baseMasks = null;
                return;
            }

            if (all == null || all.Length == 0)
            {
                _renderers = all;
                _baseMasks = null;
                return;
            }

            var list = new System.Collections.Generic.List<Renderer>(all.Length);

            for (int i = 0; i < all.Length; i++)
            {
                Renderer r = all[i];

                if (r == null)
                    continue;

                // GetComponentInParent checks the renderer's own object and every ancestor,
                // including ones above this component, so a ColbSelectable anywhere on that chain
                // excludes it.
                if (r.GetComponentInParent<ColbSelectable>() != null)
                    continue;

                list.Add(r);
            }

            _renderers = list.ToArray();
            SyncRenderersToOwnerLayer();
            _baseMasks = null;
        }

        public void FilterOutColbSelectableRenderers()
        {
            RebuildRenderersFromChildren(true);
        }

        public void SetHighlighted(bool highlighted)
        {
            if (_renderers == null)
                return;

            SyncRenderersToOwnerLayer();

            // Recaches after a rebuild or a length change, which keeps base masks index-aligned
            // with renderers.
            if (_baseMasks == null || _baseMasks.Length != _renderers.Length)
                CacheBaseMasks();

            uint mask = _outlineMask.value;

            for (int i = 0; i < _renderers.Length; i++)
            {
                Renderer r = _renderers[i];

                if (r == null)
                    continue;

                // Example: renderingLayerMask 7 with outline mask 2 gives base 5; highlighted
                // writes 5 | 2 = 7, and unhighlighted writes 5 & ~2 = 5.
                uint baseMask = _baseMasks != null && i < _baseMasks.Length ? _baseMasks[i] : r.renderingLayerMask & ~mask;
                r.renderingLayerMask = highlighted ? (baseMask | mask) : (baseMask & ~mask);
            }
        }

        private void SyncRenderersToOwnerLayer()
        {
            if (_renderers == null)
                return;

            int outlineLayer = gameObject.layer;

            for (int i = 0; i < _renderers.Length; i++)
            {
                Renderer r = _renderers[i];

                if (r == null)
                    continue;

                if (r.gameObject.layer != outlineLayer)
                    r.gameObject.layer = outlineLayer;
            }
        }

        private void CacheBaseMasks()
        {
            if (_renderers == null)
            {
                _baseMasks = null;
                return;
            }

            uint outlineMask = _outlineMask.value != 0 ? _outlineMask.value : 2u;
            _baseMasks = new uint[_renderers.Length];

            for (int i = 0; i < _renderers.Length; i++)
            {
                if (_renderers[i] == null)
                {
                    // Null slots, and masks that would become zero after removing the outline
                    // bits, fall back to 1, so no cached base mask is zero.
                    _baseMasks[i] = 1u;
                    continue;
                }

                uint fullMask = _renderers[i].renderingLayerMask;
                _baseMasks[i] = fullMask & ~outlineMask;

                if (_baseMasks[i] == 0)
                    _baseMasks[i] = 1u;
            }
        }
    }
}
