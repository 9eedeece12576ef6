// Stand-in for UnityEngine.Renderer, MeshRenderer, MeshFilter and the rendering enums they use:
// plain holders of what the game sets; bounds treat every mesh as Unity's unit cube.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }

    public class Renderer : Component
    {
        bool m_Enabled = true;
        Material[] m_Materials = Array.Empty<Material>();
        [NonSerialized] readonly List<Material> m_Instances = new List<Material>();

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public uint renderingLayerMask { get; set; } = 1u;

        // ---- materials ----
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; else m_Materials = (Material[])m_Materials.Clone(); m_Materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value != null ? (Material[])value.Clone() : Array.Empty<Material>(); }

        /// <summary>Like Unity: the first access copies the shared material into an instance owned by this renderer.</summary>
        public Material material
        {
            get { if (m_Materials.Length == 0) return null; InstanceSlot(0); return m_Materials[0]; }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { for (int i = 0; i < m_Materials.Length; i++) InstanceSlot(i); return (Material[])m_Materials.Clone(); }
            set => sharedMaterials = value;
        }
        void InstanceSlot(int i)
        {
            Material m = m_Materials[i];
            if (m == null || m_Instances.Contains(m)) return;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            m_Instances.Add(copy);
            m_Materials[i] = copy;
        }

        // ---- bounds ----
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        /// <summary>World-space box around localBounds under this transform.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Vector3 mn = local.min, mx = local.max;
                Bounds b = new Bounds(transform.TransformPoint(mn), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}
