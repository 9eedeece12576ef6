// Stand-in for UnityEngine.Shader, Material and MaterialGlobalIlluminationFlags:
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
            // Here any non-empty name gives a placeholder shader, and it is kept and reused for
            // that name; Unity's Shader.Find returns null for a shader it cannot find.
            if (!s_Shaders.TryGetValue(name, out Shader s) || !s) s_Shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    /// <summary>A Material's property storage (lists, so Instantiate can copy it).</summary>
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
        public void CopyFrom(PropertyStore other) { ids = new List<int>(other.ids); values = new List<object>(other.values); }
        public Color GetColor(int id) => TryGet(id, out Color c) ? c : TryGet(id, out Vector4 v) ? (Color)v : new Color(0f, 0f, 0f, 0f);
        public float GetFloat(int id) => TryGet(id, out float f) ? f : TryGet(id, out int i) ? i : 0f;
    }

    public class Material : Object
    {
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

        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public bool enableInstancing { get; set; }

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

        public void SetColor(int nameID, Color value) => m_Props.Set(nameID, value);
        public Color GetColor(int nameID) => m_Props.GetColor(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => m_Props.Set(nameID, value);
        public float GetFloat(int nameID) => m_Props.GetFloat(nameID);
        public void SetVector(int nameID, Vector4 value) => m_Props.Set(nameID, value);

        public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
    }
}
