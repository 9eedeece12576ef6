/*
 * Shows a box-shaped highlight over a room while an employee is being assigned, tinted by whether
 * the assignment is allowed. It finds the parent RoomGrid and that object's Grid, sizes its own
 * transform to cover the room's cells, and gives the chosen renderer to an OverlayVolumeAnimator
 * that plays the show and hide tweens. TryShow picks the material, activates the object and starts
 * or snaps the show. Hide turns the object off either at once or when the hide tween ends.
 * CanInteract is true only after a successful TryShow(true), until the next Hide, and only while
 * the object is active in the hierarchy.
 */
using DG.Tweening;
using UnityEngine;

namespace Landenia
{
    /// <summary>
    /// Подсвечивает комнату-цель при назначении работника.
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public class EmployeeAssignmentTargetView : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Renderer the animator scales. If it is left empty, CacheComponents takes the first
        /// renderer found on a child object and falls back to a renderer on this object.
        /// </summary>
        [SerializeField]
        private Renderer _visual;
        [SerializeField]
        private Material _validMaterial;
        [SerializeField]
        private Material _invalidMaterial;
        /// <summary>
        /// Thickness of the box along local Z. FitToRoomGrid clamps it to at least 0.1 before using
        /// it.
        /// </summary>
        [SerializeField, Min(0.1f)]
        private float _targetHeight = 6f;

        [SerializeField, Min(0.05f)]
        private float _showDuration = 0.28f;
        [SerializeField]
        private Ease _showEase = Ease.OutCubic;

        [SerializeField, Min(0.05f)]
        private float _hideDuration = 0.38f;
        [SerializeField]
        private Ease _hideEase = Ease.Linear;

        private RoomGrid _roomGrid;
        private Grid _grid;
        private OverlayVolumeAnimator _appear;
        /// <summary>
        /// TryShow sets this and Hide clears it. The hide-tween callback checks it, so a TryShow
        /// that arrives during a hide keeps the object active.
        /// </summary>
        private bool _canAssign;

        public RoomGrid RoomGrid => _roomGrid;
        public bool CanInteract => _canAssign && gameObject.activeInHierarchy;

        private void Awake()
        {
            CacheComponents();
            FitToRoomGrid();
        }

        private void OnValidate()
        {
            // In the editor the box refits whenever serialized values change, not only at runtime.
            CacheComponents();
            FitToRoomGrid();
        }

        private void OnDestroy() => _appear?.Dispose();

        public bool TryShow(bool canAssign, float appearDelay = 0f)
        {
            // Repeated here because TryShow can run on an inactive object whose Awake has not run
            // yet.
            CacheComponents();
            if (_roomGrid == null || _visual == null)
                return false;

            Material material = canAssign ? _validMaterial : _invalidMaterial;
            // If the grid, the renderer or the chosen material is missing, this returns false and
            // leaves the state unchanged.
            if (material == null)
                return false;

            _canAssign = canAssign;
            EnsureAnimator();
            _appear.SetTiming(_showDuration, _showEase, _hideDuration, _hideEase);
            _appear.SetSharedMaterial(material);

            // A newly activated or hidden highlight plays the show tween. One already shown only
            // swaps its material and snaps to full size, so the tween does not replay.
            bool wasActive = gameObject.activeSelf;
            gameObject.SetActive(true);
            // Fitting happens after activation. FitToRoomGrid does nothing while the animator is
            // animating.
            FitToRoomGrid();

            if (!wasActive || !_appear.IsShown)
                _appear.PlayShow(appearDelay);
            else
                _appear.SnapShow();

            return true;
        }

        public void Hide(bool animate = true)
        {
            _canAssign = false;
            // If the object is already inactive, only the animator is reset, so the next show
            // starts from hidden.
            if (!gameObject.activeSelf)
            {
                _appear?.SnapHide();
                return;
            }

            // Tweens do not advance outside play mode, so the editor hides at once.
            if (!animate || !Application.isPlaying)
            {
                _appear?.SnapHide();
                gameObject.SetActive(false);
                return;
            }

            EnsureAnimator();
            _appear.SetTiming(_showDuration, _showEase, _hideDuration, _hideEase);
            _appear.PlayHide(() =>
            {
                // The this != null check uses Unity's overloaded equality to skip a destroyed
                // component. The !_canAssign check skips deactivation when TryShow ran again
                // before the tween ended.
                if (this != null && !_canAssign)
                    gameObject.SetActive(false);
            });
        }

        /// <summary>
        /// The IInteractable hover callbacks do nothing for this target.
        /// </summary>
        public void OnHoverEnter() { }
        public void OnHoverExit() { }

        private void EnsureAnimator()
        {
            CacheComponents();
            if (_appear != null || _visual == null)
                return;

            // The animator is created once per component. ResetVisualTransform then records its
            // rest scale.
            _appear = new OverlayVolumeAnimator(_visual.transform, _visual);
            ResetVisualTransform();
        }

        private void CacheComponents()
        {
            if (_roomGrid == null)
                _roomGrid = GetComponentInParent<RoomGrid>();
            if (_grid == null)
                _grid = _roomGrid != null ? _roomGrid.GetComponent<Grid>() : null;
            if (_visual == null)
            {
                // A renderer on a child object is preferred over one on this object.
                foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer != null && renderer.transform != transform)
                    {
                        _visual = renderer;
                        break;
                    }
                }
                if (_visual == null)
                    _visual = GetComponent<Renderer>();
            }

            // Any renderer on this object other than the chosen visual is disabled, so only the
            // visual draws.
            Renderer own = GetComponent<Renderer>();
            if (own != null && own != _visual)
                own.enabled = false;

            // Moves the object to the "Clickable" layer, but only if a layer with that name
            // exists.
            int clickableLayer = LayerMask.NameToLayer("Clickable");
            if (clickableLayer >= 0)
                gameObject.layer = clickableLayer;
        }

        private void FitToRoomGrid()
        {
            // Refitting is skipped during a tween so the tween's scale is not overwritten.
            if (_appear != null && _appear.IsAnimating)
                return;
            if (_roomGrid == null || _grid == null)
                return;

            _targetHeight = Mathf.Max(0.1f, _targetHeight);
            // Example: RoomWidth 4 with cellSize.x 2 gives a width of 8 and local X 4. With a
            // height of 6 the Z offset is -3 and the Z scale is 6.
            float worldWidth = _roomGrid.RoomWidth * _grid.cellSize.x;
            float worldDepth = _roomGrid.RoomDepth * _grid.cellSize.y;
            transform.localPosition = new Vector3(
                worldWidth * 0.5f,
                worldDepth * 0.5f,
                -_targetHeight * 0.5f);
            transform.localRotation = Quaternion.identity;
            transform.localScale = new Vector3(worldWidth, worldDepth, _targetHeight);
            ResetVisualTransform();
        }

        private void ResetVisualTransform()
        {
            if (_visual == null)
                return;

            Transform mesh = _visual.transform;
            // A child visual gets an identity local transform, so the parent's scale alone sets
            // its size. Its scale is not reset while a tween runs.
            if (mesh != transform)
            {
                mesh.localPosition = Vector3.zero;
                mesh.localRotation = Quaternion.identity;
                if (_appear == null || !_appear.IsAnimating)
                    mesh.localScale = Vector3.one;
            }
            // The rest scale is one for a child visual, or this object's own fitted scale when the
            // visual sits on this object.
            _appear?.SetRestScale(mesh != transform ? Vector3.one : mesh.localScale);
        }
    }
}
