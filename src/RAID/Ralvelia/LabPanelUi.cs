using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Code-built UI shared by the lab panels: the host canvas, plain children and texts on the UI
    /// layer, and the scrolling list panel of the flask pickers with its rows.
    /// </summary>
    internal static class LabPanelUi
    {
        private const int UiLayer = 5;

        /// <summary>The parts of a list panel its controller keeps.</summary>
        internal readonly struct ListPanel
        {
            public readonly RectTransform Panel;
            public readonly CanvasGroup Group;
            public readonly Text Title;
            public readonly RectTransform Content;

            public ListPanel(RectTransform panel, CanvasGroup group, Text title, RectTransform content)
            {
                Panel = panel;
                Group = group;
                Title = title;
                Content = content;
            }
        }

        /// <summary>
        /// Inside a canvas the UI is built under <paramref name="owner"/> itself, so
        /// LabInteractionController recognises it as blocking UI through GetComponentInParent;
        /// otherwise the owner gets its own overlay canvas child named <paramref name="canvasName"/>.
        /// </summary>
        public static RectTransform ResolveHost(Component owner, string canvasName, int sortingOrder)
        {
            if (owner.transform is RectTransform own && owner.GetComponentInParent<Canvas>(true) != null)
                return own;

            GameObject go = new GameObject(canvasName, typeof(RectTransform), typeof(Canvas),
                typeof(CanvasScaler), typeof(GraphicRaycaster)) { layer = UiLayer };
            go.transform.SetParent(owner.transform, false);
            Canvas canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingOrder = sortingOrder;
            CanvasScaler scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            return (RectTransform)go.transform;
        }

        public static RectTransform CreateChild(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform)) { layer = UiLayer };
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>Fills the parent: full anchors, zero offsets.</summary>
        public static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>A parent-filling text that takes no clicks.</summary>
        public static Text CreateText(Transform parent, string name, string value, int size, FontStyle style,
            TextAnchor anchor, Color color)
        {
            RectTransform rt = CreateChild(name, parent);
            Stretch(rt);
            Text text = rt.gameObject.AddComponent<Text>();
            UiFont.Apply(text, size, style, anchor, color);
            text.text = value;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Builds a hidden list panel under <paramref name="host"/>: a header with an empty title,
        /// a vertical scroll view whose rows go under <see cref="ListPanel.Content"/>, and a "Назад"
        /// button calling <paramref name="onBack"/>. Placement is left to the caller.
        /// </summary>
        public static ListPanel BuildListPanel(Transform host, string panelName, Vector2 size, UnityAction onBack)
        {
            RectTransform panel = CreateChild(panelName, host);
            panel.sizeDelta = size;
            Image bg = panel.gameObject.AddComponent<Image>();
            bg.color = UiChrome.PanelBg;
            CanvasGroup group = panel.gameObject.AddComponent<CanvasGroup>();

            RectTransform header = CreateChild("Header", panel);
            header.anchorMin = new Vector2(0f, 1f);
            header.anchorMax = new Vector2(1f, 1f);
            header.pivot = new Vector2(0.5f, 1f);
            header.sizeDelta = new Vector2(0f, 48f);
            header.anchoredPosition = Vector2.zero;
            Image headerBg = header.gameObject.AddComponent<Image>();
            headerBg.color = UiChrome.PanelHeader;
            headerBg.raycastTarget = false;
            Text title = CreateText(header, "Title", string.Empty, 17, FontStyle.Bold, TextAnchor.MiddleCenter,
                UiChrome.TitleGold);
            title.rectTransform.offsetMin = new Vector2(12f, 0f);
            title.rectTransform.offsetMax = new Vector2(-12f, 0f);

            RectTransform viewport = CreateChild("Viewport", panel);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(8f, 52f);
            viewport.offsetMax = new Vector2(-8f, -52f);
            Image viewportImage = viewport.gameObject.AddComponent<Image>();
            viewportImage.color = new Color(0f, 0f, 0f, 0.01f);
            viewport.gameObject.AddComponent<RectMask2D>();

            RectTransform content = CreateChild("Content", viewport);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = Vector2.zero;
            content.offsetMax = Vector2.zero;

            ScrollRect scroll = panel.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 24f;

            RectTransform back = CreateChild("BackButton", panel);
            back.anchorMin = new Vector2(0.5f, 0f);
            back.anchorMax = new Vector2(0.5f, 0f);
            back.pivot = new Vector2(0.5f, 0f);
            back.sizeDelta = new Vector2(160f, 38f);
            back.anchoredPosition = new Vector2(0f, 8f);
            Image backBg = back.gameObject.AddComponent<Image>();
            backBg.color = UiChrome.AccentDark;
            Button backButton = back.gameObject.AddComponent<Button>();
            backButton.targetGraphic = backBg;
            backButton.onClick.AddListener(onBack);
            CreateText(back, "Label", "Назад", 16, FontStyle.Bold, TextAnchor.MiddleCenter, UiChrome.OnAccent);

            group.alpha = 0f;
            panel.gameObject.SetActive(false);
            return new ListPanel(panel, group, title, content);
        }

        /// <summary>
        /// Destroys the rows under <paramref name="content"/>. Destroy is deferred to the end of the
        /// frame, so rows are placed by their own index rather than by the child count.
        /// </summary>
        public static void ClearRows(RectTransform content)
        {
            for (int i = content.childCount - 1; i >= 0; i--)
                Object.Destroy(content.GetChild(i).gameObject);
        }

        /// <summary>
        /// A list row: a card with a button calling <paramref name="onClick"/>, the icon at the
        /// left when there is one, the label, and at the right the note named
        /// <paramref name="noteName"/> unless <paramref name="note"/> is empty.
        /// </summary>
        public static Button CreateRow(RectTransform content, string name, int index, float rowHeight,
            string label, string noteName, string note, Color noteColor, UnityAction onClick, Sprite iconSprite)
        {
            RectTransform row = CreateRowRect(content, name, index, rowHeight);
            Image bg = row.gameObject.AddComponent<Image>();
            bg.color = UiChrome.CardBg;
            Button button = row.gameObject.AddComponent<Button>();
            button.targetGraphic = bg;
            button.onClick.AddListener(onClick);

            float textLeft = 10f;
            if (iconSprite != null)
            {
                RectTransform iconRt = CreateChild("Icon", row);
                iconRt.anchorMin = new Vector2(0f, 0.5f);
                iconRt.anchorMax = new Vector2(0f, 0.5f);
                iconRt.pivot = new Vector2(0f, 0.5f);
                iconRt.sizeDelta = new Vector2(rowHeight - 8f, rowHeight - 8f);
                iconRt.anchoredPosition = new Vector2(6f, 0f);
                Image icon = iconRt.gameObject.AddComponent<Image>();
                icon.sprite = iconSprite;
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                textLeft = rowHeight + 4f;
            }

            Text nameText = CreateText(row, "Name", label, 17, FontStyle.Bold, TextAnchor.MiddleLeft, UiChrome.Ink);
            nameText.rectTransform.offsetMin = new Vector2(textLeft, 2f);
            nameText.rectTransform.offsetMax = new Vector2(-120f, -2f);

            if (string.IsNullOrEmpty(note))
                return button;

            Text noteText = CreateText(row, noteName, note, 14, FontStyle.Normal, TextAnchor.MiddleRight, noteColor);
            noteText.rectTransform.anchorMin = new Vector2(1f, 0f);
            noteText.rectTransform.offsetMin = new Vector2(-120f, 2f);
            noteText.rectTransform.offsetMax = new Vector2(-10f, -2f);
            return button;
        }

        /// <summary>An unclickable row with an italic message, in the place of a list row.</summary>
        public static void CreateEmptyHint(RectTransform content, string message, int index, float rowHeight)
        {
            RectTransform row = CreateRowRect(content, "EmptyHint", index, rowHeight);
            CreateText(row, "Label", message, 15, FontStyle.Italic, TextAnchor.MiddleCenter, UiChrome.OnAccent);
        }

        /// <summary>
        /// The <paramref name="index"/>-th row slot from the top of <paramref name="content"/>: the
        /// full width less 4 on each side, 4 between rows.
        /// </summary>
        private static RectTransform CreateRowRect(RectTransform content, string name, int index, float rowHeight)
        {
            RectTransform row = CreateChild(name, content);
            row.anchorMin = new Vector2(0f, 1f);
            row.anchorMax = new Vector2(1f, 1f);
            row.pivot = new Vector2(0.5f, 1f);
            row.offsetMin = new Vector2(4f, 0f);
            row.offsetMax = new Vector2(-4f, 0f);
            row.anchoredPosition = new Vector2(0f, -4f - index * (rowHeight + 4f));
            row.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rowHeight);
            return row;
        }
    }
}
