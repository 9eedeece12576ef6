// Stand-in for UnityEngine.RectTransform: anchors, pivot, size and the rect they give inside the parent's rect.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_SizeDelta = new Vector2(100f, 100f);

        /// <summary>
        /// Nothing in this stub ever raises this event, unlike Unity, which raises it when driven
        /// RectTransform properties must be reapplied.
        /// </summary>
        public static event System.Action<RectTransform> reapplyDrivenProperties;

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        Vector2 m_AnchoredPosition;
        float m_Z;

        internal override Vector3 LocalPos
        {
            get { Vector2 p = m_AnchoredPosition + AnchorReference(); return new Vector3(p.x, p.y, m_Z); }
            set { m_AnchoredPosition = new Vector2(value.x, value.y) - AnchorReference(); m_Z = value.z; }
        }

        public Vector2 anchoredPosition { get => m_AnchoredPosition; set { m_AnchoredPosition = value; hasChanged = true; } }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 delta = value - offsetMin;
                sizeDelta -= delta;
                anchoredPosition += Vector2.Scale(delta, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 delta = value - offsetMax;
                sizeDelta += delta;
                anchoredPosition += Vector2.Scale(delta, pivot);
            }
        }

        Vector2 ParentSize()
        {
            if (m_Parent is RectTransform p) return p.rect.size;
            return Vector2.zero;
        }

        // Offset from the parent's pivot to the anchor reference point (the pivot-weighted point of the anchors).
        Vector2 AnchorReference()
        {
            if (!(m_Parent is RectTransform p)) return Vector2.zero;
            Rect pr = p.rect;
            Vector2 anchor = new Vector2(Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x), Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
            return new Vector2(pr.xMin + pr.width * anchor.x, pr.yMin + pr.height * anchor.y);
        }

        public Rect rect
        {
            get
            {
                Vector2 ps = ParentSize();
                Vector2 size = new Vector2(ps.x * (m_AnchorMax.x - m_AnchorMin.x), ps.y * (m_AnchorMax.y - m_AnchorMin.y)) + m_SizeDelta;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 ps = ParentSize();
            Vector2 sd = m_SizeDelta;
            int i = (int)axis;
            float parent = i == 0 ? ps.x * (m_AnchorMax.x - m_AnchorMin.x) : ps.y * (m_AnchorMax.y - m_AnchorMin.y);
            if (i == 0) sd.x = size - parent; else sd.y = size - parent;
            m_SizeDelta = sd;
        }

        /// <summary>
        /// A null array or one with fewer than four elements throws here, unlike Unity, which logs
        /// an error and returns without filling anything.
        /// </summary>
        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }
    }
}
