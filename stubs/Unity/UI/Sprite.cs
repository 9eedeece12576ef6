// Stand-in for UnityEngine.Sprite and Texture2D: placeholder art assets holding sizes (and plain pixel arrays for Texture2D).
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Texture2D : Texture
    {
        [NonSerialized] Color[] m_Pixels;

        public Texture2D() : this(1, 1) { }
        public Texture2D(int width, int height) { this.width = Math.Max(1, width); this.height = Math.Max(1, height); }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { format = textureFormat; }
        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;

        Color[] Pixels => m_Pixels != null && m_Pixels.Length == width * height ? m_Pixels : (m_Pixels = new Color[width * height]);

        public Color GetPixel(int x, int y) => Pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) Pixels[y * width + x] = color; }
        public Color[] GetPixels() => (Color[])Pixels.Clone();
        public void SetPixels(Color[] colors) { if (colors != null) Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length)); }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        public bool Reinitialize(int width, int height) { this.width = Math.Max(1, width); this.height = Math.Max(1, height); m_Pixels = null; return true; }
    }

    public class Sprite : Object
    {
        // Public parameterless constructor so Resources can hand out placeholders; Unity's is not public.
        public Sprite() { }

        [SerializeField] Texture2D m_Texture;
        [SerializeField] Rect m_Rect = new Rect(0f, 0f, 100f, 100f);
        [SerializeField] Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        [SerializeField] float m_PixelsPerUnit = 100f;
        [SerializeField] Vector4 m_Border;

        public Texture2D texture => m_Texture ??= new Texture2D((int)m_Rect.width, (int)m_Rect.height);
        public Rect rect => m_Rect;
        public Rect textureRect => m_Rect;
        public Vector2 pivot => new Vector2(m_Pivot.x * m_Rect.width, m_Pivot.y * m_Rect.height);
        public float pixelsPerUnit => m_PixelsPerUnit;
        public Vector4 border => m_Border;
        public Bounds bounds => new Bounds(new Vector3((0.5f - m_Pivot.x) * m_Rect.width, (0.5f - m_Pivot.y) * m_Rect.height, 0f) / m_PixelsPerUnit,
                                           new Vector3(m_Rect.width, m_Rect.height, 0f) / m_PixelsPerUnit);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite { m_Texture = texture, m_Rect = rect, m_Pivot = pivot, m_PixelsPerUnit = pixelsPerUnit, m_Border = border, name = "" };
        }
    }
}
