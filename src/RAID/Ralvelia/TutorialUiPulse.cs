/*
 * Pulses a UI object's scale, and the colour of the first Graphic found, from unscaled time in
 * LateUpdate while switched on. SetActive(true) captures the current scale and colour; switching
 * off, or disabling the component or object, writes them back.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Мягкий, плавный «дышащий» акцент кнопки/окна: цвет + лёгкий масштаб.
    /// Включается через SetActive; выключение мгновенно возвращает базовый вид.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TutorialUiPulse : MonoBehaviour
    {
        [SerializeField] private float _pulseSpeed = 2.6f;          // rad/sec
        [SerializeField] private float _scaleMax = 1.04f;           // peak scale
        [SerializeField] private Color _accentTint = new(1.12f, 1.05f, 0.85f, 1f); // warmth toward amber

        private bool _active;
        private Vector3 _baseScale = Vector3.one;
        private Color _baseColor = Color.white;
        private bool _hasTint;
        private Graphic _tint;

        public static TutorialUiPulse Ensure(Component host)
        {
            if (host == null)
            {
                return null;
            }

            var pulse = host.GetComponent<TutorialUiPulse>();
            if (pulse == null)
            {
                pulse = host.gameObject.AddComponent<TutorialUiPulse>();
            }

            return pulse;
        }

        public void SetActive(bool on)
        {
            if (_active == on)
            {
                return;
            }

            if (on)
            {
                // The base is captured only when switching on from off, after any earlier pulse
                // was restored, so a mid-pulse scale is never taken as the base.
                CacheBase();
                _active = true;
                enabled = true;
            }
            else
            {
                _active = false;
                Restore();
                // The OnDisable this triggers returns at once because _active is already false.
                enabled = false;
            }
        }

        private void LateUpdate()
        {
            if (!_active)
            {
                return;
            }

            // mathf.Sin: (sin+1)/2 ∈ [0..1]  |  SmoothStep: s²(3−2s)
            var s = (Mathf.Sin(Time.unscaledTime * _pulseSpeed) + 1f) * 0.5f;
            // For example, when the sine is 0, t is 0.5 and the scale is 1.02 times the base. One
            // breath takes 2π / 2.6 ≈ 2.4 s, and unscaled time keeps it running while
            // Time.timeScale is 0.
            var t = s * s * (3f - 2f * s);

            transform.localScale = _baseScale * Mathf.LerpUnclamped(1f, _scaleMax, t);

            if (_hasTint && _tint != null)
            {
                // At the peak the colour goes 55% of the way to the tint, so a white graphic
                // reaches about (1.066, 1.028, 0.918).
                _tint.color = Color.LerpUnclamped(_baseColor, _accentTint, t * 0.55f); // slight bright color
            }
        }

        private void OnDisable()
        {
            if (!_active)
            {
                return;
            }

            _active = false;
            Restore();
        }

        private void CacheBase()
        {
            _baseScale = transform.localScale;
            // A near-zero scale is replaced by one so the pulse has something to multiply.
            if (_baseScale.sqrMagnitude < 0.0001f)
            {
                _baseScale = Vector3.one;
            }

            _tint = GetComponent<Graphic>();
            if (_tint == null)
            {
                // If the object itself has no Graphic, the first one in its children is used,
                // inactive ones included.
                _tint = GetComponentInChildren<Graphic>(true);
            }

            _hasTint = _tint != null;
            if (_hasTint)
            {
                _baseColor = _tint.color;
            }
        }

        private void Restore()
        {
            transform.localScale = _baseScale;
            if (_hasTint && _tint != null)
            {
                _tint.color = _baseColor;
            }
        }
    }
}
