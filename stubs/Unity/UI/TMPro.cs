// Stand-in for TextMeshPro (namespace TMPro): TMP_Text, TextMeshProUGUI, TMP_FontAsset, TMP_Dropdown and the text enums; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535,
    }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected float m_fontSizeMin = 18f, m_fontSizeMax = 72f;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected FontStyles m_fontStyle;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] protected TextOverflowModes m_overflowMode;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected Vector4 m_margin;
        [SerializeField] protected float m_characterSpacing, m_wordSpacing, m_lineSpacing, m_paragraphSpacing;
        [SerializeField] protected int m_maxVisibleCharacters = 99999;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public float fontSizeMin { get => m_fontSizeMin; set => m_fontSizeMin = value; }
        public float fontSizeMax { get => m_fontSizeMax; set => m_fontSizeMax = value; }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }
        public FontStyles fontStyle { get => m_fontStyle; set => m_fontStyle = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => m_TextWrappingMode = value; }
        public bool enableWordWrapping
        {
            get => m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => m_TextWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }
        public bool richText { get => m_isRichText; set => m_isRichText = value; }
        public Vector4 margin { get => m_margin; set => m_margin = value; }
        public float characterSpacing { get => m_characterSpacing; set => m_characterSpacing = value; }
        public float wordSpacing { get => m_wordSpacing; set => m_wordSpacing = value; }
        public float lineSpacing { get => m_lineSpacing; set => m_lineSpacing = value; }
        public float paragraphSpacing { get => m_paragraphSpacing; set => m_paragraphSpacing = value; }
        public int maxVisibleCharacters { get => m_maxVisibleCharacters; set => m_maxVisibleCharacters = value; }
        public float alpha { get => color.a; set { Color c = color; c.a = value; color = c; } }

        float WrapWidth => enableWordWrapping && rectTransform != null ? Mathf.Max(0f, rectTransform.rect.width - m_margin.x - m_margin.z) : 0f;
        public float preferredWidth => TextMetrics.PreferredWidth(m_text, m_fontSize, m_isRichText) + m_margin.x + m_margin.z;
        public float preferredHeight => TextMetrics.PreferredHeight(m_text, m_fontSize, 1f + m_lineSpacing / 100f, m_isRichText, WrapWidth) + m_margin.y + m_margin.w;
        public float renderedWidth => preferredWidth;
        public float renderedHeight => preferredHeight;
        public bool isTextOverflowing => rectTransform != null && (preferredHeight > rectTransform.rect.height || (!enableWordWrapping && preferredWidth > rectTransform.rect.width));

        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);
        public Vector2 GetPreferredValues(string text, float width, float height)
            => new Vector2(TextMetrics.PreferredWidth(text, m_fontSize, m_isRichText),
                           TextMetrics.PreferredHeight(text, m_fontSize, 1f + m_lineSpacing / 100f, m_isRichText, enableWordWrapping ? width : 0f));

        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;
            [SerializeField] Sprite m_Image;
            [SerializeField] Color m_Color = Color.white;
            public string text { get => m_Text; set => m_Text = value; }
            public Sprite image { get => m_Image; set => m_Image = value; }
            public Color color { get => m_Color; set => m_Color = value; }
            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public OptionData(Sprite image) { m_Image = image; }
            public OptionData(string text, Sprite image) { m_Text = text; m_Image = image; }
            public OptionData(string text, Sprite image, Color color) { m_Text = text; m_Image = image; m_Color = color; }
        }

        [Serializable]
        public class OptionDataList
        {
            [SerializeField] List<OptionData> m_Options = new List<OptionData>();
            public List<OptionData> options { get => m_Options; set => m_Options = value; }
        }

        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] RectTransform m_Template;
        [SerializeField] TMP_Text m_CaptionText, m_ItemText;
        [SerializeField] Image m_CaptionImage, m_ItemImage;
        [SerializeField] Graphic m_Placeholder;
        [SerializeField] int m_Value;
        [SerializeField] OptionDataList m_Options = new OptionDataList();
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();
        [SerializeField] float m_AlphaFadeSpeed = 0.15f;
        [NonSerialized] bool m_Expanded;

        public RectTransform template { get => m_Template; set => m_Template = value; }
        public TMP_Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
        public Image captionImage { get => m_CaptionImage; set { m_CaptionImage = value; RefreshShownValue(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; RefreshShownValue(); } }
        public TMP_Text itemText { get => m_ItemText; set => m_ItemText = value; }
        public Image itemImage { get => m_ItemImage; set => m_ItemImage = value; }
        public List<OptionData> options { get => m_Options.options; set { m_Options.options = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public float alphaFadeSpeed { get => m_AlphaFadeSpeed; set => m_AlphaFadeSpeed = value; }
        public bool IsExpanded => m_Expanded;

        public int value { get => m_Value; set => SetValue(value); }
        public void SetValueWithoutNotify(int input) => SetValue(input, false);

        void SetValue(int value, bool sendCallback = true)
        {
            if (value == m_Value || options.Count == 0) return;
            m_Value = Mathf.Clamp(value, m_Placeholder != null ? -1 : 0, options.Count - 1);
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }

        public void RefreshShownValue()
        {
            OptionData data = options.Count > 0 && m_Value >= 0 ? options[Mathf.Clamp(m_Value, 0, options.Count - 1)] : null;
            if (m_CaptionText != null) m_CaptionText.text = data != null && data.text != null ? data.text : "";
            if (m_CaptionImage != null)
            {
                m_CaptionImage.sprite = data?.image;
                m_CaptionImage.enabled = m_CaptionImage.sprite != null;
            }
            if (m_Placeholder != null) m_Placeholder.enabled = options.Count == 0 || m_Value == -1;
        }

        public void AddOptions(List<OptionData> options) { this.options.AddRange(options); RefreshShownValue(); }
        public void AddOptions(List<string> options) { foreach (string s in options) this.options.Add(new OptionData(s)); RefreshShownValue(); }
        public void AddOptions(List<Sprite> options) { foreach (Sprite s in options) this.options.Add(new OptionData(s)); RefreshShownValue(); }
        public void ClearOptions()
        {
            options.Clear();
            m_Value = m_Placeholder != null ? -1 : 0;
            RefreshShownValue();
        }

        [NonSerialized] GameObject m_List;

        /// <summary>Opens the list as TMP does: a "Dropdown List" child with one "Item N: text" entry an option; clicking one picks it.</summary>
        public void Show()
        {
            if (!IsActive() || !IsInteractable() || m_Expanded) return;
            m_Expanded = true;
            m_List = new GameObject("Dropdown List", typeof(RectTransform));
            m_List.transform.SetParent(transform, false);
            for (int i = 0; i < options.Count; i++)
            {
                int index = i;
                var item = new GameObject("Item " + i + ": " + options[i].text, typeof(RectTransform));
                item.transform.SetParent(m_List.transform, false);
                var label = new GameObject("Item Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                label.transform.SetParent(item.transform, false);
                label.text = options[i].text;
                item.AddComponent<Button>().onClick.AddListener(() => { value = index; Hide(); });
            }
        }

        public void Hide()
        {
            m_Expanded = false;
            if (m_List != null) UnityEngine.Object.Destroy(m_List);
            m_List = null;
        }

        protected override void Start() { base.Start(); RefreshShownValue(); }
        protected override void OnDisable() { Hide(); base.OnDisable(); }

        public virtual void OnPointerClick(PointerEventData eventData) => Show();
    }
}
