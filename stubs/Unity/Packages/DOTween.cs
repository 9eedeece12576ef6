// Stand-in for the DOTween package (DG.Tweening): tweens and sequences that really run over time on the player loop.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
}

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum Ease
    {
        Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic,
        InQuart, OutQuart, InOutQuart, InQuint, OutQuint, InOutQuint, InExpo, OutExpo, InOutExpo,
        InCirc, OutCirc, InOutCirc, InElastic, OutElastic, InOutElastic, InBack, OutBack, InOutBack,
        InBounce, OutBounce, InOutBounce, Flash, InFlash, OutFlash, InOutFlash, INTERNAL_Zero, INTERNAL_Custom
    }

    public enum LogBehaviour { Default, Verbose, ErrorsOnly }

    public enum LinkBehaviour
    {
        PauseOnDisable, PauseOnDisablePlayOnEnable, PauseOnDisableRestartOnEnable, PlayOnEnable, RestartOnEnable,
        KillOnDisable, KillOnDestroy, CompleteOnDisable, CompleteAndKillOnDisable, RewindOnDisable, RewindAndKillOnDisable
    }

    public interface IDOTweenInit { }

    /// <summary>A tween or a sequence. Runs from the moment it is created; killed when done (autoKill).</summary>
    public abstract class Tween
    {
        public object target;
        internal float m_Duration, m_Elapsed;
        internal Ease m_Ease = Ease.OutQuad;
        internal bool m_Unscaled, m_Active = true, m_Started, m_Completed;
        internal GameObject m_Link;
        internal LinkBehaviour m_LinkBehaviour;
        internal TweenCallback m_OnComplete;
        internal Sequence m_Parent;

        internal abstract void Startup();
        internal abstract void Apply(float elapsed);

        /// <summary>Moves to <paramref name="elapsed"/> seconds; completes (and fires OnComplete) at the end.</summary>
        internal void Goto(float elapsed)
        {
            if (m_Completed) return;
            if (!m_Started) { m_Started = true; Startup(); }
            m_Elapsed = Math.Min(elapsed, m_Duration);
            Apply(m_Elapsed);
            if (m_Elapsed >= m_Duration) { m_Completed = true; m_OnComplete?.Invoke(); }
        }

        internal float Eased(float elapsed) => EaseFunctions.Evaluate(m_Ease, m_Duration <= 0f ? 1f : elapsed / m_Duration);
    }

    public abstract class Tweener : Tween { }

    sealed class ValueTweener<T> : Tweener
    {
        readonly DOGetter<T> m_Getter;
        readonly DOSetter<T> m_Setter;
        readonly T m_End;
        readonly Func<T, T, float, T> m_Lerp;
        T m_Start;

        internal ValueTweener(DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration, Func<T, T, float, T> lerp)
        {
            m_Getter = getter; m_Setter = setter; m_End = endValue; m_Duration = Math.Max(0f, duration); m_Lerp = lerp;
        }

        internal override void Startup() => m_Start = m_Getter();
        internal override void Apply(float elapsed)
        {
            if (target is Object o && !o) return;
            m_Setter(m_Lerp(m_Start, m_End, Eased(elapsed)));
        }
    }

    /// <summary>Tweens placed on a timeline; the sequence itself is linear unless eased.</summary>
    public sealed class Sequence : Tween
    {
        internal readonly List<(Tween tween, float at)> m_Items = new List<(Tween, float)>();
        internal float m_LastAppendAt;

        internal Sequence() { m_Ease = Ease.Linear; }

        internal void Add(Tween t, float at)
        {
            if (t == null || t.m_Parent != null) return;
            TweenManager.Remove(t);
            t.m_Parent = this;
            m_Items.Add((t, at));
            m_Duration = Math.Max(m_Duration, at + t.m_Duration);
        }

        internal override void Startup() { }
        internal override void Apply(float elapsed)
        {
            float time = m_Duration <= 0f ? elapsed : Eased(elapsed) * m_Duration;
            foreach ((Tween t, float at) in m_Items.ToArray())
                if (time >= at && t.m_Active && !(t.target is Object o && !o)) t.Goto(time - at);
        }
    }

    /// <summary>Advances the running tweens once per frame, after LateUpdate, by (unscaled) delta time.</summary>
    static class TweenManager
    {
        static readonly List<Tween> s_Tweens = new List<Tween>();
        static int s_LastFrame;

        internal static T Add<T>(T t) where T : Tween
        {
            if (Time.frameCount < s_LastFrame) s_Tweens.Clear(); // EngineLoop.Reset happened: a new session
            EngineLoop.FrameEnded -= Update;
            EngineLoop.FrameEnded += Update;
            s_Tweens.Add(t);
            return t;
        }

        internal static void Remove(Tween t) => s_Tweens.Remove(t);

        internal static int KillByTarget(object target, bool complete)
        {
            int n = 0;
            foreach (Tween t in s_Tweens.ToArray())
                if (t.m_Active && ReferenceEquals(t.target, target)) { Kill(t, complete); n++; }
            return n;
        }

        internal static void Kill(Tween t, bool complete)
        {
            if (!t.m_Active || t.m_Parent != null) return;
            if (complete) t.Goto(t.m_Duration);
            t.m_Active = false;
            s_Tweens.Remove(t);
        }

        static void Update()
        {
            s_LastFrame = Time.frameCount;
            foreach (Tween t in s_Tweens.ToArray())
            {
                if (!t.m_Active) continue;
                if (t.target is Object o && !o) { Kill(t, false); continue; }
                if ((object)t.m_Link != null)
                {
                    if (!t.m_Link) { Kill(t, false); continue; }
                    if (!t.m_Link.activeInHierarchy)
                    {
                        switch (t.m_LinkBehaviour)
                        {
                            case LinkBehaviour.KillOnDestroy: break;
                            // RewindOnDisable and RewindAndKillOnDisable both kill the tween
                            // without putting its values back to the start. DOTween rewinds on
                            // disable, and for RewindOnDisable it does not kill.
                            case LinkBehaviour.KillOnDisable: case LinkBehaviour.RewindAndKillOnDisable: case LinkBehaviour.RewindOnDisable: Kill(t, false); continue;
                            case LinkBehaviour.CompleteOnDisable: case LinkBehaviour.CompleteAndKillOnDisable: Kill(t, true); continue;
                            // RestartOnEnable and PauseOnDisableRestartOnEnable pick up again from
                            // the elapsed time once the object is active. DOTween restarts them
                            // from the beginning.
                            default: continue; // paused while disabled
                        }
                    }
                }
                // Tweens advance on FrameEnded, whereas DOTween by default advances them during
                // Update.
                t.Goto(t.m_Elapsed + (t.m_Unscaled ? Time.unscaledDeltaTime : Time.deltaTime));
                if (t.m_Completed) Kill(t, false);
            }
        }
    }

    public static class DOTween
    {
        public static Ease defaultEaseType = Ease.OutQuad;

        /// <summary>
        /// The arguments are ignored and null is returned. DOTween's Init applies the given
        /// settings and returns a settings object.
        /// </summary>
        public static IDOTweenInit Init(bool? recycleAllByDefault = null, bool? useSafeMode = null, LogBehaviour? logBehaviour = null) => null;

        public static Sequence Sequence() => TweenManager.Add(new Sequence());

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration) =>
            TweenManager.Add(new ValueTweener<float>(getter, setter, endValue, duration, Mathf.LerpUnclamped) { m_Ease = defaultEaseType });

        /// <summary>
        /// Only tweens whose target is this exact object are killed. DOTween.Kill also matches
        /// tweens by id. Tweens made by To have no target here, so only the tween itself can kill
        /// them.
        /// </summary>
        public static int Kill(object targetOrId, bool complete = false) => TweenManager.KillByTarget(targetOrId, complete);

        internal static Tweener Make<T>(object target, DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration, Func<T, T, float, T> lerp) =>
            TweenManager.Add(new ValueTweener<T>(getter, setter, endValue, duration, lerp) { target = target, m_Ease = defaultEaseType });
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { if (t != null) t.m_Ease = ease; return t; }
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { if (t != null) t.m_Unscaled = isIndependentUpdate; return t; }
        public static T SetLink<T>(this T t, GameObject gameObject) where T : Tween => SetLink(t, gameObject, LinkBehaviour.KillOnDestroy);
        public static T SetLink<T>(this T t, GameObject gameObject, LinkBehaviour behaviour) where T : Tween
        {
            if (t != null) { t.m_Link = gameObject; t.m_LinkBehaviour = behaviour; }
            return t;
        }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { if (t != null) t.m_OnComplete = action; return t; }

        public static Sequence Join(this Sequence s, Tween t) { s.Add(t, s.m_LastAppendAt); return s; }
    }

    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false) { if (t != null) TweenManager.Kill(t, complete); }
        public static bool IsActive(this Tween t) => t != null && t.m_Active;
    }

    public static class ShortcutExtensions
    {
        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);

        /// <summary>
        /// The snapping flag is ignored, while DOTween rounds the values to whole numbers when it
        /// is true.
        /// </summary>
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            DOTween.Make(target, () => target.position, v => target.position = v, endValue, duration, Vector3.LerpUnclamped);

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration) =>
            DOTween.Make(target, () => target.localScale, v => target.localScale = v, endValue, duration, Vector3.LerpUnclamped);
    }

    public static class DOTweenModuleUI
    {
        /// <summary>
        /// The snapping flag is ignored here, unlike DOTween.
        /// </summary>
        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false) =>
            DOTween.Make(target, () => target.anchoredPosition, v => target.anchoredPosition = v, endValue, duration, Vector2.LerpUnclamped);
    }

    /// <summary>Robert Penner's easing equations as DOTween uses them (overshoot 1.70158).</summary>
    static class EaseFunctions
    {
        const float Pi = (float)Math.PI, HalfPi = Pi / 2f, Back = 1.70158f;

        internal static float Evaluate(Ease ease, float t)
        {
            t = Mathf.Clamp01(t);
            switch (ease)
            {
                case Ease.Unset: return Evaluate(DOTween.defaultEaseType == Ease.Unset ? Ease.OutQuad : DOTween.defaultEaseType, t);
                case Ease.InSine: return 1f - Mathf.Cos(t * HalfPi);
                case Ease.OutSine: return Mathf.Sin(t * HalfPi);
                case Ease.InOutSine: return -0.5f * (Mathf.Cos(Pi * t) - 1f);
                case Ease.InQuad: return t * t;
                case Ease.OutQuad: return -t * (t - 2f);
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : -1f + (4f - 2f * t) * t;
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: { float u = t - 1f; return u * u * u + 1f; }
                case Ease.InOutCubic: return t < 0.5f ? 4f * t * t * t : 1f + 4f * (t - 1f) * (t - 1f) * (t - 1f);
                case Ease.InQuart: return t * t * t * t;
                case Ease.OutQuart: { float u = t - 1f; return 1f - u * u * u * u; }
                case Ease.InOutQuart: return t < 0.5f ? 8f * t * t * t * t : 1f - 8f * (t - 1f) * (t - 1f) * (t - 1f) * (t - 1f);
                case Ease.InQuint: return t * t * t * t * t;
                case Ease.OutQuint: { float u = t - 1f; return 1f + u * u * u * u * u; }
                case Ease.InOutQuint: return t < 0.5f ? 16f * t * t * t * t * t : 1f + 16f * (t - 1f) * (t - 1f) * (t - 1f) * (t - 1f) * (t - 1f);
                case Ease.InExpo: return t == 0f ? 0f : Mathf.Pow(2f, 10f * (t - 1f));
                case Ease.OutExpo: return t == 1f ? 1f : 1f - Mathf.Pow(2f, -10f * t);
                case Ease.InOutExpo:
                    if (t == 0f || t == 1f) return t;
                    return t < 0.5f ? 0.5f * Mathf.Pow(2f, 20f * t - 10f) : 1f - 0.5f * Mathf.Pow(2f, -20f * t + 10f);
                case Ease.InCirc: return 1f - Mathf.Sqrt(1f - t * t);
                case Ease.OutCirc: return Mathf.Sqrt(1f - (t - 1f) * (t - 1f));
                case Ease.InOutCirc: return t < 0.5f ? 0.5f * (1f - Mathf.Sqrt(1f - 4f * t * t)) : 0.5f * (Mathf.Sqrt(1f - (2f * t - 2f) * (2f * t - 2f)) + 1f);
                case Ease.InElastic: return t == 0f || t == 1f ? t : -Mathf.Pow(2f, 10f * (t - 1f)) * Mathf.Sin((t - 1.075f) * 2f * Pi / 0.3f);
                case Ease.OutElastic: return t == 0f || t == 1f ? t : Mathf.Pow(2f, -10f * t) * Mathf.Sin((t - 0.075f) * 2f * Pi / 0.3f) + 1f;
                case Ease.InOutElastic: return t < 0.5f ? 0.5f * Evaluate(Ease.InElastic, 2f * t) : 0.5f + 0.5f * Evaluate(Ease.OutElastic, 2f * t - 1f);
                case Ease.InBack: return t * t * ((Back + 1f) * t - Back);
                case Ease.OutBack: { float u = t - 1f; return u * u * ((Back + 1f) * u + Back) + 1f; }
                case Ease.InOutBack:
                {
                    const float s = Back * 1.525f;
                    float u = t * 2f;
                    if (u < 1f) return 0.5f * (u * u * ((s + 1f) * u - s));
                    u -= 2f;
                    return 0.5f * (u * u * ((s + 1f) * u + s) + 2f);
                }
                case Ease.InBounce: return 1f - Evaluate(Ease.OutBounce, 1f - t);
                case Ease.OutBounce:
                    if (t < 1f / 2.75f) return 7.5625f * t * t;
                    if (t < 2f / 2.75f) { t -= 1.5f / 2.75f; return 7.5625f * t * t + 0.75f; }
                    if (t < 2.5f / 2.75f) { t -= 2.25f / 2.75f; return 7.5625f * t * t + 0.9375f; }
                    t -= 2.625f / 2.75f; return 7.5625f * t * t + 0.984375f;
                case Ease.InOutBounce: return t < 0.5f ? 0.5f * Evaluate(Ease.InBounce, 2f * t) : 0.5f + 0.5f * Evaluate(Ease.OutBounce, 2f * t - 1f);
                // Flash, InFlash, OutFlash and InOutFlash fall through to linear here. DOTween
                // makes the value flash back and forth with them.
                default: return t; // Linear, Flash variants, INTERNAL_*
            }
        }
    }
}
