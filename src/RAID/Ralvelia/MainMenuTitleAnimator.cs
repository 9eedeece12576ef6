/*
 * Fades and grows the title in, then gives it a slow sine "breath" on scale while idle.
 * EnsureReady captures the base scale and a CanvasGroup once. PlayCinematicIntro starts a tween
 * keyed by _introTarget and sets _introPlaying, so Update leaves the scale to the tween until it
 * completes. OnDisable kills that tween and restores full alpha and base scale, so disabling
 * mid-intro still leaves the title fully visible.
 */
using RAID.Ralvelia.Tweening;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Заголовок главного меню: «кинематографичное» появление после заставки и лёгкое дыхание
    /// масштаба в простое. BootSplashSequence выключает компонент на время заставки.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MainMenuTitleAnimator : MonoBehaviour
    {
        /// <summary>
        /// Fraction of the base scale: 0.015 makes the title swing between 0.985x and 1.015x.
        /// </summary>
        [SerializeField] private float _breathAmplitude = 0.015f;
        /// <summary>
        /// Length of one full breath cycle; zero or less turns breathing off in Update.
        /// </summary>
        [SerializeField] private float _breathSeconds = 6f;

        private CanvasGroup _group;
        private Vector3 _baseScale = Vector3.one;
        private float _breathTime;
        private bool _introPlaying;
        /// <summary>
        /// A private key object, so Kill stops only this component's intro tween.
        /// </summary>
        private readonly object _introTarget = new object();

        public void EnsureReady()
        {
            if (_group != null)
                return;

            // Captured only on the first call; later scale changes are not read back as the base.
            _baseScale = transform.localScale;
            _group = GetComponent<CanvasGroup>();
            if (_group == null)
                _group = gameObject.AddComponent<CanvasGroup>();
        }

        /// <summary>
        /// Заголовок проявляется из прозрачности, слегка увеличиваясь до базового масштаба.
        /// </summary>
        public void PlayCinematicIntro(float seconds)
        {
            EnsureReady();
            // The running intro is killed first so two tweens never write alpha and scale at once.
            DOTween.Kill(_introTarget, false);
            _introPlaying = true;
            // Breathing restarts at phase zero, where sin is 0 and k is 1, so the scale goes on
            // from exactly base after the intro.
            _breathTime = 0f;
            _group.alpha = 0f;
            transform.localScale = _baseScale * 0.92f;

            DOTween.To(t =>
            {
                _group.alpha = t;
                transform.localScale = _baseScale * Mathf.LerpUnclamped(0.92f, 1f, t);
            }, Mathf.Max(0.01f, seconds), Ease.OutCubic, _introTarget).OnComplete(() => _introPlaying = false);
        }

        private void Awake()
        {
            EnsureReady();
        }

        private void OnDisable()
        {
            DOTween.Kill(_introTarget, false);
            _introPlaying = false;
            transform.localScale = _baseScale;
            if (_group != null)
                _group.alpha = 1f;
        }

        private void Update()
        {
            if (_introPlaying || _breathSeconds <= 0f)
                return;

            // Unscaled time keeps the title breathing while Time.timeScale is 0.
            _breathTime += Time.unscaledDeltaTime;
            // With 6 s per cycle, at 1.5 s the sine is 1 and k is 1.015.
            float k = 1f + _breathAmplitude * Mathf.Sin(_breathTime / _breathSeconds * Mathf.PI * 2f);
            transform.localScale = _baseScale * k;
        }
    }
}
