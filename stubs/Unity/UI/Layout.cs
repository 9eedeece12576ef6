// Stand-in for uGUI layout groups, ContentSizeFitter, LayoutElement, LayoutRebuilder, masks, Shadow/Outline, CanvasScaler, GraphicRaycaster: they hold what code sets, nothing is laid out or drawn.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        [SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;
        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        public TextAnchor childAlignment { get => m_ChildAlignment; set => m_ChildAlignment = value; }
        protected RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;
        [SerializeField] protected bool m_ChildForceExpandWidth = true, m_ChildForceExpandHeight = true;
        [SerializeField] protected bool m_ChildControlWidth = true, m_ChildControlHeight = true;
        [SerializeField] protected bool m_ChildScaleWidth, m_ChildScaleHeight, m_ReverseArrangement;
        public float spacing { get => m_Spacing; set => m_Spacing = value; }
        public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set => m_ChildForceExpandWidth = value; }
        public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set => m_ChildForceExpandHeight = value; }
        public bool childControlWidth { get => m_ChildControlWidth; set => m_ChildControlWidth = value; }
        public bool childControlHeight { get => m_ChildControlHeight; set => m_ChildControlHeight = value; }
        public bool childScaleWidth { get => m_ChildScaleWidth; set => m_ChildScaleWidth = value; }
        public bool childScaleHeight { get => m_ChildScaleHeight; set => m_ChildScaleHeight = value; }
        public bool reverseArrangement { get => m_ReverseArrangement; set => m_ReverseArrangement = value; }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft = 0, UpperRight = 1, LowerLeft = 2, LowerRight = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }
        [SerializeField] Corner m_StartCorner;
        [SerializeField] Axis m_StartAxis;
        [SerializeField] Vector2 m_CellSize = new Vector2(100f, 100f);
        [SerializeField] Vector2 m_Spacing;
        [SerializeField] Constraint m_Constraint;
        [SerializeField] int m_ConstraintCount = 2;
        public Corner startCorner { get => m_StartCorner; set => m_StartCorner = value; }
        public Axis startAxis { get => m_StartAxis; set => m_StartAxis = value; }
        public Vector2 cellSize { get => m_CellSize; set => m_CellSize = value; }
        public Vector2 spacing { get => m_Spacing; set => m_Spacing = value; }
        public Constraint constraint { get => m_Constraint; set => m_Constraint = value; }
        public int constraintCount { get => m_ConstraintCount; set => m_ConstraintCount = Math.Max(1, value); }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }
        [SerializeField] protected FitMode m_HorizontalFit, m_VerticalFit;
        public FitMode horizontalFit { get => m_HorizontalFit; set => m_HorizontalFit = value; }
        public FitMode verticalFit { get => m_VerticalFit; set => m_VerticalFit = value; }
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        [SerializeField] bool m_IgnoreLayout;
        [SerializeField] float m_MinWidth = -1f, m_MinHeight = -1f, m_PreferredWidth = -1f, m_PreferredHeight = -1f, m_FlexibleWidth = -1f, m_FlexibleHeight = -1f;
        [SerializeField] int m_LayoutPriority = 1;
        public virtual bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
        public virtual float minWidth { get => m_MinWidth; set => m_MinWidth = value; }
        public virtual float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public virtual float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public virtual float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
        public virtual float flexibleWidth { get => m_FlexibleWidth; set => m_FlexibleWidth = value; }
        public virtual float flexibleHeight { get => m_FlexibleHeight; set => m_FlexibleHeight = value; }
        public virtual int layoutPriority { get => m_LayoutPriority; set => m_LayoutPriority = value; }
    }

    public class LayoutRebuilder
    {
        /// <summary>No layout is computed by the stand-in.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    public class Mask : UIBehaviour
    {
        [SerializeField] bool m_ShowMaskGraphic = true;
        public bool showMaskGraphic { get => m_ShowMaskGraphic; set => m_ShowMaskGraphic = value; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class RectMask2D : UIBehaviour
    {
        [SerializeField] Vector4 m_Padding;
        [SerializeField] Vector2Int m_Softness;
        public Vector4 padding { get => m_Padding; set => m_Padding = value; }
        public Vector2Int softness { get => m_Softness; set => m_Softness = value; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        protected Graphic graphic => GetComponent<Graphic>();
    }

    public class Shadow : BaseMeshEffect
    {
        [SerializeField] Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] Vector2 m_EffectDistance = new Vector2(1f, -1f);
        [SerializeField] bool m_UseGraphicAlpha = true;
        public Color effectColor { get => m_EffectColor; set => m_EffectColor = value; }
        public Vector2 effectDistance { get => m_EffectDistance; set => m_EffectDistance = value; }
        public bool useGraphicAlpha { get => m_UseGraphicAlpha; set => m_UseGraphicAlpha = value; }
    }

    public class Outline : Shadow { }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public enum Unit { Centimeters = 0, Millimeters = 1, Inches = 2, Points = 3, Picas = 4 }

        [SerializeField] ScaleMode m_UiScaleMode;
        [SerializeField] float m_ReferencePixelsPerUnit = 100f;
        [SerializeField] float m_ScaleFactor = 1f;
        [SerializeField] Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] ScreenMatchMode m_ScreenMatchMode;
        [SerializeField] float m_MatchWidthOrHeight;
        [SerializeField] Unit m_PhysicalUnit = Unit.Points;
        [SerializeField] float m_FallbackScreenDPI = 96f, m_DefaultSpriteDPI = 96f, m_DynamicPixelsPerUnit = 1f;

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set => m_UiScaleMode = value; }
        public float referencePixelsPerUnit { get => m_ReferencePixelsPerUnit; set => m_ReferencePixelsPerUnit = value; }
        public float scaleFactor { get => m_ScaleFactor; set => m_ScaleFactor = Mathf.Max(0.01f, value); }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set => m_ReferenceResolution = value; }
        public ScreenMatchMode screenMatchMode { get => m_ScreenMatchMode; set => m_ScreenMatchMode = value; }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set => m_MatchWidthOrHeight = value; }
        public Unit physicalUnit { get => m_PhysicalUnit; set => m_PhysicalUnit = value; }
        public float fallbackScreenDPI { get => m_FallbackScreenDPI; set => m_FallbackScreenDPI = value; }
        public float defaultSpriteDPI { get => m_DefaultSpriteDPI; set => m_DefaultSpriteDPI = value; }
        public float dynamicPixelsPerUnit { get => m_DynamicPixelsPerUnit; set => m_DynamicPixelsPerUnit = value; }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None = 0, TwoD = 1, ThreeD = 2, All = 3 }
        [SerializeField] bool m_IgnoreReversedGraphics = true;
        [SerializeField] BlockingObjects m_BlockingObjects;
        public bool ignoreReversedGraphics { get => m_IgnoreReversedGraphics; set => m_IgnoreReversedGraphics = value; }
        public BlockingObjects blockingObjects { get => m_BlockingObjects; set => m_BlockingObjects = value; }

        /// <summary>The stand-in's raycast: the host's pointer object (UiInput.PointerOver) when it lies under this raycaster's canvas.</summary>
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            GameObject over = UiInput.PointerOver;
            if (over == null || !over.activeInHierarchy || !over.transform.IsChildOf(transform)) return;
            resultAppendList.Add(new RaycastResult { gameObject = over, module = this, screenPosition = eventData != null ? eventData.position : UiInput.PointerPosition });
        }
    }
}
