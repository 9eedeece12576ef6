// Stand-in for UnityEngine.Shader, Material, MaterialPropertyBlock and MaterialGlobalIlluminationFlags:
// property values are kept by Shader.PropertyToID id (so name and id address the same slot); nothing renders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        /// <summary>Placeholder (also what Resources.Load gives); every placeholder shader declares every property.</summary>
        public Shader() { name = ""; }

        public static int PropertyToID(string name)
        {
            name ??= "";
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = 1000 + s_Ids.Count;
                return id;
            }
        }

        /// <summary>A placeholder shader with that name (the same instance on every call).</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_Shaders.TryGetValue(name, out Shader s) || !s) s_Shaders[name] = s = new Shader { name = name };
            return s;
        }

        public bool isSupported => true;
        public int renderQueue { get; set; } = 2000;
    }

    /// <summary>Property storage shared by Material and MaterialPropertyBlock (lists, so Instantiate can copy it).</summary>
    [Serializable]
    internal sealed class PropertyStore
    {
        public List<int> ids = new List<int>();
        public List<object> values = new List<object>();

        public void Set(int id, object value)
        {
            int i = ids.IndexOf(id);
            if (i >= 0) values[i] = value; else { ids.Add(id); values.Add(value); }
        }
        public bool TryGet<T>(int id, out T value)
        {
            int i = ids.IndexOf(id);
            if (i >= 0 && values[i] is T t) { value = t; return true; }
            value = default;
            return false;
        }
        public bool Has(int id) => ids.Contains(id);
        public void Clear() { ids.Clear(); values.Clear(); }
        public void CopyFrom(PropertyStore other) { ids = new List<int>(other.ids); values = new List<object>(other.values); }
        public T Get<T>(int id, T fallback = default) => TryGet(id, out T v) ? v : fallback;
        public Vector4 GetVector(int id) => TryGet(id, out Vector4 v) ? v : TryGet(id, out Color c) ? (Vector4)c : Vector4.zero;
        public Color GetColor(int id) => TryGet(id, out Color c) ? c : TryGet(id, out Vector4 v) ? (Color)v : new Color(0f, 0f, 0f, 0f);
        public float GetFloat(int id) => TryGet(id, out float f) ? f : TryGet(id, out int i) ? i : 0f;
        public int GetInt(int id) => TryGet(id, out int i) ? i : TryGet(id, out float f) ? (int)f : 0;
    }

    public class Material : Object
    {
        static readonly int s_Color = Shader.PropertyToID("_Color");
        static readonly int s_MainTex = Shader.PropertyToID("_MainTex");

        Shader m_Shader;
        int m_RenderQueue = -1;
        internal PropertyStore m_Props = new PropertyStore();
        List<string> m_Keywords = new List<string>();

        /// <summary>Placeholder material (what Resources.Load gives): a placeholder Lit shader.</summary>
        public Material() : this(Shader.Find("Universal Render Pipeline/Lit")) { }
        public Material(Shader shader) { m_Shader = shader; name = ""; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public Color color { get => GetColor(s_Color); set => SetColor(s_Color, value); }
        public Texture mainTexture { get => GetTexture(s_MainTex); set => SetTexture(s_MainTex, value); }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : m_Shader != null ? m_Shader.renderQueue : 2000; set => m_RenderQueue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public int passCount => 1;
        public string[] shaderKeywords { get => m_Keywords.ToArray(); set => m_Keywords = new List<string>(value ?? Array.Empty<string>()); }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) throw new ArgumentNullException(nameof(mat));
            m_Shader = mat.m_Shader;
            m_RenderQueue = mat.m_RenderQueue;
            m_Props.CopyFrom(mat.m_Props);
            m_Keywords = new List<string>(mat.m_Keywords);
            globalIlluminationFlags = mat.globalIlluminationFlags;
            enableInstancing = mat.enableInstancing;
            mainTextureOffset = mat.mainTextureOffset;
            mainTextureScale = mat.mainTextureScale;
        }

        // A material "has" a property it holds a value for, or any property when it has a (placeholder) shader.
        public bool HasProperty(int nameID) => m_Shader != null || m_Props.Has(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasColor(int nameID) => HasProperty(nameID);
        public bool HasColor(string name) => HasProperty(name);
        public bool HasFloat(int nameID) => HasProperty(nameID);
        public bool HasFloat(string name) => HasProperty(name);
        public bool HasInt(int nameID) => HasProperty(nameID);
        public bool HasInt(string name) => HasProperty(name);
        public bool HasInteger(int nameID) => HasProperty(nameID);
        public bool HasInteger(string name) => HasProperty(name);
        public bool HasVector(int nameID) => HasProperty(nameID);
        public bool HasVector(string name) => HasProperty(name);
        public bool HasTexture(int nameID) => HasProperty(nameID);
        public bool HasTexture(string name) => HasProperty(name);

        public void SetColor(int nameID, Color value) => m_Props.Set(nameID, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => m_Props.GetColor(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => m_Props.Set(nameID, value);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => m_Props.GetFloat(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetInt(int nameID, int value) => m_Props.Set(nameID, (float)value);
        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public int GetInt(int nameID) => (int)m_Props.GetFloat(nameID);
        public int GetInt(string name) => GetInt(Shader.PropertyToID(name));
        public void SetInteger(int nameID, int value) => m_Props.Set(nameID, value);
        public void SetInteger(string name, int value) => SetInteger(Shader.PropertyToID(name), value);
        public int GetInteger(int nameID) => m_Props.GetInt(nameID);
        public int GetInteger(string name) => GetInteger(Shader.PropertyToID(name));
        public void SetVector(int nameID, Vector4 value) => m_Props.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int nameID) => m_Props.GetVector(nameID);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => m_Props.Set(nameID, value);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => m_Props.TryGet(nameID, out Texture t) ? t : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public void SetKeyword(string keyword, bool value) { if (value) EnableKeyword(keyword); else DisableKeyword(keyword); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertyStore m_Props = new PropertyStore();

        public bool isEmpty => m_Props.ids.Count == 0;
        public void Clear() => m_Props.Clear();
        public bool HasProperty(int nameID) => m_Props.Has(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => m_Props.Set(nameID, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => m_Props.GetColor(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => m_Props.Set(nameID, value);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => m_Props.GetFloat(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetInt(int nameID, int value) => m_Props.Set(nameID, (float)value);
        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public int GetInt(int nameID) => (int)m_Props.GetFloat(nameID);
        public int GetInt(string name) => GetInt(Shader.PropertyToID(name));
        public void SetVector(int nameID, Vector4 value) => m_Props.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int nameID) => m_Props.GetVector(nameID);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => m_Props.Set(nameID, value);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => m_Props.TryGet(nameID, out Texture t) ? t : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
    }
}
