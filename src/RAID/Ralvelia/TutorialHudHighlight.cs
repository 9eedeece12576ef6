/*
 * Pulses the scale and tint of one HUD RectTransform while highlighting is active, then puts both
 * back afterwards. SetActive(true) and AttachTo cache the target's base scale, base colour, a
 * Graphic to tint and its HudNavButtonFeedback, and lock that feedback while highlighting.
 * LateUpdate then scales and tints from those cached bases every frame using unscaled time, so the
 * pulse keeps running while the game's time scale is zero. Turning the highlight off, through
 * SetActive(false) or by disabling the component, writes the cached values back and unlocks the
 * feedback.
 */
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Выделение кнопки HUD во время туториала:
    /// пульс масштаба и оттенка кнопки.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TutorialHudHighlight : MonoBehaviour
    {
        [SerializeField] private RectTransform _target;
        [SerializeField] private float _pulseSpeed = 2.6f;
        [SerializeField] private float _scaleMin = 1.0f;
        [SerializeField] private float _scaleMax = 1.05f;
        [SerializeField] private Color _accentTint = new Color(1.12f, 1.05f, 0.85f, 1f);

        private bool _active;
        private bool _baseCached;
        private Vector3 _baseScale = Vector3.one;
        private Color _baseColor = Color.white;
        private UnityEngine.UI.Graphic _tintTarget;
        private HudNavButtonFeedback _feedback;
        private Transform _legacyPulse;

        public void AttachTo(RectTransform target)
        {
            if (target == null) return;
            // Returning early here keeps an already cached target from recapturing its current
            // pulsed scale and colour as the base.
            if (_target == target && _baseCached) return;
            // The old target gets its scale, colour and feedback back before the reference moves on;
            // while active, the new target's feedback is locked in its place.
            if (_active && _target != null) { RestoreTarget(); _feedback?.SetLocked(false); }
            _target = target;
            CacheTargetRefs();
            if (_active) _feedback?.SetLocked(true);
            HideLegacyPulse();
        }

        public void SetActive(bool active)
        {
            if (_active == active) return;
            if (active)
            {
                CacheTargetRefs();
                // With no target, the method returns before setting _active, so a later
                // SetActive(true) tries again.
                if (_target == null) return;
                _feedback?.SetLocked(true);
                _active = true;
                enabled = true;
                HideLegacyPulse();
            }
            else
            {
                _active = false;
                RestoreTarget();
                _feedback?.SetLocked(false);
                enabled = false;
            }
        }

        private void LateUpdate()
        {
            if (!_active || _target == null) return;
            // The sine is mapped into 0..1, and the next line applies smoothstep; at wave 0.5,
            // eased is 0.5, giving scale 1.025 with the default range.
            float wave = (Mathf.Sin(Time.unscaledTime * _pulseSpeed) + 1f) * 0.5f;
            float eased = wave * wave * (3f - 2f * wave);
            float scale = Mathf.LerpUnclamped(_scaleMin, _scaleMax, eased);
            _target.localScale = _baseScale * scale;

            if (_tintTarget == null) return;
            // The tint goes at most 85% of the way to the accent colour, and Color allows the
            // accent's components above 1.
            var aura = Color.LerpUnclamped(_baseColor, _accentTint, eased * 0.85f);
            _tintTarget.color = aura;
        }

        /// <summary>
        /// This covers the object being disabled while active; SetActive(false) clears _active
        /// first, so this block is skipped then.
        /// </summary>
        private void OnDisable()
        {
            if (_active)
            {
                _active = false;
                RestoreTarget();
                _feedback?.SetLocked(false);
            }
        }

        private void CacheTargetRefs()
        {
            _baseCached = false;
            _tintTarget = null;
            _feedback = null;
            if (_target == null) return;

            _baseScale = _target.localScale;
            // A near-zero scale falls back to one so the pulse never multiplies by zero.
            if (_baseScale.sqrMagnitude < 0.0001f) _baseScale = Vector3.one;

            _feedback = _target.GetComponent<HudNavButtonFeedback>();
            _tintTarget = _target.GetComponent<UnityEngine.UI.Graphic>();
            // The search passes true, so inactive children are checked as well.
            if (_tintTarget == null) _tintTarget = _target.GetComponentInChildren<UnityEngine.UI.Graphic>(true);
            if (_tintTarget != null) _baseColor = _tintTarget.color;
            _baseCached = true;
        }

        private void RestoreTarget()
        {
            if (_target != null) _target.localScale = _baseScale;
            if (_baseCached && _tintTarget != null) _tintTarget.color = _baseColor;
        }

        private void HideLegacyPulse()
        {
            // The lookup is cached once found and only repeats while nothing named "Pulse" has
            // been found.
            if (_legacyPulse == null) _legacyPulse = transform.Find("Pulse");
            if (_legacyPulse != null && _legacyPulse.gameObject.activeSelf)
                _legacyPulse.gameObject.SetActive(false);
        }
    }
}
