// Stand-in for UnityEngine.LayerMask and RenderingLayerMask: a fixed layer table (Unity's built-in layers
// plus the project layers src/ asks for by name).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        // Unity's built-in layers, then the project's own layers (src/ uses "Clickable").
        static readonly string[] s_Names = BuildTable();
        static string[] BuildTable()
        {
            var names = new string[32];
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
            names[6] = "Clickable";
            return names;
        }

        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(s_Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
        public override string ToString() => m_Mask.ToString();
    }

    [Serializable]
    public struct RenderingLayerMask
    {
        uint m_Bits;
        public uint value { get => m_Bits; set => m_Bits = value; }

        public static implicit operator RenderingLayerMask(uint bits) => new RenderingLayerMask { m_Bits = bits };
        public static implicit operator RenderingLayerMask(int bits) => new RenderingLayerMask { m_Bits = (uint)bits };

        public override string ToString() => m_Bits.ToString();
    }
}
