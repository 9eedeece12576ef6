/*
 * Fades and scales a renderer in and out, using DOTween to drive one visibility value between 0
 * and 1. The owner passes a transform and a renderer, can set rest scale, timing and material, and
 * then calls PlayShow, PlayHide or the Snap methods. Dispose releases the tween and the private
 * material copy. Every path ends in ApplyVisibility: it scales the transform when the object has
 * no collider, and multiplies the material copy's captured rest alpha and emission. Outside play
 * mode, shows and hides snap at once instead of animating.
 */
using DG.Tweening;
using System;
using UnityEngine;

namespace Landenia
{
    /// <summary>
    /// Shared open/close animation for 3D overlay volumes.
    /// Keeps animated materials separate from shared shader library materials.
    /// </summary>
    public sealed class OverlayVolumeAnimator
    {
        private static readonly int BackgroundAlphaId = Shader.PropertyToID("_BackgroundAlpha");
        private static readonly int SymbolAlphaId = Shader.PropertyToID("_SymbolAlpha");
        private static readonly int BackgroundEmissionId = Shader.PropertyToID("_BackgroundEmission");
        private static readonly int SymbolEmissionId = Shader.PropertyToID("_SymbolEmission");

        private readonly Transform _transform;
        private readonly Renderer _renderer;
        private readonly bool _scaleTransform;

        /// <summary>
        /// Rest values are the material's full-visibility values, read by CaptureShaderRest; these
        /// literals stay only when the material lacks a property.
        /// </summary>
        private Vector3 _restScale = Vector3.one;
        private Material _instance;
        private bool _hasRestScale;
        private bool _hasShaderFade;
        private float _restBackgroundAlpha = 0.1f;
        private float _restSymbolAlpha = 1f;
        private float _restBackgroundEmission = 0.25f;
        private float _restSymbolEmission = 5f;
        private float _showDuration = 0.28f;
        private float _hideDuration = 0.38f;
        private Ease _showEase = Ease.OutCubic;
        private Ease _hideEase = Ease.OutCubic;

        private Tween _tween;
        /// <summary>
        /// Last value passed to ApplyVisibility, clamped to 0..1; durations are scaled by it, so
        /// reversing midway animates only the remaining part.
        /// </summary>
        private float _visibility;
        private bool _shown;
        private bool _hiding;
        /// <summary>
        /// Collected from PlayHide calls, cleared by PlayShow, SnapShow and Dispose, and invoked
        /// once by InvokeHidden.
        /// </summary>
        private Action _onHidden;

        public OverlayVolumeAnimator(Transform transform, Renderer renderer)
        {
            _transform = transform;
            _renderer = renderer;

            // Fixed at construction: an object with a collider is never scaled, only faded.
            _scaleTransform = transform != null && transform.GetComponent<Collider>() == null;
        }

        /// <summary>
        /// Still counts as shown while a hide is fading above 1 percent.
        /// </summary>
        public bool IsShown => _shown || _visibility > 0.01f;
        public bool IsHiding => _hiding;
        public bool IsAnimating => _tween != null && _tween.IsActive();

        public void SetRestScale(Vector3 restScale)
        {
            // Ignored mid-animation so the scale a running tween lerps against does not change. A
            // near-zero scale leaves _hasRestScale false, so EnsureReady will later capture the
            // transform's own scale.
            if (IsAnimating)
                return;

            _restScale = restScale;
            _hasRestScale = restScale.sqrMagnitude > 0.0001f;
        }

        public void SetTiming(
            float showDuration,
            Ease showEase,
            float hideDuration,
            Ease hideEase)
        {
            // Durations below 0.05 seconds are raised to 0.05.
            _showDuration = Mathf.Max(0.05f, showDuration);
            _showEase = showEase;
            _hideDuration = Mathf.Max(0.05f, hideDuration);
            _hideEase = hideEase;
        }

        public void SetSharedMaterial(Material sharedMaterial)
        {
            if (_renderer == null || sharedMaterial == null)
                return;

            // When a copy already exists, it is overwritten in place rather than replaced, and the
            // new rest values are reapplied at the current visibility.
            if (_instance != null)
            {
                _instance.CopyPropertiesFromMaterial(sharedMaterial);
                CaptureShaderRest(sharedMaterial);
                ApplyVisibility(_visibility);
                return;
            }

            // Assigned first so that EnsureInstance copies this material.
            _renderer.sharedMaterial = sharedMaterial;
            CaptureShaderRest(sharedMaterial);
            EnsureInstance();
            ApplyVisibility(_visibility);
        }

        public void PlayShow(float delay = 0f)
        {
            _shown = true;
            _hiding = false;
            _onHidden = null;

            EnsureReady();

            if (!Application.isPlaying)
            {
                SnapShow();
                return;
            }

            KillTween();

            // Show time matches what remains: from visibility 0.4 with 0.28 s, duration is
            // 0.28*0.6=0.168 s.
            float duration = _showDuration * (1f - _visibility);

            if (delay <= 0.001f)
            {
                StartShowVisibility(duration);
                return;
            }

            // With a delay, the renderer is hidden and visibility set to 0 until the delay tween
            // completes.
            if (_renderer != null)
                _renderer.enabled = false;

            ApplyVisibility(0f);

            float wait = 0f;

            // The animated value is unused; this tween only acts as a delay that ignores time
            // scale, and KillTween cancels it like any other.
            _tween = DOTween.To(
                    () => wait,
                    x => wait = x,
                    1f,
                    delay)
                .SetEase(Ease.Linear)
                .SetUpdate(true)
                .SetLink(_transform.gameObject)
                .OnComplete(() => StartShowVisibility(duration));
        }

        public void PlayHide(Action onHidden = null)
        {
            _shown = false;
            // Callbacks accumulate across repeated calls, so every caller is notified when the
            // object finally hides.
            _onHidden = Concat(_onHidden, onHidden);

            // In edit mode or on an inactive object, hiding happens at once and the callbacks fire
            // immediately.
            if (!Application.isPlaying ||
                _transform == null ||
                !_transform.gameObject.activeInHierarchy)
            {
                SnapHide();
                InvokeHidden();
                return;
            }

            // A hide that is already running keeps its tween; the callback merged above fires when
            // it ends.
            if (_hiding && IsAnimating)
                return;

            if (_visibility <= 0.01f)
            {
                SnapHide();
                InvokeHidden();
                return;
            }

            EnsureReady();
            KillTween();
            _hiding = true;

            if (_renderer != null)
                _renderer.enabled = true;

            // Hide time scales with current visibility: from 0.5 with 0.38 s, it takes 0.19 s.
            _tween = TweenVisibility(
                _visibility,
                0f,
                _hideDuration * _visibility,
                _hideEase,
                () =>
                {
                    if (_renderer != null)
                        _renderer.enabled = false;

                    _hiding = false;
                    ApplyVisibility(0f);
                    InvokeHidden();
                });
        }

        public void SnapShow()
        {
            _shown = true;
            _hiding = false;
            _onHidden = null;
            KillTween();
            EnsureReady();

            if (_renderer != null)
                _renderer.enabled = true;

            ApplyVisibility(1f);
        }

        public void SnapHide()
        {
            _shown = false;
            _hiding = false;

            KillTween();
            ApplyVisibility(0f);

            if (_renderer != null)
                _renderer.enabled = false;
        }

        public void Dispose()
        {
            KillTween();
            _onHidden = null;

            if (_instance == null)
                return;

            if (_renderer != null && _renderer.sharedMaterial == _instance)
                _renderer.sharedMaterial = null;

            if (_instance != null)
            {
                if (Application.isPlaying)
                    UnityEngine.Object.Destroy(_instance);
                else
                    UnityEngine.Object.DestroyImmediate(_instance);
            }

            _instance = null;
        }

        private void StartShowVisibility(float duration)
        {
            KillTween();

            if (_renderer != null)
                _renderer.enabled = true;

            _tween = TweenVisibility(_visibility, 1f, duration, _showEase);
        }

        private Tween TweenVisibility(
            float from,
            float to,
            float duration,
            Ease ease,
            Action onComplete = null)
        {
            // Arguments turn off tween recycling and safe mode, and limit logging to errors.
            DOTween.Init(false, false, LogBehaviour.ErrorsOnly);

            // Holds the tween's current value between its getter and setter calls.
            float progress = from;

            return DOTween.To(
                    () => progress,
                    t =>
                    {
                        progress = t;
                        ApplyVisibility(t);
                    },
                    to,
                    Mathf.Max(0.05f, duration))
                .SetEase(ease)
                .SetUpdate(true)
                .SetLink(_transform.gameObject)
                .OnComplete(() =>
                {
                    // Sets the exact end value and clears _tween before the callback, so a
                    // callback that starts a new tween keeps it.
                    ApplyVisibility(to);
                    _tween = null;
                    onComplete?.Invoke();
                });
        }

        private void EnsureReady()
        {
            // On first use, the current local scale becomes the rest scale, or Vector3.one when
            // this object is not scaled.
            if (_transform != null && !_hasRestScale)
                SetRestScale(_scaleTransform ? _transform.localScale : Vector3.one);

            EnsureInstance();
        }

        private void EnsureInstance()
        {
            if (_renderer == null)
                return;

            if (_instance != null)
                return;

            Material source = _renderer.sharedMaterial;

            if (source == null)
                return;

            CaptureShaderRest(source);

            _instance = new Material(source)
            {
                name = source.name + " (Overlay Instance)",
                hideFlags = HideFlags.HideAndDontSave
            };

            _renderer.sharedMaterial = _instance;
        }

        private void CaptureShaderRest(Material source)
        {
            if (source == null)
                return;

            // Fading runs only when the material has an alpha property; emission is captured
            // regardless but is written only alongside it.
            _hasShaderFade = source.HasProperty(SymbolAlphaId) || source.HasProperty(BackgroundAlphaId);

            if (source.HasProperty(BackgroundAlphaId))
                _restBackgroundAlpha = source.GetFloat(BackgroundAlphaId);

            if (source.HasProperty(SymbolAlphaId))
                _restSymbolAlpha = source.GetFloat(SymbolAlphaId);

            if (source.HasProperty(BackgroundEmissionId))
                _restBackgroundEmission = source.GetFloat(BackgroundEmissionId);

            if (source.HasProperty(SymbolEmissionId))
                _restSymbolEmission = source.GetFloat(SymbolEmissionId);
        }

        private void ApplyVisibility(float visibility)
        {
            _visibility = Mathf.Clamp01(visibility);

            if (_scaleTransform && _transform != null && _hasRestScale)
            {
                // Scale follows visibility only while showing or hiding; after SnapHide both flags
                // are false, so the transform goes back to full rest scale with the renderer off.
                // At 0, scale is 4 percent of rest.
                float scale = _shown || _hiding
                    ? Mathf.Lerp(0.04f, 1f, _visibility)
                    : 1f;

                _transform.localScale = _restScale * scale;
            }

            if (_instance == null || !_hasShaderFade)
                return;

            // Alpha drops faster than visibility: at 0.5, symbols get 0.25 and the background
            // 0.125 of their rest values, so the background fades first.
            float symbolVisibility = _visibility * _visibility;
            float backgroundVisibility = symbolVisibility * _visibility;

            _instance.SetFloat(BackgroundAlphaId, _restBackgroundAlpha * backgroundVisibility);
            _instance.SetFloat(SymbolAlphaId, _restSymbolAlpha * symbolVisibility);
            _instance.SetFloat(BackgroundEmissionId, _restBackgroundEmission * backgroundVisibility);
            _instance.SetFloat(SymbolEmissionId, _restSymbolEmission * symbolVisibility);
        }

        private void KillTween()
        {
            if (_tween == null)
                return;

            // Kill(false) stops without completing, so OnComplete, and with it InvokeHidden, does
            // not run.
            _tween.Kill(false);
            _tween = null;
        }

        private void InvokeHidden()
        {
            // Cleared before invoking, so a callback that calls PlayHide again starts a new list.
            Action callback = _onHidden;
            _onHidden = null;
            callback?.Invoke();
        }

        private static Action Concat(Action first, Action second)
        {
            if (first == null)
                return second;

            if (second == null)
                return first;

            return first + second;
        }
    }
}
