/*
 * Shows a one-shot floating popup. Play fills in any missing text, RectTransform or CanvasGroup
 * reference, then writes the text and color and starts one tween that raises the popup by
 * _riseDistance, fades it out and grows it from 0.90 to 1.05 scale. The GameObject is destroyed
 * when the tween completes. The tween is registered with this component as its key, the same key
 * passed to Kill before each Play and in OnDestroy.
 */
using RAID.Ralvelia.Tweening;
using TMPro;
using UnityEngine;

namespace RAID.Ralvelia
{
    [DisallowMultipleComponent]
    public sealed class ResourceGainPopupView : MonoBehaviour
    {
        [SerializeField, Min(0.05f)] private float _duration = 0.9f;
        [SerializeField] private float _riseDistance = 36f;
        [SerializeField] private Ease _ease = Ease.OutCubic;
        [SerializeField] private TMP_Text _text;
        [SerializeField] private CanvasGroup _canvasGroup;

        private RectTransform _rectTransform;

        public void Play(string value, Color color)
        {
            if (_rectTransform == null)
            {
                _rectTransform = transform as RectTransform;
            }
            if (_text == null)
            {
                _text = GetComponentInChildren<TMP_Text>(true);
            }
            if (_canvasGroup == null)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
            }
            // If no CanvasGroup exists one is added, so the alpha writes below and in the tween
            // callback always have a target.
            if (_canvasGroup == null)
            {
                _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            if (_text != null)
            {
                _text.text = value;
                _text.color = color;
                _text.raycastTarget = false;
            }

            // The start is captured once, so each frame offsets from it rather than adding to the
            // last frame's position; without a RectTransform the popup fades and scales but does
            // not move.
            Vector2 startPosition = _rectTransform != null ? _rectTransform.anchoredPosition : Vector2.zero;
            _canvasGroup.alpha = 1f;
            transform.localScale = Vector3.one * 0.90f;

            DOTween.Kill(this);
            DOTween.To(t =>
                {
                    if (_rectTransform != null)
                    {
                        _rectTransform.anchoredPosition = startPosition + Vector2.up * (_riseDistance * t);
                    }

                    // Squaring t keeps the fade slow early and fast late: at t = 0.5 alpha is
                    // 0.75, and at t = 0.9 it is 0.19.
                    _canvasGroup.alpha = 1f - t * t;
                    transform.localScale = Vector3.one * Mathf.Lerp(0.90f, 1.05f, t);
                }, _duration, _ease, this)
                .OnComplete(() => Destroy(gameObject));
        }

        private void OnDestroy()
        {
            DOTween.Kill(this);
        }
    }
}
