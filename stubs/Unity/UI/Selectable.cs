// Stand-in for UnityEngine.UI.Selectable, Button, ColorBlock, Navigation and SpriteState: state and events, no visuals.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock : IEquatable<ColorBlock>
    {
        [SerializeField] Color m_NormalColor, m_HighlightedColor, m_PressedColor, m_SelectedColor, m_DisabledColor;
        [SerializeField] float m_ColorMultiplier, m_FadeDuration;

        public Color normalColor { get => m_NormalColor; set => m_NormalColor = value; }
        public Color highlightedColor { get => m_HighlightedColor; set => m_HighlightedColor = value; }
        public Color pressedColor { get => m_PressedColor; set => m_PressedColor = value; }
        public Color selectedColor { get => m_SelectedColor; set => m_SelectedColor = value; }
        public Color disabledColor { get => m_DisabledColor; set => m_DisabledColor = value; }
        public float colorMultiplier { get => m_ColorMultiplier; set => m_ColorMultiplier = value; }
        public float fadeDuration { get => m_FadeDuration; set => m_FadeDuration = value; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            m_NormalColor = new Color(1f, 1f, 1f, 1f), m_HighlightedColor = new Color(0.9608f, 0.9608f, 0.9608f, 1f),
            m_PressedColor = new Color(0.7843f, 0.7843f, 0.7843f, 1f), m_SelectedColor = new Color(0.9608f, 0.9608f, 0.9608f, 1f),
            m_DisabledColor = new Color(0.7843f, 0.7843f, 0.7843f, 0.502f), m_ColorMultiplier = 1f, m_FadeDuration = 0.1f,
        };

        public bool Equals(ColorBlock other) => normalColor == other.normalColor && highlightedColor == other.highlightedColor && pressedColor == other.pressedColor
            && selectedColor == other.selectedColor && disabledColor == other.disabledColor && colorMultiplier == other.colorMultiplier && fadeDuration == other.fadeDuration;
        public override bool Equals(object obj) => obj is ColorBlock c && Equals(c);
        public override int GetHashCode() => base.GetHashCode();
    }

    [Serializable]
    public struct SpriteState : IEquatable<SpriteState>
    {
        [SerializeField] Sprite m_HighlightedSprite, m_PressedSprite, m_SelectedSprite, m_DisabledSprite;
        public Sprite highlightedSprite { get => m_HighlightedSprite; set => m_HighlightedSprite = value; }
        public Sprite pressedSprite { get => m_PressedSprite; set => m_PressedSprite = value; }
        public Sprite selectedSprite { get => m_SelectedSprite; set => m_SelectedSprite = value; }
        public Sprite disabledSprite { get => m_DisabledSprite; set => m_DisabledSprite = value; }
        public bool Equals(SpriteState other) => highlightedSprite == other.highlightedSprite && pressedSprite == other.pressedSprite
            && selectedSprite == other.selectedSprite && disabledSprite == other.disabledSprite;
    }

    [Serializable]
    public struct Navigation : IEquatable<Navigation>
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        [SerializeField] Mode m_Mode;
        [SerializeField] Selectable m_SelectOnUp, m_SelectOnDown, m_SelectOnLeft, m_SelectOnRight;
        public Mode mode { get => m_Mode; set => m_Mode = value; }
        public Selectable selectOnUp { get => m_SelectOnUp; set => m_SelectOnUp = value; }
        public Selectable selectOnDown { get => m_SelectOnDown; set => m_SelectOnDown = value; }
        public Selectable selectOnLeft { get => m_SelectOnLeft; set => m_SelectOnLeft = value; }
        public Selectable selectOnRight { get => m_SelectOnRight; set => m_SelectOnRight = value; }
        public static Navigation defaultNavigation => new Navigation { m_Mode = Mode.Automatic };
        public bool Equals(Navigation other) => mode == other.mode && selectOnUp == other.selectOnUp && selectOnDown == other.selectOnDown
            && selectOnLeft == other.selectOnLeft && selectOnRight == other.selectOnRight;
    }

    /// <summary>
    /// Unlike Unity's Selectable, this one implements no IMoveHandler, so navigation is stored but
    /// never used to move the selection.
    /// </summary>
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }

        [SerializeField] Navigation m_Navigation = Navigation.defaultNavigation;
        [SerializeField] Transition m_Transition = Transition.ColorTint;
        [SerializeField] ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] SpriteState m_SpriteState;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] Graphic m_TargetGraphic;
        [NonSerialized] bool m_PointerInside, m_PointerDown, m_HasSelection;

        public Navigation navigation { get => m_Navigation; set => m_Navigation = value; }
        public Transition transition { get => m_Transition; set => m_Transition = value; }
        public ColorBlock colors { get => m_Colors; set => m_Colors = value; }
        public SpriteState spriteState { get => m_SpriteState; set => m_SpriteState = value; }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }
        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
            }
        }

        /// <summary>Interactable and every CanvasGroup above allows interaction.</summary>
        public virtual bool IsInteractable() => m_Interactable && CanvasGroup.AllowsInteraction(gameObject);

        protected override void Awake() { if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>(); }
        protected override void OnDisable() { m_PointerInside = m_PointerDown = m_HasSelection = false; }

        public virtual void Select()
        {
            EventSystem es = EventSystem.current;
            if (es == null || es.alreadySelecting) return;
            es.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            m_PointerDown = true;
        }
        public virtual void OnPointerUp(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) m_PointerDown = false; }
        public virtual void OnPointerEnter(PointerEventData eventData) => m_PointerInside = true;
        public virtual void OnPointerExit(PointerEventData eventData) => m_PointerInside = false;
        public virtual void OnSelect(BaseEventData eventData) => m_HasSelection = true;
        public virtual void OnDeselect(BaseEventData eventData) => m_HasSelection = false;
    }

    /// <summary>
    /// Unlike Unity's Button, this one has no ISubmitHandler, so a submit event on the selected
    /// button does not raise onClick; only a left click does.
    /// </summary>
    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }
    }
}
