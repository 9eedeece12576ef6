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
        public abstract void SetValue(VolumeParameter parameter);
    }

    [Serializable]
    public class VolumeParameter<T> : VolumeParameter
    {
        [SerializeField] protected T m_Value;

        public VolumeParameter() : this(default, false) { }
        protected VolumeParameter(T value, bool overrideState) { m_Value = value; m_OverrideState = overrideState; }

        public virtual T value { get => m_Value; set => m_Value = value; }
        public void Override(T x) { overrideState = true; value = x; }
        public override void SetValue(VolumeParameter parameter) { if (parameter is VolumeParameter<T> p) m_Value = p.m_Value; }
        public static implicit operator T(VolumeParameter<T> prop) => prop.m_Value;
        public override string ToString() => $"{value} ({overrideState})";
    }

    [Serializable] public class BoolParameter : VolumeParameter<bool> { BoolParameter() { } public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { } }
    [Serializable] public class IntParameter : VolumeParameter<int> { IntParameter() { } public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { } }
    [Serializable] public class FloatParameter : VolumeParameter<float> { FloatParameter() { } public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    [Serializable] public class Vector2Parameter : VolumeParameter<Vector2> { Vector2Parameter() { } public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState) { } }
    [Serializable] public class TextureParameter : VolumeParameter<Texture> { TextureParameter() { } public TextureParameter(Texture value, bool overrideState = false) : base(value, overrideState) { } }

    [Serializable]
    public class ColorParameter : VolumeParameter<Color>
    {
        public bool hdr, showAlpha = true, showEyeDropper = true;
        ColorParameter() { }
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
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

    [Serializable]
    public class ClampedIntParameter : IntParameter
    {
        public int min, max;
        ClampedIntParameter() : base(0) { }
        public ClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override int value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
        public string displayName { get; protected set; } = "";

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
        public void Remove<T>() where T : VolumeComponent => Remove(typeof(T));
        public void Remove(Type type) { components.RemoveAll(c => c != null && c.GetType() == type); isDirty = true; }
        public bool Has<T>() where T : VolumeComponent => Has(typeof(T));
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
        public bool isGlobal = true;
        public float priority;
        public float blendDistance;
        [Range(0f, 1f)] public float weight = 1f;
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
        public bool HasInstantiatedProfile() => m_InternalProfile != null;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public MinFloatParameter clamp = new MinFloatParameter(65472f, 0f);
        public ColorParameter tint = new ColorParameter(Color.white, false, false, true);
        public BoolParameter highQualityFiltering = new BoolParameter(false);
        public bool IsActive() => intensity.value > 0f;
    }

    public sealed class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black, false, false, true);
        public Vector2Parameter center = new Vector2Parameter(new Vector2(0.5f, 0.5f));
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
        public BoolParameter rounded = new BoolParameter(false);
        public bool IsActive() => intensity.value > 0f;
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white, true, false, true);
        public ClampedFloatParameter hueShift = new ClampedFloatParameter(0f, -180f, 180f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
        public bool IsActive() => postExposure.value != 0f || contrast.value != 0f || colorFilter.value != Color.white || hueShift.value != 0f || saturation.value != 0f;
    }

    public sealed class WhiteBalance : VolumeComponent
    {
        public ClampedFloatParameter temperature = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter tint = new ClampedFloatParameter(0f, -100f, 100f);
        public bool IsActive() => temperature.value != 0f || tint.value != 0f;
    }
}
