// Stand-in for UnityEngine.ParticleSystem: the play state and the main module's settings (nothing is simulated or drawn).
using System;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }

    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            ParticleSystemCurveMode m_Mode;
            float m_ConstantMin, m_ConstantMax;
            public MinMaxCurve(float constant) { m_Mode = ParticleSystemCurveMode.Constant; m_ConstantMin = m_ConstantMax = constant; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>Like Unity's: a handle whose setters write straight into the particle system.</summary>
        public struct MainModule
        {
            readonly ParticleSystem m_PS;
            internal MainModule(ParticleSystem ps) { m_PS = ps; }
            /// <summary>
            /// The duration is stored at any time here; Unity refuses a duration change while the
            /// system is still playing and reports it in the log.
            /// </summary>
            public float duration { get => m_PS.m_Duration; set => m_PS.m_Duration = value; }
            public bool loop { get => m_PS.m_Loop; set => m_PS.m_Loop = value; }
            public bool useUnscaledTime { get => m_PS.m_UseUnscaledTime; set => m_PS.m_UseUnscaledTime = value; }
            public MinMaxCurve startLifetime { get => m_PS.m_StartLifetime; set => m_PS.m_StartLifetime = value; }
        }

        float m_Duration = 5f;
        bool m_Loop = true, m_UseUnscaledTime;
        MinMaxCurve m_StartLifetime = 5f;
        [NonSerialized] bool? m_Started; // null until Play/Stop: then playOnAwake decides
        [NonSerialized] bool m_Paused;

        public MainModule main => new MainModule(this);

        public void Play(bool withChildren) { m_Started = true; m_Paused = false; if (withChildren) ForChildren(p => p.Play(false)); }

        void ForChildren(System.Action<ParticleSystem> action)
        {
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) if (p != this) action(p);
        }
    }
}
