// Stand-in for TextMeshPro (namespace TMPro): TMP_Text, TextMeshProUGUI, TMP_FontAsset, TMP_Dropdown and the text enums; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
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
        [SerializeField] protected FontStyles m_fontStyle;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] protected TextOverflowModes m_overflowMode;

        /// <summary>
        /// Setters here only store the value and nothing is laid out or drawn; TextMeshPro also
        /// marks the text as changed so that its mesh is rebuilt.
        /// </summary>
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public FontStyles fontStyle { get => m_fontStyle; set => m_fontStyle = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => m_TextWrappingMode = value; }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }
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
            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public OptionData(string text, Sprite image, Color color) { m_Text = text; m_Image = image; m_Color = color; }
        }

        [Serializable]
        public class OptionDataList
        {
            [SerializeField] List<OptionData> m_Options = new List<OptionData>();
            public List<OptionData> options { get => m_Options; set => m_Options = value; }
        }

        [SerializeField] TMP_Text m_CaptionText;
        [SerializeField] Image m_CaptionImage;
        [SerializeField] Graphic m_Placeholder;
        [SerializeField] int m_Value;
        [SerializeField] OptionDataList m_Options = new OptionDataList();
        [NonSerialized] bool m_Expanded;

        public TMP_Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
        public List<OptionData> options { get => m_Options.options; set { m_Options.options = value; RefreshShownValue(); } }

        public int value { get => m_Value; set => SetValue(value); }

        /// <summary>
        /// A change here only refreshes the caption, because this stub has no onValueChanged event;
        /// TMP_Dropdown raises that event after the value changes.
        /// </summary>
        void SetValue(int value)
        {
            if (value == m_Value || options.Count == 0) return;
            m_Value = Mathf.Clamp(value, m_Placeholder != null ? -1 : 0, options.Count - 1);
            RefreshShownValue();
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
            // Builds the items as bare objects. TMP_Dropdown clones its Template child and adds a
            // full-screen blocker that closes the list on an outside click, and neither exists
            // here.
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

        /// <summary>
        /// Destroys the list at once, whereas TMP_Dropdown fades the list out and destroys it after
        /// a delay.
        /// </summary>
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
