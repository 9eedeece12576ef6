/*
 * Controls how a room looks before and after it is opened: a fog volume, a darkening volume and
 * lights, plus a hover overlay and click hitbox used while the room can be repaired. Bind
 * subscribes to the Room's AccessStateChanged and Opened events. Ordinary state changes snap the
 * visuals to match, while Opened starts a DOTween fade that lowers fog and darkening and raises
 * the lights toward their captured rest intensities. The overlay follows a separate path.
 * RefreshHoverVolume combines the hovered, forced-hover and repair-allowed flags with
 * Room.CanRepair, enables the collider and plays show or hide on an OverlayVolumeAnimator. The
 * hitbox is sized to the room from the RoomGrid dimensions and the Grid cell size.
 */
using DG.Tweening;
using UnityEngine;

namespace Landenia
{
    /// <summary>
    /// Плавное открытие комнаты: fog + darken исчезают, свет появляется.
    /// Hover-overlay show/hide — тот же smooth volume scale, что при назначении работника.
    /// </summary>
    public class RoomAccessVisual : MonoBehaviour
    {
        [SerializeField]
        private LocalFogVolume _fog;
        [SerializeField]
        private RoomDarkenVolume _darken;

        /// <summary>
        /// When this is false, SetFogVisible deactivates the fog object in every state.
        /// </summary>
        [SerializeField]
        private bool _useFog = true;
        /// <summary>
        /// If only one of the hover renderer and the hover collider is assigned, CacheComponents
        /// derives the other.
        /// </summary>
        [SerializeField]
        private Renderer _hoverRenderer;
        [SerializeField]
        private Collider _hoverCollider;
        [SerializeField]
        private Material _hoverMaterial;
        [SerializeField, Min(0.1f)]
        private float _volumeHeight = 4f;

        /// <summary>
        /// The intensities these lights have when first captured are treated as their full
        /// brightness.
        /// </summary>
        [SerializeField]
        private Light[] _lights;

        [SerializeField, Min(0.05f)]
        private float _dissipateDuration = 1.15f;

        [SerializeField]
        private Ease _dissipateEase = Ease.InCubic;

        [SerializeField, Min(0.05f)]
        private float _overlayShowDuration = 0.28f;
        [SerializeField]
        private Ease _overlayShowEase = Ease.OutCubic;
        [SerializeField, Min(0.05f)]
        private float _overlayHideDuration = 0.2f;
        [SerializeField]
        private Ease _overlayHideEase = Ease.Linear;

        private RoomGrid _roomGrid;
        private Grid _grid;
        private Room _room;
        private bool _hovered;
        /// <summary>
        /// Shows the overlay without pointer hover. It is cleared when repair hover is disallowed
        /// and when the dissipate fade starts.
        /// </summary>
        private bool _forcedHover;
        private bool _repairHoverAllowed = true;
        /// <summary>
        /// OnOpened sets this so that the next AccessStateChanged is ignored, instead of snapping
        /// and killing the fade that just started.
        /// </summary>
        private bool _skipNextSnap;
        /// <summary>
        /// Captured once per lights-array length. SetLights scales these values, so it never reads
        /// back dimmed intensities.
        /// </summary>
        private float[] _lightRestIntensities;
        private Tween _dissipateTween;
        /// <summary>
        /// Set when the component is disabled mid-fade. On re-enable the visuals snap to the final
        /// state instead of staying at partial values.
        /// </summary>
        private bool _snapOnEnable;
        private OverlayVolumeAnimator _hoverAppear;

        public void Bind(Room room)
        {
            // Unbinding first means a rebind never leaves handlers on the previous room, and it
            // also disposes the hover animator.
            Unbind();

            _room = room;
            if (_room == null)
                return;

            _room.AccessStateChanged += OnAccessStateChanged;
            _room.Opened += OnOpened;

            CacheComponents();
            // Intensities must be captured before SnapToState can switch the lights off or dim
            // them, otherwise the dimmed values would become the rest values.
            CaptureLightIntensities();
            FitVolumes();
            SnapToState();
        }

        public void SetRepairHoverAllowed(bool allowed)
        {
            _repairHoverAllowed = allowed;
            // Disallowing clears both hover flags and hides the overlay and collider instantly,
            // without a tween.
            if (!allowed)
            {
                _hovered = false;
                _forcedHover = false;
                ForceHideRepairHover();
                return;
            }

            RefreshHoverVolume();
        }

        public void SetForcedHover(bool forced)
        {
            _forcedHover = forced;
            // Forcing hover also re-allows repair hover, so a forced highlight is never
            // suppressed.
            if (forced && !_repairHoverAllowed)
                _repairHoverAllowed = true;
            RefreshHoverVolume();
        }

        public void SetHovered(bool hovered)
        {
            // While repair hover is disallowed, pointer hover is stored as false.
            if (!_repairHoverAllowed)
                hovered = false;
            _hovered = hovered;
            RefreshHoverVolume();
        }

        private void RefreshHoverVolume()
        {
            bool canShow = CanShowRepairHover;
            // canShow decides whether the collider is clickable whenever the room is repairable,
            // even without hover. The overlay is drawn only when the pointer is also hovering or
            // hover is forced.
            bool visual = (_forcedHover || _hovered) && canShow;
            SetHoverVolume(canShow, visual);
        }

        private void Unbind()
        {
            KillDissipate();
            // The animator is dropped here and recreated lazily by EnsureHoverAnimator on the next
            // SetHoverVolume.
            _hoverAppear?.Dispose();
            _hoverAppear = null;

            if (_room == null)
                return;

            _room.AccessStateChanged -= OnAccessStateChanged;
            _room.Opened -= OnOpened;
            _room = null;
        }

        private void OnDestroy() => Unbind();
        private void OnDisable()
        {
            // Killing the tween leaves fog, darkening and lights at intermediate values, so this
            // records that OnEnable must snap them.
            _snapOnEnable = _dissipateTween != null;
            KillDissipate();
        }

        private void OnEnable()
        {
            if (!_snapOnEnable)
                return;

            _snapOnEnable = false;
            SnapToState();
        }

        private void OnValidate()
        {
            CacheComponents();
            FitVolumes();
            // In the editor, turning off _useFog hides an assigned fog object at once.
            if (!_useFog && _fog != null)
                _fog.gameObject.SetActive(false);
        }

        [ContextMenu("Collect Child Lights")]
        private void CollectChildLights()
        {
            _lights = GetComponentsInChildren<Light>(true);
            // Clearing the stored intensities makes the next capture read the newly collected
            // lights.
            _lightRestIntensities = null;
        }

        private void OnOpened()
        {
            _skipNextSnap = true;
            // Opening plays the fade instead of the instant snap that other state changes use.
            PlayDissipate();
        }

        private void OnAccessStateChanged()
        {
            if (_skipNextSnap)
            {
                _skipNextSnap = false;
                return;
            }

            SnapToState();
        }

        private void SnapToState()
        {
            KillDissipate();

            // When open, the lights are at full rest intensity and fog and darkening are off. When
            // closed, the lights are off and fog and darkening are fully visible.
            bool open = _room != null && _room.IsOpen;
            SetLights(open, 1f);
            SetFogVisible(!open, 1f);
            SetDarkenVisible(!open, 1f);
            RefreshHoverVolume();
        }

        private void PlayDissipate()
        {
            KillDissipate();
            // Hover is cleared and the collider disabled for the whole fade.
            _forcedHover = false;
            _hovered = false;
            SetHoverVolume(false, false);

            // The fade always starts from the locked look. SetLights(true, 0f) sets zero intensity
            // and leaves the lights disabled, because 0 is not above 0.001.
            SetFogVisible(true, 1f);
            SetDarkenVisible(true, 1f);
            SetLights(true, 0f);

            if (!Application.isPlaying)
            {
                SnapToState();
                return;
            }

            // Initializes DOTween with safe mode off and only errors logged before the tween is
            // built.
            DOTween.Init(recycleAllByDefault: false, useSafeMode: false, logBehaviour: LogBehaviour.ErrorsOnly);

            // These are read after the reset above, so the fade starts from the values just
            // applied.
            float fogStart = _fog != null ? _fog.Visibility : 1f;
            float darkenStart = _darken != null ? _darken.Visibility : 1f;
            float progress = 0f;

            // The tween drives progress from 0 to 1. For example, at t 0.5 with start values of 1,
            // fog and darkening are at 0.5 and each light is at half its rest intensity. Volumes
            // at or below 0.001 are deactivated.
            _dissipateTween = DOTween.To(
                    () => progress,
                    t =>
                    {
                        progress = t;
                        float fogValue = Mathf.Lerp(fogStart, 0f, t);
                        float darkenValue = Mathf.Lerp(darkenStart, 0f, t);

                        SetFogVisible(fogValue > 0.001f, fogValue);
                        SetDarkenVisible(darkenValue > 0.001f, darkenValue);
                        SetLights(true, t);
                    },
                    1f,
                    _dissipateDuration)
                .SetEase(_dissipateEase)
                .SetUpdate(isIndependentUpdate: true)
                .SetLink(gameObject)
                .OnComplete(() =>
                {
                    // Sets the exact open state and clears the handle, so OnDisable no longer
                    // requests a snap.
                    SetFogVisible(false, 1f);
                    SetDarkenVisible(false, 1f);
                    SetLights(true, 1f);
                    _dissipateTween = null;
                });
        }

        private void KillDissipate()
        {
            if (_dissipateTween == null)
                return;

            _dissipateTween.Kill();
            _dissipateTween = null;
        }

        private void CacheComponents()
        {
            // A RoomGrid on this object is preferred over one on a parent.
            if (_roomGrid == null)
                _roomGrid = GetComponent<RoomGrid>();
            if (_roomGrid == null)
                _roomGrid = GetComponentInParent<RoomGrid>();
            if (_grid == null)
                _grid = _roomGrid != null ? _roomGrid.GetComponent<Grid>() : null;
            if (_hoverRenderer == null && _hoverCollider != null)
            {
                // A child renderer of the collider is preferred as the overlay over a renderer on
                // the collider itself.
                foreach (Renderer renderer in _hoverCollider.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer != null && renderer.transform != _hoverCollider.transform)
                    {
                        _hoverRenderer = renderer;
                        break;
                    }
                }
                if (_hoverRenderer == null)
                    _hoverRenderer = _hoverCollider.GetComponent<Renderer>();
            }
            if (_hoverCollider == null && _hoverRenderer != null)
                _hoverCollider = _hoverRenderer.GetComponentInParent<Collider>();

            if (_darken == null)
                _darken = GetComponentInChildren<RoomDarkenVolume>();

            // The hitbox's own mesh is hidden when a separate overlay renderer draws instead.
            HideHitboxMesh();
        }

        private void CaptureLightIntensities()
        {
            if (_lights == null)
            {
                _lightRestIntensities = null;
                return;
            }

            // The values are not recaptured while the lengths match, so later changes to a light's
            // intensity are not picked up.
            if (_lightRestIntensities != null && _lightRestIntensities.Length == _lights.Length)
                return;

            _lightRestIntensities = new float[_lights.Length];
            for (int i = 0; i < _lights.Length; i++)
                _lightRestIntensities[i] = _lights[i] != null ? _lights[i].intensity : 0f;
        }

        private void SetLights(bool enabled, float intensity01)
        {
            if (_lights == null)
                return;

            CaptureLightIntensities();
            float t = Mathf.Clamp01(intensity01);

            for (int i = 0; i < _lights.Length; i++)
            {
                Light light = _lights[i];
                if (light == null)
                    continue;

                // If no stored value exists for this index, the light's current intensity is used.
                float restIntensity = _lightRestIntensities != null && i < _lightRestIntensities.Length
                    ? _lightRestIntensities[i]
                    : light.intensity;

                if (!enabled)
                {
                    // Turning a light off restores its rest intensity first, so a later enable
                    // scales from the full value.
                    light.intensity = restIntensity;
                    light.enabled = false;
                }
                else
                {
                    light.intensity = restIntensity * t;
                    light.enabled = t > 0.001f;
                }
            }
        }

        private void SetFogVisible(bool enabled, float visibility)
        {
            if (_fog == null)
                return;

            if (!_useFog || !enabled)
            {
                // Hidden fog is reset to visibility 1, so reactivation starts fully visible.
                _fog.Visibility = 1f;
                _fog.gameObject.SetActive(false);
                return;
            }

            if (!_fog.gameObject.activeSelf)
                _fog.gameObject.SetActive(true);
            _fog.Visibility = visibility;
        }

        private void SetDarkenVisible(bool enabled, float visibility)
        {
            if (_darken == null)
                return;

            if (!enabled)
            {
                // Hidden darkening is reset to visibility 1, for the same reason as the fog.
                _darken.Visibility = 1f;
                _darken.gameObject.SetActive(false);
                return;
            }

            if (!_darken.gameObject.activeSelf)
                _darken.gameObject.SetActive(true);
            _darken.Visibility = visibility;
        }

        /// <summary>
        /// colliderEnabled — хитбокс включён (клик).
        /// visible — показать overlay со scale-up анимацией (hover).
        /// </summary>
        private void SetHoverVolume(bool colliderEnabled, bool visible)
        {
            GameObject target = HitboxObject;

            if (_hoverCollider != null)
                _hoverCollider.enabled = colliderEnabled;

            if (target != null)
            {
                // Sets the target's layer to "Clickable", but only if a layer with that name
                // exists.
                int clickableLayer = LayerMask.NameToLayer("Clickable");
                if (clickableLayer >= 0)
                    target.layer = clickableLayer;
            }

            // Without an overlay renderer, the hitbox object's active state simply tracks whether
            // it is clickable.
            if (_hoverRenderer == null)
            {
                if (target != null)
                    target.SetActive(colliderEnabled);
                return;
            }

            EnsureHoverAnimator();
            _hoverAppear.SetTiming(_overlayShowDuration, _overlayShowEase, _overlayHideDuration, _overlayHideEase);
            if (_hoverMaterial != null)
                _hoverAppear.SetSharedMaterial(_hoverMaterial);

            // The object stays active while the overlay is still shown or hiding, so the hide
            // tween can finish. Deactivation then happens in the hide callback.
            bool keepObjectActive = colliderEnabled || visible || _hoverAppear.IsShown || _hoverAppear.IsHiding;
            if (target != null)
                target.SetActive(keepObjectActive);

            if (visible)
            {
                // Show restarts when the overlay is hidden, and also when it is hiding, which
                // reverses a hide in progress.
                if (_hoverAppear.IsHiding || !_hoverAppear.IsShown)
                    _hoverAppear.PlayShow();
            }
            else if (_hoverAppear.IsShown || _hoverAppear.IsHiding)
            {
                _hoverAppear.PlayHide(() =>
                {
                    // The callback deactivates the hitbox only if nothing re-enabled the collider
                    // during the hide.
                    if (_hoverCollider == null || !_hoverCollider.enabled)
                        SetHitboxActive(false);
                });
            }
            else
            {
                // If the overlay is already hidden, it snaps and the hitbox is deactivated unless
                // it should stay clickable.
                _hoverAppear.SnapHide();
                if (!colliderEnabled)
                    SetHitboxActive(false);
            }
        }

        private void ForceHideRepairHover()
        {
            if (_hoverCollider != null)
                _hoverCollider.enabled = false;
            _hoverAppear?.SnapHide();
            SetHitboxActive(false);
        }

        /// <summary>
        /// Room.CanRepair is read on every refresh, so a change in the room's state shows up at the
        /// next hover event or snap.
        /// </summary>
        private bool CanShowRepairHover => _repairHoverAllowed && _room != null && _room.CanRepair;

        private GameObject HitboxObject
        {
            get
            {
                if (_hoverCollider != null)
                    return _hoverCollider.gameObject;
                if (_hoverRenderer != null)
                    return _hoverRenderer.gameObject;
                return null;
            }
        }

        private void SetHitboxActive(bool active)
        {
            GameObject target = HitboxObject;
            if (target != null)
                target.SetActive(active);
        }

        private void HideHitboxMesh()
        {
            if (_hoverCollider == null)
                return;

            Renderer own = _hoverCollider.GetComponent<Renderer>();
            if (own != null && own != _hoverRenderer)
                own.enabled = false;
        }

        private void EnsureHoverAnimator()
        {
            if (_hoverAppear != null || _hoverRenderer == null)
                return;

            _hoverAppear = new OverlayVolumeAnimator(_hoverRenderer.transform, _hoverRenderer);
            ResetVisualTransform();
        }

        private void FitVolumes()
        {
            // Fitting is skipped during a tween so the tween's scale is not overwritten.
            if (_hoverAppear != null && _hoverAppear.IsAnimating)
                return;

            Transform hitboxTransform = _hoverCollider != null ? _hoverCollider.transform : null;
            FitHitbox(hitboxTransform);
            ResetVisualTransform();
        }

        private void FitHitbox(Transform target)
        {
            if (target == null || _roomGrid == null || _grid == null)
                return;

            // Example: RoomWidth 3 with cellSize.x 2, RoomDepth 5 with cellSize.y 1, and height 4
            // give a local position of (3, 2.5, -2) and a scale of (6, 5, 4).
            float height = Mathf.Max(0.1f, _volumeHeight);
            float worldWidth = _roomGrid.RoomWidth * _grid.cellSize.x;
            float worldDepth = _roomGrid.RoomDepth * _grid.cellSize.y;
            target.localPosition = new Vector3(
                worldWidth * 0.5f,
                worldDepth * 0.5f,
                -height * 0.5f);
            target.localRotation = Quaternion.identity;
            target.localScale = new Vector3(worldWidth, worldDepth, height);
        }

        private void ResetVisualTransform()
        {
            if (_hoverRenderer == null)
                return;

            Transform visual = _hoverRenderer.transform;
            Transform hitboxTransform = _hoverCollider != null ? _hoverCollider.transform : null;
            // A separate visual under the hitbox gets an identity transform and so inherits the
            // hitbox size. Its scale is left alone while a tween runs.
            if (hitboxTransform != null && visual != hitboxTransform)
            {
                visual.localPosition = Vector3.zero;
                visual.localRotation = Quaternion.identity;
                if (_hoverAppear == null || !_hoverAppear.IsAnimating)
                    visual.localScale = Vector3.one;
            }
            // The rest scale is one for a separate visual, or the fitted hitbox scale when the
            // visual is the hitbox object itself.
            _hoverAppear?.SetRestScale(visual != hitboxTransform ? Vector3.one : visual.localScale);
        }
    }
}
