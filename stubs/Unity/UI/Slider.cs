// Stand-in for UnityEngine.UI.Slider, Scrollbar and ScrollRect: clamped values with change events; fill/handle anchors follow the value.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Slider : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        [SerializeField] RectTransform m_FillRect, m_HandleRect;
        [SerializeField] Direction m_Direction;
        [SerializeField] float m_MinValue, m_MaxValue = 1f;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] protected float m_Value;
        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();

        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public float minValue { get => m_MinValue; set { if (m_MinValue == value) return; m_MinValue = value; Set(m_Value); UpdateVisuals(); } }
        public float maxValue { get => m_MaxValue; set { if (m_MaxValue == value) return; m_MaxValue = value; Set(m_Value); UpdateVisuals(); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { if (m_WholeNumbers == value) return; m_WholeNumbers = value; Set(m_Value); UpdateVisuals(); } }
        public virtual float value { get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value); }
        public float normalizedValue
        {
            get => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, value);
            set => this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value);
        }
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        float ClampValue(float input)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            return m_WholeNumbers ? Mathf.Round(v) : v;
        }

        protected virtual void Set(float input, bool sendCallback = true)
        {
            float newValue = ClampValue(input);
            if (m_Value == newValue) return;
            m_Value = newValue;
            UpdateVisuals();
            if (sendCallback) m_OnValueChanged.Invoke(newValue);
        }

        protected override void OnEnable() { base.OnEnable(); Set(m_Value, false); UpdateVisuals(); }

        int Axis => m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
        bool Reversed => m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;

        void UpdateVisuals()
        {
            float n = normalizedValue;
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
        [Serializable] public class ScrollEvent : UnityEvent<float> { }

        [SerializeField] RectTransform m_HandleRect;
        [SerializeField] Direction m_Direction;
        [SerializeField] float m_Value;
        [SerializeField] float m_Size = 0.2f;
        [SerializeField] int m_NumberOfSteps;
        [SerializeField] ScrollEvent m_OnValueChanged = new ScrollEvent();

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
        public float size { get => m_Size; set => m_Size = Mathf.Clamp01(value); }
        public int numberOfSteps { get => m_NumberOfSteps; set => m_NumberOfSteps = value; }
        public ScrollEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool sendCallback = true)
        {
            float old = value;
            m_Value = Mathf.Clamp01(input);
            if (old == value) return;
            if (sendCallback) m_OnValueChanged.Invoke(value);
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] RectTransform m_Content, m_Viewport;
        [SerializeField] bool m_Horizontal = true, m_Vertical = true;
        [SerializeField] MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] float m_Elasticity = 0.1f;
        [SerializeField] bool m_Inertia = true;
        [SerializeField] float m_DecelerationRate = 0.135f;
        [SerializeField] float m_ScrollSensitivity = 1f;
        [SerializeField] Scrollbar m_HorizontalScrollbar, m_VerticalScrollbar;
        [SerializeField] ScrollbarVisibility m_HorizontalScrollbarVisibility, m_VerticalScrollbarVisibility;
        [SerializeField] float m_HorizontalScrollbarSpacing, m_VerticalScrollbarSpacing;
        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();
        [NonSerialized] Vector2 m_Velocity;
        [NonSerialized] Vector2 m_StoredPosition = new Vector2(0f, 1f);

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public MovementType movementType { get => m_MovementType; set => m_MovementType = value; }
        public float elasticity { get => m_Elasticity; set => m_Elasticity = value; }
        public bool inertia { get => m_Inertia; set => m_Inertia = value; }
        public float decelerationRate { get => m_DecelerationRate; set => m_DecelerationRate = value; }
        public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }
        public Scrollbar horizontalScrollbar { get => m_HorizontalScrollbar; set => m_HorizontalScrollbar = value; }
        public Scrollbar verticalScrollbar { get => m_VerticalScrollbar; set => m_VerticalScrollbar = value; }
        public ScrollbarVisibility horizontalScrollbarVisibility { get => m_HorizontalScrollbarVisibility; set => m_HorizontalScrollbarVisibility = value; }
        public ScrollbarVisibility verticalScrollbarVisibility { get => m_VerticalScrollbarVisibility; set => m_VerticalScrollbarVisibility = value; }
        public float horizontalScrollbarSpacing { get => m_HorizontalScrollbarSpacing; set => m_HorizontalScrollbarSpacing = value; }
        public float verticalScrollbarSpacing { get => m_VerticalScrollbarSpacing; set => m_VerticalScrollbarSpacing = value; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public Vector2 velocity { get => m_Velocity; set => m_Velocity = value; }
        public void StopMovement() => m_Velocity = Vector2.zero;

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
            if (!Bounds(out Rect view, out Rect content)) return m_StoredPosition[axis];
            float hidden = content.size[axis] - view.size[axis];
            if (hidden <= 0f) return view.min[axis] > content.min[axis] ? 1f : 0f;
            return (view.min[axis] - content.min[axis]) / hidden;
        }

        void SetNormalized(float value, int axis)
        {
            float old = GetNormalized(axis);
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
            if (!Mathf.Approximately(old, GetNormalized(axis))) m_OnValueChanged.Invoke(normalizedPosition);
        }

        public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalized(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }
        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalized(value.x, 0); SetNormalized(value.y, 1); }
        }
    }
}
