/*
 * Runs a small tween system: DOTween.To builds a Tween that registers itself in a static list, and
 * DOTween.Tick advances every listed tween by an unscaled delta supplied by its caller. Each tick
 * eases a 0..1 progress value and passes it to the tween's setter, which writes the animated
 * property. A finished or killed tween leaves the list either at once or on its next tick. Tweens
 * are grouped by a target object so DOTween.Kill can stop them together, and ShortcutExtensions
 * wrap To for Transform position, rotation and scale.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RAID.Ralvelia.Tweening
{
    public static class DOTween
    {
        private static readonly List<Tween> Active = new List<Tween>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Active.Clear();
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries still to be visited. With complete
        /// true each match jumps to its end value and fires OnComplete; otherwise it just stops.
        /// </summary>
        public static void Kill(object target, bool complete = false)
        {
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                Tween tween = Active[i];
                // Targets are matched by reference.
                if (tween == null || tween.Target != target)
                    continue;

                if (complete)
                    tween.CompleteImmediate();
                else
                    tween.KillImmediate();

                Active.RemoveAt(i);
            }
        }

        public static Tween To(Action<float> setter, float duration, Ease ease = Ease.InOutSine, object target = null)
        {
            TweenRunner.Get();
            // Without an explicit target the setter delegate itself becomes the key, so such a
            // tween can only be killed through the tween itself or by passing that same delegate.
            return new Tween(target ?? setter, duration, ease, setter);
        }

        internal static void Register(Tween tween)
        {
            Active.Add(tween);
        }

        internal static void Unregister(Tween tween)
        {
            Active.Remove(tween);
        }

        internal static void Tick(float unscaledDeltaTime)
        {
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                // A tween's Tick or its OnComplete callback can remove entries, so the index may
                // already be past the end of the shrunken list. Tweens created during the loop are
                // appended beyond the starting index and first advance on the next call.
                if (i >= Active.Count)
                    continue;

                Tween tween = Active[i];
                if (tween == null)
                {
                    Active.RemoveAt(i);
                    continue;
                }

                tween.Tick(unscaledDeltaTime);
            }
        }
    }

    /// <summary>
    /// One running animation. Its configuration methods return the same instance so calls can be
    /// chained after To.
    /// </summary>
    public sealed class Tween
    {
        private readonly Action<float> _setter;
        private float _duration;
        private Ease _ease;
        private Action _onComplete;
        private float _elapsed;
        private bool _killed;
        private bool _started;

        internal object Target { get; }

        internal Tween(object target, float duration, Ease ease, Action<float> setter)
        {
            Target = target;
            // The floor keeps _elapsed / _duration finite; a duration of 0 becomes 0.0001 and
            // finishes on the first tick with a delta of at least that.
            _duration = Mathf.Max(0.0001f, duration);
            _ease = ease;
            _setter = setter;
            DOTween.Register(this);
        }

        public Tween SetEase(Ease ease)
        {
            _ease = ease;
            return this;
        }

        public Tween SetDuration(float duration)
        {
            _duration = Mathf.Max(0.0001f, duration);
            return this;
        }

        public Tween OnComplete(Action callback)
        {
            _onComplete = callback;
            return this;
        }

        /// <summary>
        /// Unlike KillImmediate, this also leaves the active list straight away instead of on the
        /// next tick.
        /// </summary>
        public void Kill()
        {
            KillImmediate();
            DOTween.Unregister(this);
        }

        internal void KillImmediate()
        {
            _killed = true;
        }

        internal void CompleteImmediate()
        {
            if (_killed)
                return;

            // Writes the end value before the callback so OnComplete sees the finished state.
            _setter(1f);
            _killed = true;
            _onComplete?.Invoke();
        }

        internal void Tick(float unscaledDeltaTime)
        {
            // A tween killed through KillImmediate is dropped here on its next tick.
            if (_killed)
            {
                DOTween.Unregister(this);
                return;
            }

            // The first tick writes the start value 0 before applying this frame's progress.
            if (!_started)
            {
                _started = true;
                _setter(0f);
            }

            // Negative deltas are ignored, so progress never runs backwards.
            _elapsed += Mathf.Max(0f, unscaledDeltaTime);
            float normalized = Mathf.Clamp01(_elapsed / _duration);
            _setter(Evaluate(_ease, normalized));

            // Example: duration 0.5 with ticks of 0.2 gives normalized 0.4, 0.8 and then a clamped
            // 1; on the third tick the setter gets 1, the tween unregisters, and then OnComplete
            // runs.
            if (_elapsed >= _duration)
            {
                _setter(1f);
                _killed = true;
                DOTween.Unregister(this);
                _onComplete?.Invoke();
            }
        }

        /// <summary>
        /// Maps progress t in 0..1 to eased progress, falling back to linear for unlisted values.
        /// Example: InOutSine at t = 0.5 gives -(cos(π/2) - 1) * 0.5 = 0.5.
        /// </summary>
        private static float Evaluate(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.Linear:
                    return t;
                case Ease.InOutSine:
                    return -(Mathf.Cos(Mathf.PI * t) - 1f) * 0.5f;
                case Ease.InOutQuad:
                    return t < 0.5f ? 2f * t * t : 1f - Mathf.Pow(-2f * t + 2f, 2f) * 0.5f;
                case Ease.OutCubic:
                    return 1f - Mathf.Pow(1f - t, 3f);
                case Ease.InCubic:
                    return t * t * t;
                case Ease.OutQuint:
                    return 1f - Mathf.Pow(1f - t, 5f);
                case Ease.OutBack:
                    // OutBack overshoots past 1 before settling: at t = 0.8 it gives about 1 -
                    // 0.0216 + 0.0681 = 1.0465. The shortcuts' unclamped lerps let that overshoot
                    // show.
                    float c1 = 1.70158f;
                    float c3 = c1 + 1f;
                    return 1f + c3 * Mathf.Pow(t - 1f, 3f) + c1 * Mathf.Pow(t - 1f, 2f);
                default:
                    return t;
            }
        }
    }

    public static class ShortcutExtensions
    {
        public static Tween DOMove(this Transform target, Vector3 endValue, float duration)
        {
            // The start value is captured when the call is made, so motion begins from wherever
            // the transform is then. The null check in the setter skips writes once the Transform
            // has been destroyed.
            Vector3 start = target.position;
            return DOTween.To(t =>
            {
                if (target != null)
                    target.position = Vector3.LerpUnclamped(start, endValue, t);
            }, duration, Ease.InOutSine, target);
        }

        public static Tween DORotateQuaternion(this Transform target, Quaternion endValue, float duration)
        {
            Quaternion start = target.rotation;
            return DOTween.To(t =>
            {
                if (target != null)
                    target.rotation = Quaternion.SlerpUnclamped(start, endValue, t);
            }, duration, Ease.InOutSine, target);
        }

        public static Tween DOScale(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 start = target.localScale;
            return DOTween.To(t =>
            {
                if (target != null)
                    target.localScale = Vector3.LerpUnclamped(start, endValue, t);
            }, duration, Ease.OutCubic, target);
        }

        public static Tween DOScale(this Transform target, float endValue, float duration)
        {
            return DOScale(target, Vector3.one * endValue, duration);
        }

        /// <summary>
        /// Eased progress drives sin(t·π), which rises 0 → 1 → 0, so the scale swells by up to
        /// punch and comes back; OnComplete then restores the exact base scale.
        /// </summary>
        public static Tween DOPunchScale(this Transform target, Vector3 punch, float duration)
        {
            Vector3 baseScale = target.localScale;
            return DOTween.To(t =>
            {
                if (target == null)
                    return;

                float wave = Mathf.Sin(t * Mathf.PI);
                target.localScale = baseScale + punch * wave;
            }, duration, Ease.OutCubic, target).OnComplete(() =>
            {
                if (target != null)
                    target.localScale = baseScale;
            });
        }
    }
}
