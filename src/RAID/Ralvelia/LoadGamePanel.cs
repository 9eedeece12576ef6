/*
 * Shows a full-screen load-game menu that lists save slots from LoadGameSaveBrowser as
 * LoadGameSlotView cards and lets the player load or delete one. EnsureOn finds or creates the
 * panel under a parent. EnsureSetup then either builds the whole UI in code or finds an existing
 * hierarchy by child paths, and hooks the Back button to Hide once. Show rebuilds the card list
 * every time it opens, and a successful delete rebuilds it again. A load either goes to a
 * caller-supplied in-place callback or is recorded with PendingSaveLoad before SceneLoadingService
 * switches scenes. Visibility is held both by the root's active flag and by the CanvasGroup's
 * alpha, raycast and interactable flags.
 */
using Landenia.Saving;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Экран «Загрузить игру». Loads JSON save data from
    /// <see cref="Application.persistentDataPath"/>/Saves, shows slot cards with
    /// play time + a stat value, and supports Load / Delete.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LoadGamePanel : MonoBehaviour
    {
        /// <summary>
        /// Layer given to every GameObject this class creates.
        /// </summary>
        private const int UiLayer = 5;

        /// <summary>
        /// When true and _root is unset, EnsureSetup builds the UI in code instead of searching for
        /// it. EnsureOn turns it on for its first build and off again afterwards.
        /// </summary>
        [SerializeField] private bool _buildIfMissing = true;
        /// <summary>
        /// Scene OnLoadSlot uses when a save has no scene name. EnsureOn overwrites it on every
        /// call.
        /// </summary>
        [SerializeField] private string _fallbackSceneName = "TestPelneniaScene";

        [SerializeField] private RectTransform _root;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private RectTransform _content;
        [SerializeField] private Text _emptyText;

        private bool _visible;
        /// <summary>
        /// Set after the first EnsureSetup so the Back listener is hooked only once.
        /// </summary>
        private bool _wired;
        /// <summary>
        /// _onClosed runs at most once, on the next Hide. _inPlaceLoad, when set, replaces the
        /// scene-switch path in OnLoadSlot.
        /// </summary>
        private System.Action _onClosed;
        private System.Action<LoadGameSlotInfo> _inPlaceLoad;

        /// <summary>
        /// Views for the cards currently built. ClearSlots empties it before each rebuild.
        /// </summary>
        private readonly System.Collections.Generic.List<LoadGameSlotView> _slots = new System.Collections.Generic.List<LoadGameSlotView>();

        public bool IsVisible => _visible;

        /// <summary>
        /// Does nothing if no root could be built or found. Callbacks from an earlier Show are
        /// replaced, not chained.
        /// </summary>
        public void Show(System.Action onClosed = null, System.Action<LoadGameSlotInfo> inPlaceLoad = null)
        {
            EnsureSetup();
            if (_root == null)
            {
                return;
            }

            _onClosed = onClosed;
            _inPlaceLoad = inPlaceLoad;
            // The list is re-read from disk before the root becomes active, so saves written since
            // the last opening appear.
            RefreshList();
            _root.gameObject.SetActive(true);
            SetVisibleState(true);
            _visible = true;
            // Moves the panel to the end of its parent's children so it draws over its siblings.
            transform.SetAsLastSibling();
        }

        public void Hide()
        {
            if (_root != null)
            {
                _root.gameObject.SetActive(false);
            }
            SetVisibleState(false);
            _visible = false;
            _inPlaceLoad = null;

            // The callback is cleared before it runs, so it fires at most once. A callback that
            // calls Show again keeps the new callback it registers.
            var cb = _onClosed;
            _onClosed = null;
            cb?.Invoke();
        }

        /// <summary>
        /// Can be called repeatedly. It builds only while _root is missing and building is allowed;
        /// otherwise it looks up any missing references by path.
        /// </summary>
        public void EnsureSetup()
        {
            if (_root == null && _buildIfMissing)
            {
                BuildHierarchy();
            }
            else
            {
                ResolveMissingRefs();
            }

            if (!_wired)
            {
                WireFooter();
                _wired = true;
            }

            // Keeps a panel that is not shown transparent and non-blocking, even when its
            // references were just found on an active object.
            if (!_visible)
            {
                SetVisibleState(false);
            }
        }

        private void ResolveMissingRefs()
        {
            // Unity's overloaded null test, so an unassigned or destroyed reference is looked up
            // again here.
            if (_root == null)
            {
                // These paths match the names BuildHierarchy gives, so a hierarchy built earlier
                // by this class can be found again.
                _root = transform.Find("LoadRoot") as RectTransform;
            }
            if (_canvasGroup == null)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
            }
            if (_content == null)
            {
                _content = transform.Find("LoadRoot/Scroll/Viewport/Content") as RectTransform;
            }
            if (_emptyText == null)
            {
                var t = transform.Find("LoadRoot/Empty");
                if (t != null)
                {
                    _emptyText = t.GetComponent<Text>();
                }
            }
        }

        /// <summary>
        /// Without a CanvasGroup this does nothing, and the root's active flag alone controls
        /// visibility.
        /// </summary>
        private void SetVisibleState(bool visible)
        {
            if (_canvasGroup == null)
            {
                return;
            }
            _canvasGroup.alpha = visible ? 1f : 0f;
            _canvasGroup.blocksRaycasts = visible;
            _canvasGroup.interactable = visible;
        }

        private void WireFooter()
        {
            var back = transform.Find("LoadRoot/Footer/Btn_Back");
            if (back == null)
            {
                return;
            }
            var b = back.GetComponent<Button>();
            if (b == null)
            {
                return;
            }
            // Removing first keeps a single Hide listener even on a button that was already wired.
            b.onClick.RemoveListener(Hide);
            b.onClick.AddListener(Hide);
        }

        private void RefreshList()
        {
            // ListSlots returns slots newest first, so the cards run top to bottom in that order.
            ClearSlots();

            var list = LoadGameSaveBrowser.ListSlots();
            bool empty = list.Count == 0;
            if (_emptyText != null)
            {
                _emptyText.gameObject.SetActive(empty);
                _emptyText.text = "Нет сохранений";
            }

            // Without a content container, only the empty message is updated.
            if (_content == null || empty)
            {
                return;
            }

            for (int i = 0; i < list.Count; i++)
            {
                var go = new GameObject("Slot_" + i, typeof(RectTransform), typeof(LayoutElement), typeof(LoadGameSlotView));
                go.layer = UiLayer;
                go.transform.SetParent(_content, false);
                var le = go.GetComponent<LayoutElement>();
                // The layout group controls child height but does not force-expand it, so each
                // card is exactly 148 tall. For three saves the content is 8 + 3×148 + 2×14 + 8 =
                // 488 high.
                le.minHeight = 148f;
                le.preferredHeight = 148f;
                le.flexibleWidth = 1f;
                var view = go.GetComponent<LoadGameSlotView>();
                // Each card calls back into OnLoadSlot or OnDeleteSlot with its bound slot.
                view.Bind(list[i], OnLoadSlot, OnDeleteSlot);
                _slots.Add(view);
            }
        }

        private void ClearSlots()
        {
            _slots.Clear();
            if (_content == null)
            {
                return;
            }
            // Every child of _content is removed, including any not tracked in _slots.
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                var c = _content.GetChild(i);
                if (c != null)
                {
                    // Destroy is deferred to the end of the frame, so removed cards stay children
                    // of _content until then.
                    Destroy(c.gameObject);
                }
            }
        }

        private void OnLoadSlot(LoadGameSlotInfo slot)
        {
            if (slot == null)
            {
                return;
            }

            // The callback is captured and _onClosed cleared before Hide. Hide clears
            // _inPlaceLoad, and without this it would also fire the close callback.
            if (_inPlaceLoad != null)
            {
                var cb = _inPlaceLoad;
                _onClosed = null;
                Hide();
                cb(slot);
                return;
            }

            // A blank or whitespace scene name falls back to _fallbackSceneName.
            var scene = string.IsNullOrWhiteSpace(slot.SceneName) ? _fallbackSceneName : slot.SceneName;
            // A scene missing from the build list is only logged, and the panel stays open.
            if (!Application.CanStreamedLevelBeLoaded(scene))
            {
                Debug.LogWarning("Сцена «" + scene + "» не в Build Settings.");
                return;
            }

            // The slot and scene are recorded before the panel hides and the scene load starts.
            PendingSaveLoad.Request(slot.SlotId, scene);
            Hide();
            SceneLoadingService.Load(scene, "Загрузка сохранения…");
        }

        private void OnDeleteSlot(LoadGameSlotInfo slot)
        {
            if (slot == null)
            {
                return;
            }
            // On failure the error is logged and the cards are left as they were. On success the
            // list is rebuilt from disk.
            if (!LoadGameSaveBrowser.TryDelete(slot, out var error))
            {
                Debug.LogWarning(error);
                return;
            }
            RefreshList();
        }

        /// <summary>
        /// Adds a CanvasGroup if needed and stretches the panel over its parent. The root's
        /// children are created in order: backdrop, title, scroll list, empty message, footer, so
        /// later ones draw over earlier ones. The root ends inactive and hidden.
        /// </summary>
        private void BuildHierarchy()
        {
            if (_canvasGroup == null)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
            }
            if (_canvasGroup == null)
            {
                _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            StretchFull(GetComponent<RectTransform>());

            _root = CreateChild("LoadRoot", transform);
            StretchFull(_root);

            CreateBackdrop(_root);
            CreateTitle(_root);
            CreateScroll(_root);
            CreateEmpty(_root);
            CreateFooter(_root);

            _root.gameObject.SetActive(false);
            SetVisibleState(false);
        }

        private void CreateBackdrop(RectTransform parent)
        {
            var go = new GameObject("Backdrop", typeof(RectTransform), typeof(Image));
            go.layer = UiLayer;
            go.transform.SetParent(parent, false);
            StretchFull(go.GetComponent<RectTransform>());
            var img = go.GetComponent<Image>();
            img.color = new Color(0.02f, 0.04f, 0.1f, 0.92f);
            // The backdrop catches clicks so they don't reach UI behind the panel.
            img.raycastTarget = true;
        }

        private void CreateTitle(RectTransform parent)
        {
            var go = new GameObject("Title", typeof(RectTransform), typeof(Text));
            go.layer = UiLayer;
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // Anchored at the top centre, the 56 px title spans from 36 to 92 px below the top
            // edge.
            rt.anchoredPosition = new Vector2(0f, -36f);
            rt.sizeDelta = new Vector2(720f, 56f);
            ApplyFont(go.GetComponent<Text>(), 42, FontStyle.Bold, TextAnchor.MiddleCenter, MenuUiTheme.AccentGold);
            go.GetComponent<Text>().text = "Загрузить игру";
        }

        private void CreateScroll(RectTransform parent)
        {
            var scrollGo = new GameObject("Scroll", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            scrollGo.layer = UiLayer;
            scrollGo.transform.SetParent(parent, false);
            var scrollRt = scrollGo.GetComponent<RectTransform>();
            scrollRt.anchorMin = new Vector2(0.5f, 0f);
            scrollRt.anchorMax = new Vector2(0.5f, 1f);
            scrollRt.pivot = new Vector2(0.5f, 0.5f);
            // With both X anchors at the centre, these offsets are absolute. The list is 1040 px
            // wide and starts 96 px above the bottom, just over the 72 px footer. It ends 110 px
            // below the top, under the title.
            scrollRt.offsetMin = new Vector2(-520f, 96f);
            scrollRt.offsetMax = new Vector2(520f, -110f);
            scrollGo.GetComponent<Image>().color = Color.clear;

            var viewport = CreateChild("Viewport", scrollGo.transform);
            StretchFull(viewport);
            // RectMask2D clips cards scrolled outside the viewport. The almost transparent Image
            // gives the viewport a raycast target, so drags over empty space reach the ScrollRect.
            viewport.gameObject.AddComponent<RectMask2D>();
            viewport.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.01f);

            _content = CreateChild("Content", viewport);
            // Content is pinned to the top and stretched across the width. Its height comes from
            // the ContentSizeFitter below.
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.anchoredPosition = Vector2.zero;
            _content.sizeDelta = new Vector2(0f, 0f);

            var vlg = _content.gameObject.AddComponent<VerticalLayoutGroup>();
            vlg.childAlignment = TextAnchor.UpperCenter;
            vlg.spacing = 14f;
            vlg.padding = new RectOffset(8, 24, 8, 8);
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;

            var fitter = _content.gameObject.AddComponent<ContentSizeFitter>();
            // A preferred vertical fit makes the content as tall as its cards, which is the height
            // the ScrollRect scrolls against.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            var sbGo = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            sbGo.layer = UiLayer;
            sbGo.transform.SetParent(scrollGo.transform, false);
            var sbRt = sbGo.GetComponent<RectTransform>();
            sbRt.anchorMin = new Vector2(1f, 0f);
            sbRt.anchorMax = new Vector2(1f, 1f);
            sbRt.pivot = new Vector2(1f, 0.5f);
            // Pinned to the right edge with a right pivot, the 6 px bar sits 4 px outside the
            // list's right edge.
            sbRt.anchoredPosition = new Vector2(4f, 0f);
            sbRt.sizeDelta = new Vector2(6f, 0f);
            sbGo.GetComponent<Image>().color = new Color(0.2f, 0.18f, 0.12f, 0.5f);
            var sa = CreateChild("Sliding Area", sbGo.transform);
            StretchFull(sa);
            // The handle's track is inset 8 px from the top and bottom of the bar.
            sa.offsetMin = new Vector2(0f, 8f);
            sa.offsetMax = new Vector2(0f, -8f);
            var handle = CreateChild("Handle", sa);
            StretchFull(handle);
            handle.gameObject.AddComponent<Image>().color = MenuUiTheme.AccentGold;
            var sb = sbGo.GetComponent<Scrollbar>();
            sb.direction = Scrollbar.Direction.BottomToTop;
            sb.handleRect = handle;
            sb.targetGraphic = handle.GetComponent<Image>();
            // With BottomToTop direction, value 1 puts the handle at the top, matching a list that
            // starts at its first card.
            sb.value = 1f;

            var sr = scrollGo.GetComponent<ScrollRect>();
            sr.content = _content;
            sr.viewport = viewport;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 40f;
            sr.verticalScrollbar = sb;
            // AutoHide hides the bar when all cards fit inside the viewport.
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        private void CreateEmpty(RectTransform parent)
        {
            var go = new GameObject("Empty", typeof(RectTransform), typeof(Text));
            go.layer = UiLayer;
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(480f, 64f);
            _emptyText = go.GetComponent<Text>();
            ApplyFont(_emptyText, 24, FontStyle.Normal, TextAnchor.MiddleCenter, MenuUiTheme.LabelMuted);
            _emptyText.text = "Нет сохранений";
            // Starts hidden. RefreshList shows it only when there are no saves.
            go.SetActive(false);
        }

        private void CreateFooter(RectTransform parent)
        {
            var footer = CreateChild("Footer", parent);
            footer.anchorMin = new Vector2(0f, 0f);
            footer.anchorMax = new Vector2(1f, 0f);
            footer.pivot = new Vector2(0.5f, 0f);
            footer.anchoredPosition = Vector2.zero;
            // The footer is a 72 px strip along the bottom, stretched across the full width.
            footer.sizeDelta = new Vector2(0f, 72f);

            var backGo = new GameObject("Btn_Back", typeof(RectTransform), typeof(Image), typeof(Button));
            backGo.layer = UiLayer;
            backGo.transform.SetParent(footer, false);
            var backRt = backGo.GetComponent<RectTransform>();
            backRt.anchorMin = Vector2.zero;
            backRt.anchorMax = Vector2.zero;
            backRt.pivot = Vector2.zero;
            // Anchored to the footer's bottom-left corner, the button sits 48 px in and 24 px up.
            backRt.anchoredPosition = new Vector2(48f, 24f);
            backRt.sizeDelta = new Vector2(180f, 40f);
            // The clear Image stays the button's raycast target, so the whole 180×40 area is
            // clickable while only the label shows.
            backGo.GetComponent<Image>().color = Color.clear;
            var lbl = new GameObject("Label", typeof(RectTransform), typeof(Text)) { layer = UiLayer };
            lbl.transform.SetParent(backGo.transform, false);
            StretchFull(lbl.GetComponent<RectTransform>());
            var t = lbl.GetComponent<Text>();
            ApplyFont(t, 26, FontStyle.Normal, TextAnchor.MiddleLeft, MenuUiTheme.AccentGold);
            t.text = "Назад";
            var btn = backGo.GetComponent<Button>();
            btn.targetGraphic = backGo.GetComponent<Image>();
            btn.transition = Selectable.Transition.ColorTint;
        }

        /// <summary>
        /// worldPositionStays false keeps the new object's local values instead of adjusting them
        /// to the parent.
        /// </summary>
        private static RectTransform CreateChild(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform)) { layer = UiLayer };
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Anchors of 0 to 1 with zero offsets make the rect fill its parent exactly. Scale is
        /// reset to one.
        /// </summary>
        private static void StretchFull(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localScale = Vector3.one;
        }

        private static void ApplyFont(Text text, int size, FontStyle style, TextAnchor align, Color color)
        {
            // Tries one built-in font and falls back to the other if the first is missing.
            var f = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (f == null)
            {
                f = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }
            text.font = f;
            text.fontSize = size;
            text.fontStyle = style;
            text.alignment = align;
            text.color = color;
            // Labels take no raycasts, so clicks pass to the button or backdrop beneath. The
            // overflow modes stop text from wrapping or being cut at the rect's edges.
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
        }

        /// <summary>
        /// Find or create a root-level LoadGamePanel on <paramref name="parent"/>.
        /// </summary>
        public static LoadGamePanel EnsureOn(Transform parent, string fallbackSceneName)
        {
            // An existing child named LoadGamePanel is reused only if it carries this component.
            // Otherwise a new panel is created beside it.
            var existing = parent.Find("LoadGamePanel");
            if (existing != null)
            {
                var ex = existing.GetComponent<LoadGamePanel>();
                if (ex != null)
                {
                    ex._fallbackSceneName = fallbackSceneName;
                    ex.EnsureSetup();
                    return ex;
                }
            }

            var go = new GameObject("LoadGamePanel", typeof(RectTransform), typeof(CanvasGroup), typeof(LoadGamePanel));
            go.layer = UiLayer;
            go.transform.SetParent(parent, false);
            StretchFull(go.GetComponent<RectTransform>());
            var pnl = go.GetComponent<LoadGamePanel>();
            pnl._fallbackSceneName = fallbackSceneName;
            // Building is forced for the first setup and then turned off, so later EnsureSetup
            // calls only look references up again.
            pnl._buildIfMissing = true;
            pnl.EnsureSetup();
            pnl._buildIfMissing = false;
            return pnl;
        }
    }
}
