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
            public MinMaxCurve(float min, float max) { m_Mode = ParticleSystemCurveMode.TwoConstants; m_ConstantMin = min; m_ConstantMax = max; }
            public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
            public float constant { get => m_ConstantMax; set => m_ConstantMin = m_ConstantMax = value; }
            public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>Like Unity's: a handle whose setters write straight into the particle system.</summary>
        public struct MainModule
        {
            readonly ParticleSystem m_PS;
            internal MainModule(ParticleSystem ps) { m_PS = ps; }
            public float duration { get => m_PS.m_Duration; set => m_PS.m_Duration = value; }
            public bool loop { get => m_PS.m_Loop; set => m_PS.m_Loop = value; }
            public bool playOnAwake { get => m_PS.m_PlayOnAwake; set => m_PS.m_PlayOnAwake = value; }
            public bool useUnscaledTime { get => m_PS.m_UseUnscaledTime; set => m_PS.m_UseUnscaledTime = value; }
            public MinMaxCurve startLifetime { get => m_PS.m_StartLifetime; set => m_PS.m_StartLifetime = value; }
            public MinMaxCurve startDelay { get => m_PS.m_StartDelay; set => m_PS.m_StartDelay = value; }
            public float simulationSpeed { get => m_PS.m_SimulationSpeed; set => m_PS.m_SimulationSpeed = value; }
        }

        float m_Duration = 5f, m_SimulationSpeed = 1f;
        bool m_Loop = true, m_PlayOnAwake = true, m_UseUnscaledTime;
        MinMaxCurve m_StartLifetime = 5f, m_StartDelay = 0f;
        [NonSerialized] bool? m_Started; // null until Play/Stop: then playOnAwake decides
        [NonSerialized] bool m_Paused;
        bool m_Playing => m_Started ?? m_PlayOnAwake;

        public MainModule main => new MainModule(this);

        public bool isPlaying => m_Playing && !m_Paused;
        public bool isPaused => m_Paused;
        public bool isStopped => !m_Playing;
        public bool isEmitting => isPlaying;
        public int particleCount => 0;
        [field: NonSerialized] public float time { get; set; }

        public void Play() => Play(true);
        public void Play(bool withChildren) { m_Started = true; m_Paused = false; if (withChildren) ForChildren(p => p.Play(false)); }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren) { m_Started = false; m_Paused = false; time = 0f; if (withChildren) ForChildren(p => p.Stop(false)); }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { m_Paused = true; if (withChildren) ForChildren(p => p.Pause(false)); }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { }
        public void Emit(int count) { }

        void ForChildren(System.Action<ParticleSystem> action)
        {
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) if (p != this) action(p);
        }
    }
}
