// Stand-in for UnityEngine.Sprite and Texture2D: placeholder art assets holding sizes (and plain pixel arrays for Texture2D).
using System;

namespace UnityEngine
{
    public class Texture2D : Texture
    {
        public Texture2D() : this(1, 1) { }
        public Texture2D(int width, int height) { this.width = Math.Max(1, width); this.height = Math.Max(1, height); }
    }

    public class Sprite : Object
    {
        // Public parameterless constructor so Resources can hand out placeholders; Unity's is not public.
        public Sprite() { }

        [SerializeField] Rect m_Rect = new Rect(0f, 0f, 100f, 100f);

        public Rect rect => m_Rect;
    }
}
