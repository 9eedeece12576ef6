// Stand-in for UnityEngine.UI.InputField: text with character limit and an end-edit event; focus follows selection.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }

        [SerializeField] Text m_TextComponent;
        [SerializeField] Graphic m_Placeholder;
        [SerializeField] ContentType m_ContentType;
        [SerializeField] LineType m_LineType;
        [SerializeField] int m_CharacterLimit;
        [SerializeField] string m_Text = "";
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [NonSerialized] bool m_Focused;

        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public ContentType contentType { get => m_ContentType; set => m_ContentType = value; }
        public LineType lineType { get => m_LineType; set => m_LineType = value; }
        public int characterLimit { get => m_CharacterLimit; set { m_CharacterLimit = Math.Max(0, value); SetText(m_Text); } }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public bool isFocused => m_Focused;
        public bool wasCanceled { get; private set; }

        public string text { get => m_Text; set => SetText(value); }

        /// <summary>
        /// Text is stored without checking it against contentType. Unity's InputField filters each
        /// character through its validator, for example dropping letters from an IntegerNumber
        /// field.
        /// </summary>
        void SetText(string value)
        {
            value ??= "";
            if (m_LineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\r", "");
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (m_Text == value) return;
            m_Text = value;
            UpdateLabel();
        }

        void UpdateLabel()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_ContentType == ContentType.Password || m_ContentType == ContentType.Pin ? new string('*', m_Text.Length) : m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        /// <summary>
        /// Focus is taken at once here. Unity only marks the field to be activated on its next
        /// update.
        /// </summary>
        public void ActivateInputField()
        {
            if (m_TextComponent == null || !IsActive() || !IsInteractable()) return;
            wasCanceled = false;
            m_Focused = true;
        }

        public void DeactivateInputField()
        {
            if (!m_Focused) return;
            m_Focused = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }
        protected override void OnEnable() { base.OnEnable(); UpdateLabel(); }
        protected override void OnDisable() { m_Focused = false; base.OnDisable(); }
    }
}
