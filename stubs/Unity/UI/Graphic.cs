// Stand-in for UnityEngine.UI.Graphic, MaskableGraphic, Image and Text: they hold what code sets; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();

    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

        [SerializeField] Sprite m_Sprite;
        [SerializeField] Type m_Type;
        [SerializeField] bool m_PreserveAspect;
        [SerializeField] bool m_FillCenter = true;
        [SerializeField] float m_FillAmount = 1f;
        [SerializeField] float m_PixelsPerUnitMultiplier = 1f;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Type type { get => m_Type; set => m_Type = value; }
        public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }
        public bool fillCenter { get => m_FillCenter; set => m_FillCenter = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set => m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); }

    }

    public class Text : MaskableGraphic
    {
        [SerializeField] string m_Text = "";
        [SerializeField] Font m_Font;
        [SerializeField] int m_FontSize = 14;
        [SerializeField] FontStyle m_FontStyle;
        [SerializeField] TextAnchor m_Alignment;
        [SerializeField] bool m_AlignByGeometry;
        [SerializeField] bool m_RichText = true;
        [SerializeField] float m_LineSpacing = 1f;
        [SerializeField] HorizontalWrapMode m_HorizontalOverflow;
        [SerializeField] VerticalWrapMode m_VerticalOverflow;
        [SerializeField] bool m_BestFit;
        [SerializeField] int m_MinSize = 10;
        [SerializeField] int m_MaxSize = 40;

        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get => m_Font; set => m_Font = value; }
        public int fontSize { get => m_FontSize; set => m_FontSize = value; }
        public FontStyle fontStyle { get => m_FontStyle; set => m_FontStyle = value; }
        public TextAnchor alignment { get => m_Alignment; set => m_Alignment = value; }
        public bool alignByGeometry { get => m_AlignByGeometry; set => m_AlignByGeometry = value; }
        public bool supportRichText { get => m_RichText; set => m_RichText = value; }
        public float lineSpacing { get => m_LineSpacing; set => m_LineSpacing = value; }
        public HorizontalWrapMode horizontalOverflow { get => m_HorizontalOverflow; set => m_HorizontalOverflow = value; }
        public VerticalWrapMode verticalOverflow { get => m_VerticalOverflow; set => m_VerticalOverflow = value; }
        public bool resizeTextForBestFit { get => m_BestFit; set => m_BestFit = value; }
        /// <summary>
        /// Always the canvas scale factor in this stub. Unity's Text returns that only for a
        /// dynamic font or no font. Otherwise it divides the font's own size by fontSize, or
        /// returns 1 if either size is zero or less.
        /// </summary>
        public float pixelsPerUnit
        {
            get
            {
                Canvas c = canvas;
                return c != null ? c.scaleFactor : 1f;
            }
        }

        float WrapWidth => m_HorizontalOverflow == HorizontalWrapMode.Wrap && rectTransform != null ? rectTransform.rect.width : 0f;
        public virtual float preferredHeight => TextMetrics.PreferredHeight(m_Text, m_FontSize, m_LineSpacing, m_RichText, WrapWidth);

        /// <summary>
        /// Font size and the best-fit limits are filled in for every font. Unity's Text sets them
        /// only for a dynamic font and leaves them zero otherwise.
        /// </summary>
        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings
        {
            font = m_Font, color = color, fontSize = m_FontSize, lineSpacing = m_LineSpacing, richText = m_RichText,
            scaleFactor = pixelsPerUnit, fontStyle = m_FontStyle, textAnchor = m_Alignment, alignByGeometry = m_AlignByGeometry,
            resizeTextForBestFit = m_BestFit, resizeTextMinSize = m_MinSize, resizeTextMaxSize = m_MaxSize, updateBounds = false,
            verticalOverflow = m_VerticalOverflow, horizontalOverflow = m_HorizontalOverflow, generationExtents = extents,
            pivot = rectTransform != null ? rectTransform.pivot : new Vector2(0.5f, 0.5f), generateOutOfBounds = false,
        };

    }
}
