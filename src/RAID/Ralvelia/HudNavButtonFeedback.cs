using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Отклик кнопки HUD: при наведении кнопка чуть увеличивается и светлеет, при нажатии
    /// сжимается. SetLocked отдаёт масштаб и оттенок другому компоненту (подсветке туториала).
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HudNavButtonFeedback : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        [SerializeField] private Graphic _tintTarget;
        [SerializeField] private float _hoverScale = 1.06f;
        [SerializeField] private float _pressScale = 0.96f;
        [SerializeField, Range(0f, 1f)] private float _hoverLighten = 0.18f;
        [SerializeField] private float _duration = 0.12f;

        private Vector3 _baseScale = Vector3.one;
        private Color _baseColor = Color.white;
        private bool _cached;
        private bool _hovered;
        private bool _pressed;
        private bool _locked;

        public void SetLocked(bool locked)
        {
            if (_locked == locked)
                return;

            _locked = locked;
            DOTween.Kill(this);
            // While locked the owner of the lock drives scale and tint, so nothing is written
            // here. On unlock the owner has already restored the base, and the pointer state is
            // applied again from it.
            if (!locked)
                Apply();
        }

        private void Awake()
        {
            if (_tintTarget == null)
                _tintTarget = GetComponent<Graphic>();
            CacheBase();
        }

        private void OnDisable()
        {
            // A hidden button forgets the pointer, so it never comes back stuck in hover.
            _hovered = false;
            _pressed = false;
            DOTween.Kill(this);
            if (!_locked && _cached)
            {
                transform.localScale = _baseScale;
                if (_tintTarget != null)
                    _tintTarget.color = _baseColor;
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // The base is taken again when the pointer arrives, so a colour the owner set while
            // the button was idle becomes the one restored on exit.
            if (!_hovered && !_pressed && !_locked)
                CacheBase();
            _hovered = true;
            Apply();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _hovered = false;
            _pressed = false;
            Apply();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            _pressed = true;
            Apply();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            _pressed = false;
            Apply();
        }

        private void CacheBase()
        {
            _baseScale = transform.localScale;
            // A zero scale would keep the button invisible for good, so it falls back to one.
            if (_baseScale.sqrMagnitude < 0.0001f)
                _baseScale = Vector3.one;
            if (_tintTarget != null)
                _baseColor = _tintTarget.color;
            _cached = true;
        }

        private void Apply()
        {
            if (_locked)
                return;
            if (!_cached)
                CacheBase();

            float scale = _pressed ? _pressScale : _hovered ? _hoverScale : 1f;
            Vector3 toScale = _baseScale * scale;
            Color toColor = _hovered || _pressed
                ? Color.Lerp(_baseColor, Color.white, _hoverLighten)
                : _baseColor;

            DOTween.Kill(this);
            if (!isActiveAndEnabled)
            {
                transform.localScale = toScale;
                if (_tintTarget != null)
                    _tintTarget.color = toColor;
                return;
            }

            Vector3 fromScale = transform.localScale;
            Color fromColor = _tintTarget != null ? _tintTarget.color : toColor;
            // Unscaled tweens keep the feedback alive while the game is paused.
            DOTween.To(t =>
            {
                if (this == null)
                    return;
                transform.localScale = Vector3.LerpUnclamped(fromScale, toScale, t);
                if (_tintTarget != null)
                    _tintTarget.color = Color.LerpUnclamped(fromColor, toColor, t);
            }, Mathf.Max(0.01f, _duration), Ease.OutCubic, this);
        }
    }
}
