// Stand-in for UnityEngine.UI.Slider, Scrollbar and ScrollRect: clamped values; fill/handle anchors follow the value.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Slider : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }

        [SerializeField] RectTransform m_FillRect, m_HandleRect;
        [SerializeField] Direction m_Direction;
        [SerializeField] float m_MinValue, m_MaxValue = 1f;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] protected float m_Value;

        public virtual float value { get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value); }
        public float normalizedValue
        {
            get => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, value);
            set => this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value);
        }

        /// <summary>
        /// Same as setting value here. The stub has no onValueChanged event, which Unity's Slider
        /// raises when value is set and skips in this method.
        /// </summary>
        public virtual void SetValueWithoutNotify(float input) => Set(input);

        float ClampValue(float input)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            return m_WholeNumbers ? Mathf.Round(v) : v;
        }

        protected virtual void Set(float input)
        {
            float newValue = ClampValue(input);
            if (m_Value == newValue) return;
            m_Value = newValue;
            UpdateVisuals();
        }

        protected override void OnEnable() { base.OnEnable(); Set(m_Value); UpdateVisuals(); }

        int Axis => m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
        bool Reversed => m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;

        void UpdateVisuals()
        {
            float n = normalizedValue;
            // Anchors are moved even when the fill is an Image of type Filled. Unity's Slider sets
            // that image's fillAmount to the normalized value instead.
            if (m_FillRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                if (Reversed) min[Axis] = 1f - n; else max[Axis] = n;
                m_FillRect.anchorMin = min;
                m_FillRect.anchorMax = max;
            }
            if (m_HandleRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                min[Axis] = max[Axis] = Reversed ? 1f - n : n;
                m_HandleRect.anchorMin = min;
                m_HandleRect.anchorMax = max;
            }
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }

        [SerializeField] RectTransform m_HandleRect;
        [SerializeField] Direction m_Direction;
        [SerializeField] float m_Value;
        [SerializeField] int m_NumberOfSteps;

        public RectTransform handleRect { get => m_HandleRect; set => m_HandleRect = value; }
        public Direction direction { get => m_Direction; set => m_Direction = value; }
        public float value
        {
            get
            {
                float v = m_Value;
                if (m_NumberOfSteps > 1) v = Mathf.Round(v * (m_NumberOfSteps - 1)) / (m_NumberOfSteps - 1);
                return v;
            }
            set => Set(value);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input);

        /// <summary>
        /// Only stores the clamped value. Unity's Scrollbar also moves handleRect's anchors from
        /// value and size, and raises onValueChanged on a change.
        /// </summary>
        void Set(float input) => m_Value = Mathf.Clamp01(input);
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }

        [SerializeField] RectTransform m_Content, m_Viewport;
        [SerializeField] bool m_Horizontal = true, m_Vertical = true;
        [SerializeField] MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] float m_ScrollSensitivity = 1f;
        [SerializeField] Scrollbar m_HorizontalScrollbar, m_VerticalScrollbar;
        [SerializeField] ScrollbarVisibility m_VerticalScrollbarVisibility;
        [NonSerialized] Vector2 m_StoredPosition = new Vector2(0f, 1f);

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public MovementType movementType { get => m_MovementType; set => m_MovementType = value; }
        public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }
        public Scrollbar verticalScrollbar { get => m_VerticalScrollbar; set => m_VerticalScrollbar = value; }
        public ScrollbarVisibility verticalScrollbarVisibility { get => m_VerticalScrollbarVisibility; set => m_VerticalScrollbarVisibility = value; }

        RectTransform ViewRect => m_Viewport != null ? m_Viewport : transform as RectTransform;

        // The content's rect in the view's space when the content is the view's direct child (unrotated), else null.
        bool Bounds(out Rect view, out Rect content)
        {
            view = content = default;
            RectTransform v = ViewRect;
            if (m_Content == null || v == null || m_Content.parent != v) return false;
            view = v.rect;
            Rect r = m_Content.rect;
            Vector3 p = m_Content.localPosition, s = m_Content.localScale;
            content = new Rect(p.x + r.x * s.x, p.y + r.y * s.y, r.width * s.x, r.height * s.y);
            return true;
        }

        float GetNormalized(int axis)
        {
            // Falls back to the last value set, starting at (0, 1), when content is not the view's
            // direct child. Unity measures the content's bounds through any hierarchy.
            if (!Bounds(out Rect view, out Rect content)) return m_StoredPosition[axis];
            float hidden = content.size[axis] - view.size[axis];
            if (hidden <= 0f) return view.min[axis] > content.min[axis] ? 1f : 0f;
            return (view.min[axis] - content.min[axis]) / hidden;
        }

        void SetNormalized(float value, int axis)
        {
            m_StoredPosition[axis] = value;
            if (Bounds(out Rect view, out Rect content))
            {
                float hidden = content.size[axis] - view.size[axis];
                float delta = view.min[axis] - value * hidden - content.min[axis];
                Vector2 ap = m_Content.anchoredPosition;
                ap[axis] += delta;
                m_Content.anchoredPosition = ap;
            }
            Scrollbar bar = axis == 0 ? m_HorizontalScrollbar : m_VerticalScrollbar;
            if (bar != null) bar.SetValueWithoutNotify(value);
        }

        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }
    }
}
