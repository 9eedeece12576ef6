/*
 * Marks a lab object the player can hover and click, and gives a camera a look point and facing
 * direction for framing it. Hover is shown by the required OutlineHighlighter, whose renderer list
 * is rebuilt from the children in the editor and on Awake. While hover is switched off, enter
 * calls do nothing.
 */
using UnityEngine;

namespace RAID.Ralvelia
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(OutlineHighlighter))]
    public sealed class LabInteractable : MonoBehaviour
    {
        [SerializeField] private OutlineHighlighter _outline;
        [SerializeField] private LabKind _labKind;

        [Header("Focus View")]
        [Tooltip("Смещение точки взгляда относительно центра Lab (world/local через useLocalLookOffset).")]
        [SerializeField] private Vector3 _lookOffset = new Vector3(0.25f, 8.15f, -0.2f);
        [SerializeField] private bool _lookOffsetIsLocal = true;
        [Tooltip("Локальное направление «лица» Lab (обычно forward).")]
        [SerializeField] private Vector3 _frontLocalDirection = Vector3.forward;

        private bool _hoverEnabled = true;

        public LabKind LabKind => _labKind;

        /// <summary>
        /// A local offset rotates and scales with the transform. A world offset is added along
        /// world axes, so the default (0.25, 8.15, -0.2) sits exactly 8.15 units above the centre.
        /// </summary>
        public Vector3 LookPoint =>
            _lookOffsetIsLocal ? transform.TransformPoint(_lookOffset) : transform.position + _lookOffset;

        public Vector3 FrontDirection
        {
            get
            {
                Vector3 dir = transform.TransformDirection(_frontLocalDirection.normalized);
                // A near-zero configured direction falls back to the transform's forward.
                if (dir.sqrMagnitude < 0.0001f)
                    dir = transform.forward;
                return dir.normalized;
            }
        }

        private void OnValidate()
        {
            if (_outline == null)
                _outline = GetComponent<OutlineHighlighter>();

            if (_frontLocalDirection.sqrMagnitude < 0.0001f)
                _frontLocalDirection = Vector3.forward;

            _outline?.RebuildRenderersFromChildren(false);
        }

        private void Awake()
        {
            if (_outline == null)
                _outline = GetComponent<OutlineHighlighter>();

            _outline?.RebuildRenderersFromChildren(false);
        }

        public void OnHoverEnter()
        {
            if (!_hoverEnabled)
                return;

            _outline?.SetHighlighted(true);
        }

        public void OnHoverExit()
        {
            _outline?.SetHighlighted(false);
        }

        public void SetHoverEnabled(bool enabled)
        {
            _hoverEnabled = enabled;
            // Turning hover off also drops any current highlight, so a lab that was hovered at
            // that moment does not stay outlined.
            if (!enabled)
                OnHoverExit();
        }
    }
}
