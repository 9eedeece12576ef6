// Stand-in for URP post-processing: UnityEngine.Rendering Volume, VolumeProfile, VolumeComponent and the
// VolumeParameter types, plus UnityEngine.Rendering.Universal Bloom, Vignette, ColorAdjustments, WhiteBalance
// (plain holders of the values the game sets).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    [Serializable]
    public abstract class VolumeParameter
    {
        [SerializeField] protected bool m_OverrideState;
        public virtual bool overrideState { get => m_OverrideState; set => m_OverrideState = value; }
    }

    [Serializable]
    public class VolumeParameter<T> : VolumeParameter
    {
        [SerializeField] protected T m_Value;

        public VolumeParameter() : this(default, false) { }
        protected VolumeParameter(T value, bool overrideState) { m_Value = value; m_OverrideState = overrideState; }

        public virtual T value { get => m_Value; set => m_Value = value; }
        public void Override(T x) { overrideState = true; value = x; }
        public override string ToString() => $"{value} ({overrideState})";
    }

    [Serializable] public class FloatParameter : VolumeParameter<float> { FloatParameter() { } public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }

    [Serializable]
    public class ColorParameter : VolumeParameter<Color>
    {
        public bool hdr, showAlpha = true, showEyeDropper = true;
        ColorParameter() { }
        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState)
        { this.hdr = hdr; this.showAlpha = showAlpha; this.showEyeDropper = showEyeDropper; }
    }

    [Serializable]
    public class MinFloatParameter : FloatParameter
    {
        public float min;
        MinFloatParameter() : base(0f) { }
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }

    [Serializable]
    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        ClampedFloatParameter() : base(0f) { }
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class VolumeComponent : ScriptableObject
    {
        /// <summary>The VolumeParameter fields of this component, in declaration order.</summary>
        public IReadOnlyList<VolumeParameter> parameters
        {
            get
            {
                var list = new List<VolumeParameter>();
                foreach (FieldInfo f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType) && f.GetValue(this) is VolumeParameter p) list.Add(p);
                return list;
            }
        }
        public void SetAllOverridesTo(bool state) { foreach (VolumeParameter p in parameters) p.overrideState = state; }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public bool isDirty = true;

        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);
        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
            var c = (VolumeComponent)CreateInstance(type);
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            isDirty = true;
            return c;
        }
        public bool Has(Type type) => components.Exists(c => c != null && c.GetType() == type);
        public bool TryGet<T>(out T component) where T : VolumeComponent => TryGet(typeof(T), out component);
        public bool TryGet<T>(Type type, out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent c in components)
                if (c != null && c.GetType() == type) { component = (T)c; return true; }
            component = null;
            return false;
        }
    }

    public class Volume : MonoBehaviour
    {
        public VolumeProfile sharedProfile;
        [NonSerialized] VolumeProfile m_InternalProfile;

        /// <summary>Like Unity: the first read makes this volume its own copy of sharedProfile.</summary>
        public VolumeProfile profile
        {
            get
            {
                if (m_InternalProfile == null)
                {
                    m_InternalProfile = ScriptableObject.CreateInstance<VolumeProfile>();
                    if (sharedProfile != null)
                    {
                        m_InternalProfile.name = sharedProfile.name;
                        foreach (VolumeComponent c in sharedProfile.components)
                            if (c != null) m_InternalProfile.components.Add(Instantiate(c));
                    }
                }
                return m_InternalProfile;
            }
            set => m_InternalProfile = value;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white, true, false, true);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class WhiteBalance : VolumeComponent
    {
        public ClampedFloatParameter temperature = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter tint = new ClampedFloatParameter(0f, -100f, 100f);
    }
}
