// Stand-in for UnityEngine.UI.Graphic, MaskableGraphic, Image, RawImage and Text: they hold what code sets; nothing is drawn.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        [SerializeField] Vector4 m_RaycastPadding;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public Vector4 raycastPadding { get => m_RaycastPadding; set => m_RaycastPadding = value; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public int depth => -1;

        public virtual void SetAllDirty() { }
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetNativeSize() { }
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { }
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { }
    }

    public abstract class MaskableGraphic : Graphic
    {
        [SerializeField] bool m_Maskable = true;
        public bool maskable { get => m_Maskable; set => m_Maskable = value; }
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }
        public enum OriginHorizontal { Left = 0, Right = 1 }
        public enum OriginVertical { Bottom = 0, Top = 1 }
        public enum Origin90 { BottomLeft = 0, TopLeft = 1, TopRight = 2, BottomRight = 3 }
        public enum Origin180 { Bottom = 0, Left = 1, Top = 2, Right = 3 }
        public enum Origin360 { Bottom = 0, Right = 1, Top = 2, Left = 3 }

        [SerializeField] Sprite m_Sprite;
        [NonSerialized] Sprite m_OverrideSprite;
        [SerializeField] Type m_Type;
        [SerializeField] bool m_PreserveAspect;
        [SerializeField] bool m_FillCenter = true;
        [SerializeField] FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] float m_FillAmount = 1f;
        [SerializeField] bool m_FillClockwise = true;
        [SerializeField] int m_FillOrigin;
        [SerializeField] float m_PixelsPerUnitMultiplier = 1f;
        [SerializeField] bool m_UseSpriteMesh;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Sprite overrideSprite { get => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite; set => m_OverrideSprite = value; }
        public Type type { get => m_Type; set => m_Type = value; }
        public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }
        public bool fillCenter { get => m_FillCenter; set => m_FillCenter = value; }
        public FillMethod fillMethod { get => m_FillMethod; set => m_FillMethod = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public bool fillClockwise { get => m_FillClockwise; set => m_FillClockwise = value; }
        public int fillOrigin { get => m_FillOrigin; set => m_FillOrigin = value; }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set => m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); }
        public bool useSpriteMesh { get => m_UseSpriteMesh; set => m_UseSpriteMesh = value; }
        public float alphaHitTestMinimumThreshold { get; set; }
        public bool hasBorder => overrideSprite != null && overrideSprite.border.sqrMagnitude > 0f;
        public float preferredWidth => overrideSprite != null ? overrideSprite.rect.width : 0f;
        public float preferredHeight => overrideSprite != null ? overrideSprite.rect.height : 0f;

        public override void SetNativeSize()
        {
            Sprite s = overrideSprite;
            if (s == null || rectTransform == null) return;
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(s.rect.width, s.rect.height) / Mathf.Max(0.01f, pixelsPerUnitMultiplier);
        }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;
        [SerializeField] Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);
        public Texture texture { get => m_Texture; set => m_Texture = value; }
        public Rect uvRect { get => m_UVRect; set => m_UVRect = value; }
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
        public int resizeTextMinSize { get => m_MinSize; set => m_MinSize = value; }
        public int resizeTextMaxSize { get => m_MaxSize; set => m_MaxSize = value; }
        public float pixelsPerUnit
        {
            get
            {
                Canvas c = canvas;
                return c != null ? c.scaleFactor : 1f;
            }
        }

        float WrapWidth => m_HorizontalOverflow == HorizontalWrapMode.Wrap && rectTransform != null ? rectTransform.rect.width : 0f;
        public virtual float preferredWidth => TextMetrics.PreferredWidth(m_Text, m_FontSize, m_RichText);
        public virtual float preferredHeight => TextMetrics.PreferredHeight(m_Text, m_FontSize, m_LineSpacing, m_RichText, WrapWidth);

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
