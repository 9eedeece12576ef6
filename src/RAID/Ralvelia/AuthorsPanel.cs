/*
 * Builds and runs a fullscreen credits overlay for Unity UI. On setup it either creates the whole
 * hierarchy in code or finds existing children by fixed path names. It then bakes a ribbon of
 * logo, header, role and name rows inside a masked viewport. Show fades a CanvasGroup in and
 * starts a per-frame scroll that moves the ribbon up on unscaled time, wrapping by one block
 * height. Hide fades out, deactivates the root and runs the callback given to Show. EnsureOn is
 * the static entry that finds or creates the panel under a parent and bakes it at once.
 */
using System;
using System.Collections.Generic;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Fullscreen credits panel: theme-styled backdrop, vertically auto-scrolling logo/names ribbon with mask,
    /// and a styled Back footer. Built fully in code when the hierarchy is missing (parent-fix pattern).
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class AuthorsPanel : MonoBehaviour
    {
        /// <summary>
        /// Ribbon travel in UI units per second. Update advances it with unscaled time, so a zero
        /// timeScale does not stop the credits.
        /// </summary>
        private const float ScrollSpeed = 38f;
        private const float FadeInDuration = 0.28f;
        private const float FadeOutDuration = 0.22f;
        /// <summary>
        /// Width of every text row and of the ribbon. It matches the 720-unit viewport width set by
        /// the viewport's ±360 horizontal offsets.
        /// </summary>
        private const float ContentWidth = 720f;
        private const float LogoHeight = 160f;
        private const float RoleGap = 28f;
        private const float NameLineHeight = 34f;
        private const float RoleLineHeight = 28f;
        /// <summary>
        /// Empty space added below each baked block, so the last name scrolls fully out before the
        /// repeated logo appears.
        /// </summary>
        private const float LoopPadding = 120f;

        private static readonly Color CreditsGold = MenuUiTheme.AccentGold;
        /// <summary>
        /// Tint used for the header row and the role rows.
        /// </summary>
        private static readonly Color CreditsMuted = new Color(0.9098039f, 0.78431374f, 0.2901961f, 0.72f);

        [SerializeField] private RectTransform _root;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private RectTransform _ribbon;
        [SerializeField] private Sprite _logoSprite;
        [SerializeField] private AuthorCreditEntry[] _authors;
        /// <summary>
        /// Height of one baked credits block, which is the distance after which the scroll wraps.
        /// Show, Update and StartScroll treat any value at or below 1 as not baked.
        /// </summary>
        [SerializeField] private float _loopHeight;
        [SerializeField] private bool _buildIfMissing = true;
        /// <summary>
        /// Printed as the header row under the logo in every block.
        /// </summary>
        [SerializeField] private string _copyrightLine = "NORTHWIND GAMES Copyright 2026";

        private bool _visible;
        /// <summary>
        /// Set after the first footer wiring, so repeated EnsureSetup calls skip the Back-button
        /// lookup.
        /// </summary>
        private bool _wired;
        private bool _scrolling;
        /// <summary>
        /// Current ribbon offset. It starts at minus the viewport height, grows each frame, and
        /// stays in [0, _loopHeight) after the first wrap.
        /// </summary>
        private float _scrollY;
        private float _scrollStartY;
        /// <summary>
        /// Callback from the latest Show, consumed by Hide. It is cleared before it runs, so it
        /// runs at most once per Show.
        /// </summary>
        private Action _onClosed;

        public bool IsVisible => _visible;

        public void Show(Action onClosed = null)
        {
            // Setup may build the hierarchy. If building is off and no root is found, the method
            // returns and onClosed is never stored.
            EnsureSetup();
            if (_root == null)
            {
                return;
            }

            // A ribbon that was never baked is baked on first show, so the credits have rows to scroll.
            if (_loopHeight <= 1f)
            {
                BakeRibbonContent();
            }

            _onClosed = onClosed;
            // Stops any fade still running from an earlier Show or Hide, because fades pass this
            // component as their last argument, the same object given to Kill.
            DOTween.Kill(this);
            if (_ribbon != null)
            {
                DOTween.Kill(_ribbon);
            }

            _root.gameObject.SetActive(true);
            _visible = true;
            // Moves the panel to the end of its parent's children so Unity UI draws it above
            // sibling menus.
            transform.SetAsLastSibling();

            if (_canvasGroup != null)
            {
                // Alpha starts at zero but input is enabled at once, so the panel blocks clicks to
                // menus behind it during the fade-in.
                _canvasGroup.alpha = 0f;
                _canvasGroup.blocksRaycasts = true;
                _canvasGroup.interactable = true;
                DOTween.To(
                    t =>
                    {
                        // Skips the write if the CanvasGroup was destroyed while the tween runs.
                        if (_canvasGroup != null)
                        {
                            _canvasGroup.alpha = t;
                        }
                    },
                    FadeInDuration,
                    Ease.OutCubic,
                    this);
            }

            // The scroll restarts from below the viewport, so every Show plays the credits from
            // the logo.
            StartScroll();
        }

        public void Hide()
        {
            // Returns early only when the panel is already marked hidden and its root is missing
            // or inactive. Either a visible flag or an active root is enough to proceed.
            if (!_visible && (_root == null || !_root.gameObject.activeSelf))
            {
                return;
            }

            _visible = false;
            StopScroll();
            // The callback is copied to a local and the field is cleared first. A Show during the
            // fade-out can then store a new callback without this fade running it.
            Action closed = _onClosed;
            _onClosed = null;

            DOTween.Kill(this);

            // With no CanvasGroup there is nothing to fade, so the root is deactivated and the
            // callback runs immediately.
            if (_canvasGroup == null)
            {
                if (_root != null)
                {
                    _root.gameObject.SetActive(false);
                }

                closed?.Invoke();
                return;
            }

            // Input is turned off before the fade starts, so clicks during the fade reach whatever
            // is behind the panel.
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.interactable = false;

            // The fade starts from the current alpha, not 1, so it stays continuous when Hide
            // interrupts a fade-in. For example, at alpha 0.4 the setter moves alpha from 0.4 to 0
            // as its progress goes from 0 to 1.
            float startAlpha = _canvasGroup.alpha;
            DOTween.To(
                t =>
                {
                    if (_canvasGroup != null)
                    {
                        _canvasGroup.alpha = Mathf.LerpUnclamped(startAlpha, 0f, t);
                    }
                },
                FadeOutDuration,
                Ease.InOutSine,
                this).OnComplete(() =>
            {
                // Deactivation and the callback wait until the fade completes.
                if (_root != null)
                {
                    _root.gameObject.SetActive(false);
                }

                closed?.Invoke();
            });
        }

        public void EnsureSetup()
        {
            // A missing or empty author list is replaced with the built-in defaults, so the ribbon
            // always has rows.
            if (_authors == null || _authors.Length == 0)
            {
                _authors = CreateDefaultAuthors();
            }

            // The hierarchy is built only when no root is assigned and building is allowed.
            // Otherwise references are resolved from the fixed names BuildHierarchy gives its
            // objects.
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

            // A panel not marked visible is forced to alpha zero with input off, so running setup
            // never reveals it.
            if (!_visible)
            {
                SetVisibleState(false);
            }
        }

        /// <summary>
        /// Updates the stored sprite, which later bakes use, and the logo images already built.
        /// These are the static one under the root and every ribbon child named "Logo", one per
        /// baked block. A null sprite disables each image so no blank white box shows.
        /// </summary>
        public void SetLogo(Sprite logo)
        {
            _logoSprite = logo;

            Transform logoSourceOnRoot = transform.Find("AuthorsRoot/Logo");
            if (logoSourceOnRoot != null)
            {
                Image image = logoSourceOnRoot.GetComponent<Image>();
                if (image != null)
                {
                    image.sprite = logo;
                    image.enabled = logo != null;
                    image.preserveAspect = true;
                }
            }

            if (_ribbon == null)
            {
                return;
            }

            for (int i = 0; i < _ribbon.childCount; i++)
            {
                Transform child = _ribbon.GetChild(i);
                if (child == null || child.name != "Logo")
                {
                    continue;
                }

                Image image = child.GetComponent<Image>();
                if (image == null)
                {
                    continue;
                }

                image.sprite = logo;
                image.enabled = logo != null;
                image.preserveAspect = true;
            }
        }

        /// <summary>
        /// Stops the scroll and any tweens keyed to this component or to the ribbon when the object
        /// is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            _scrolling = false;
            DOTween.Kill(this);
            if (_ribbon != null)
            {
                DOTween.Kill(_ribbon);
            }
        }

        private void Update()
        {
            // Nothing moves while stopped, without a ribbon, or before a block height exists. That
            // check also keeps the wrap loop below from spinning on a zero height.
            if (!_scrolling || _ribbon == null || _loopHeight <= 1f)
            {
                return;
            }

            _scrollY += ScrollSpeed * Time.unscaledDeltaTime;
            // The ribbon holds two identical blocks, so offset L shows the second block exactly
            // where offset 0 showed the first, and the jump is invisible. With L = 1034 and an
            // offset of 1040, the ribbon is placed at 6. The loop also handles a frame delta that
            // spans more than one height.
            while (_scrollY >= _loopHeight)
            {
                _scrollY -= _loopHeight;
            }

            ApplyRibbonY(_scrollY);
        }

        /// <summary>
        /// Fills only references that are still null, using the same names and paths BuildHierarchy
        /// creates. A renamed child is not found, and its reference stays null.
        /// </summary>
        private void ResolveMissingRefs()
        {
            if (_root == null)
            {
                _root = transform.Find("AuthorsRoot") as RectTransform;
            }

            if (_canvasGroup == null)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
            }

            if (_ribbon == null)
            {
                _ribbon = transform.Find("AuthorsRoot/Viewport/Ribbon") as RectTransform;
            }
        }

        /// <summary>
        /// Sets alpha and input together, so the panel is never invisible yet clickable, or visible
        /// yet inert, through this path.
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

        /// <summary>
        /// Finds the Back button by path. Removing the listener before adding it keeps a single
        /// Hide listener even if wiring runs again.
        /// </summary>
        private void WireFooter()
        {
            Transform backTransform = transform.Find("AuthorsRoot/Footer/Btn_Back");
            if (backTransform == null)
            {
                return;
            }

            Button backButton = backTransform.GetComponent<Button>();
            if (backButton == null)
            {
                return;
            }

            backButton.onClick.RemoveListener(Hide);
            backButton.onClick.AddListener(Hide);
        }

        /// <summary>
        /// Rebakes from scratch: it destroys the old rows, builds the block twice with the second
        /// directly under the first, and sizes the ribbon to two block heights. The second copy is
        /// what makes the wrap in Update seamless.
        /// </summary>
        private void BakeRibbonContent()
        {
            if (_ribbon == null)
            {
                return;
            }

            for (int i = _ribbon.childCount - 1; i >= 0; i--)
            {
                DestroyChild(_ribbon.GetChild(i).gameObject);
            }

            // Guards against an empty list separately from EnsureSetup.
            AuthorCreditEntry[] source = (_authors != null && _authors.Length > 0)
                ? _authors
                : CreateDefaultAuthors();

            float blockHeight = BuildCreditsBlock(source, 0f);
            BuildCreditsBlock(source, -blockHeight);

            _loopHeight = blockHeight;
            // Resets the ribbon to the viewport top; StartScroll repositions it before scrolling.
            _ribbon.anchoredPosition = Vector2.zero;
            _ribbon.sizeDelta = new Vector2(ContentWidth, blockHeight * 2f);
        }

        /// <summary>
        /// Lays rows top-down from yOffset, subtracting each row's height from a running y, and
        /// returns the block height plus LoopPadding. Logo 172, gap 18, header 32 and gap 36 make
        /// 258. Each role group adds 28 + 8 + 34 per name + 28. The default list has six roles and
        /// eight names, giving 258 + 6×64 + 8×34 + 120 = 1034.
        /// </summary>
        private float BuildCreditsBlock(AuthorCreditEntry[] source, float yOffset)
        {
            float y = yOffset;

            y -= CreateLogoRow(y);
            y -= 18f;

            y -= CreateCenteredLine("Header", y, _copyrightLine, 20, FontStyle.Normal, CreditsMuted, 32f);
            y -= RoleGap + 8f;

            // Groups come in order of first appearance. Later names with the same role are pulled
            // up under that role's first group rather than kept in array order.
            List<RoleGroup> groups = GroupByRole(source);
            for (int g = 0; g < groups.Count; g++)
            {
                RoleGroup group = groups[g];

                y -= CreateCenteredLine("Role_" + g, y, group.Role, 18, FontStyle.Normal, CreditsMuted, RoleLineHeight);
                y -= 8f;

                for (int n = 0; n < group.Names.Count; n++)
                {
                    y -= CreateCenteredLine("Name_" + g + "_" + n, y, group.Names[n], 26, FontStyle.Bold, CreditsGold, NameLineHeight);
                }

                y -= RoleGap;
            }

            return (yOffset - y) + LoopPadding;
        }

        /// <summary>
        /// Each block gets its own image named "Logo", which is how SetLogo finds every copy. The
        /// returned 172 is the 160-unit logo plus a 12-unit gap. A null sprite hides the image but
        /// keeps its space, so row spacing is the same with or without a logo.
        /// </summary>
        private float CreateLogoRow(float y)
        {
            GameObject logoGo = new GameObject("Logo", typeof(RectTransform), typeof(Image)) { layer = 5 };
            logoGo.transform.SetParent(_ribbon, false);
            RectTransform logoRow = logoGo.GetComponent<RectTransform>();
            logoRow.anchorMin = new Vector2(0.5f, 1f);
            logoRow.anchorMax = new Vector2(0.5f, 1f);
            logoRow.pivot = new Vector2(0.5f, 1f);
            logoRow.anchoredPosition = new Vector2(0f, y);
            logoRow.sizeDelta = new Vector2(520f, LogoHeight);

            Image logo = logoGo.GetComponent<Image>();
            logo.color = Color.white;
            logo.preserveAspect = true;
            logo.raycastTarget = false;

            if (_logoSprite != null)
            {
                logo.sprite = _logoSprite;
                logo.enabled = true;
            }
            else
            {
                logo.enabled = false;
            }

            return LogoHeight + 12f;
        }

        /// <summary>
        /// All rows share a top-center anchor and pivot, so y is the distance down from the
        /// ribbon's top edge, as a negative value. The given height, not the rendered text size,
        /// advances the layout.
        /// </summary>
        private float CreateCenteredLine(string name, float y, string content, int fontSize, FontStyle style, Color color, float height)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text)) { layer = 5 };
            go.transform.SetParent(_ribbon, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, y);
            rt.sizeDelta = new Vector2(ContentWidth, height);

            Text text = go.GetComponent<Text>();
            ApplyFont(text, fontSize, style, TextAnchor.UpperCenter, color);
            text.text = content ?? string.Empty;

            return height;
        }

        /// <summary>
        /// Forces a layout pass so the viewport reports its real height on the frame the panel is
        /// activated. Starting at minus that height puts the ribbon's top edge at the viewport's
        /// bottom edge, so the credits rise into view from an empty frame.
        /// </summary>
        private void StartScroll()
        {
            if (_ribbon == null || _loopHeight <= 1f)
            {
                _scrolling = false;
                return;
            }

            Canvas.ForceUpdateCanvases();
            _scrollStartY = -GetViewportHeight();
            _scrollY = _scrollStartY;
            ApplyRibbonY(_scrollY);
            _scrolling = true;
        }

        /// <summary>
        /// Clearing the flag stops the Update-driven scroll; the Kill call stops any tween targeted
        /// at the ribbon.
        /// </summary>
        private void StopScroll()
        {
            _scrolling = false;
            if (_ribbon != null)
            {
                DOTween.Kill(_ribbon);
            }
        }

        /// <summary>
        /// X is pinned to 0, keeping the ribbon horizontally centered.
        /// </summary>
        private void ApplyRibbonY(float y)
        {
            if (_ribbon != null)
            {
                _ribbon.anchoredPosition = new Vector2(0f, y);
            }
        }

        /// <summary>
        /// Treats the ribbon's parent as the viewport. It returns 800 when the parent is not a
        /// RectTransform or its rect has not been laid out yet (height 1 or less).
        /// </summary>
        private float GetViewportHeight()
        {
            if (_ribbon != null && _ribbon.parent is RectTransform viewport)
            {
                float h = viewport.rect.height;
                if (h > 1f)
                {
                    return h;
                }
            }

            return 800f;
        }

        /// <summary>
        /// Groups names by trimmed role using ordinal, case-sensitive matching. "Art" and " Art"
        /// merge, but "art" forms its own group. Null entries are skipped. A blank role gets a
        /// fixed default label, and a blank name becomes a dash.
        /// </summary>
        private static List<RoleGroup> GroupByRole(AuthorCreditEntry[] source)
        {
            List<RoleGroup> list = new List<RoleGroup>();
            Dictionary<string, int> index = new Dictionary<string, int>(StringComparer.Ordinal);

            for (int i = 0; i < source.Length; i++)
            {
                AuthorCreditEntry entry = source[i];
                if (entry == null)
                {
                    continue;
                }

                string role = string.IsNullOrWhiteSpace(entry.Role) ? "Команда" : entry.Role.Trim();
                string name = string.IsNullOrWhiteSpace(entry.DisplayName) ? "—" : entry.DisplayName.Trim();

                // The dictionary maps a role to its index in the list, and the list keeps groups
                // in first-appearance order.
                if (!index.TryGetValue(role, out int slot))
                {
                    slot = list.Count;
                    index[role] = slot;
                    list.Add(new RoleGroup { Role = role, Names = new List<string>() });
                }

                list[slot].Names.Add(name);
            }

            return list;
        }

        /// <summary>
        /// Runs only when there is no root. It reuses or adds a CanvasGroup on this object and
        /// stretches the object over its parent. It then creates children in this sibling order:
        /// backdrop, title, logo, viewport, footer, so everything after the backdrop draws on top
        /// of it. The root is left inactive and invisible until Show.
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

            _root = CreateChild("AuthorsRoot", transform);
            StretchFull(_root);

            CreateBackdrop(_root);
            CreateCornerTitle(_root);
            CreateLogo(_root);
            CreateViewport(_root);
            CreateFooter(_root);

            _root.gameObject.SetActive(false);
            SetVisibleState(false);
        }

        /// <summary>
        /// A near-opaque fill that is a raycast target, so clicks on any empty part of the panel
        /// stop here instead of reaching menus underneath.
        /// </summary>
        private void CreateBackdrop(RectTransform parent)
        {
            GameObject backdrop = new GameObject("Backdrop", typeof(RectTransform), typeof(Image)) { layer = 5 };
            backdrop.transform.SetParent(parent, false);
            StretchFull(backdrop.GetComponent<RectTransform>());
            backdrop.GetComponent<Image>().color = new Color(0.01f, 0.01f, 0.02f, 0.96f);
            backdrop.GetComponent<Image>().raycastTarget = true;
        }

        private void CreateCornerTitle(RectTransform parent)
        {
            GameObject go = new GameObject("Title", typeof(RectTransform), typeof(Text)) { layer = 5 };
            go.transform.SetParent(parent, false);
            RectTransform title = go.GetComponent<RectTransform>();
            title.anchorMin = new Vector2(1f, 1f);
            title.anchorMax = new Vector2(1f, 1f);
            title.pivot = new Vector2(1f, 1f);
            title.anchoredPosition = new Vector2(-48f, -28f);
            title.sizeDelta = new Vector2(320f, 48f);
            ApplyFont(go.GetComponent<Text>(), 36, FontStyle.Bold, TextAnchor.UpperRight, MenuUiTheme.AccentGold);
            go.GetComponent<Text>().text = "Авторы";
        }

        /// <summary>
        /// A static logo above the viewport, created inactive, so only the ribbon logos show unless
        /// something activates it. SetLogo still keeps its sprite current.
        /// </summary>
        private void CreateLogo(RectTransform parent)
        {
            GameObject logoGo = new GameObject("Logo", typeof(RectTransform), typeof(Image)) { layer = 5 };
            logoGo.transform.SetParent(parent, false);
            RectTransform logo = logoGo.GetComponent<RectTransform>();
            logo.anchorMin = new Vector2(0.5f, 1f);
            logo.anchorMax = new Vector2(0.5f, 1f);
            logo.pivot = new Vector2(0.5f, 1f);
            logo.anchoredPosition = new Vector2(0f, -28f);
            logo.sizeDelta = new Vector2(520f, LogoHeight);

            Image image = logoGo.GetComponent<Image>();
            image.color = Color.white;
            image.preserveAspect = true;
            image.raycastTarget = false;
            if (_logoSprite != null)
            {
                image.sprite = _logoSprite;
            }
            else
            {
                image.enabled = false;
            }

            logoGo.SetActive(false);
        }

        /// <summary>
        /// Centered horizontally and stretched vertically, leaving 88 units at the bottom for the
        /// 72-unit footer and 36 at the top. RectMask2D clips ribbon rows outside this rect. The
        /// viewport image is almost fully transparent and takes no raycasts.
        /// </summary>
        private void CreateViewport(RectTransform parent)
        {
            RectTransform viewport = CreateChild("Viewport", parent);
            viewport.anchorMin = new Vector2(0.5f, 0f);
            viewport.anchorMax = new Vector2(0.5f, 1f);
            viewport.pivot = new Vector2(0.5f, 0.5f);
            viewport.offsetMin = new Vector2(-360f, 88f);
            viewport.offsetMax = new Vector2(360f, -36f);

            viewport.gameObject.AddComponent<RectMask2D>();
            Image viewportBg = viewport.gameObject.AddComponent<Image>();
            viewportBg.color = new Color(1f, 1f, 1f, 0.01f);
            viewportBg.raycastTarget = false;

            _ribbon = CreateChild("Ribbon", viewport);
            _ribbon.anchorMin = new Vector2(0.5f, 1f);
            _ribbon.anchorMax = new Vector2(0.5f, 1f);
            _ribbon.pivot = new Vector2(0.5f, 1f);
            _ribbon.anchoredPosition = Vector2.zero;
            // BakeRibbonContent later sets this height to two block heights.
            _ribbon.sizeDelta = new Vector2(ContentWidth, 800f);
        }

        /// <summary>
        /// A bottom strip holding the Back button 48,24 from its lower-left corner, found by
        /// WireFooter under the name "Btn_Back". The button image is fully clear, so only the label
        /// shows, but the image is still the Button's target graphic.
        /// </summary>
        private void CreateFooter(RectTransform parent)
        {
            RectTransform footer = CreateChild("Footer", parent);
            footer.anchorMin = new Vector2(0f, 0f);
            footer.anchorMax = new Vector2(1f, 0f);
            footer.pivot = new Vector2(0.5f, 0f);
            footer.anchoredPosition = Vector2.zero;
            footer.sizeDelta = new Vector2(0f, 72f);

            GameObject backGo = new GameObject("Btn_Back", typeof(RectTransform), typeof(Image), typeof(Button))
            {
                layer = 5
            };
            backGo.transform.SetParent(footer, false);
            RectTransform backButton = backGo.GetComponent<RectTransform>();
            backButton.anchorMin = Vector2.zero;
            backButton.anchorMax = Vector2.zero;
            backButton.pivot = Vector2.zero;
            backButton.anchoredPosition = new Vector2(48f, 24f);
            backButton.sizeDelta = new Vector2(220f, 40f);
            backGo.GetComponent<Image>().color = Color.clear;

            GameObject labelGo = new GameObject("Label", typeof(RectTransform), typeof(Text)) { layer = 5 };
            labelGo.transform.SetParent(backGo.transform, false);
            StretchFull(labelGo.GetComponent<RectTransform>());
            Text label = labelGo.GetComponent<Text>();
            ApplyFont(label, 26, FontStyle.Normal, TextAnchor.MiddleLeft, MenuUiTheme.AccentGold);
            label.text = "←  Назад";

            Button backButtonComponent = backGo.GetComponent<Button>();
            backButtonComponent.targetGraphic = backGo.GetComponent<Image>();
        }

        /// <summary>
        /// Fallback list of eight entries across six roles. Two of the roles repeat, and
        /// GroupByRole merges them.
        /// </summary>
        private static AuthorCreditEntry[] CreateDefaultAuthors()
        {
            return new[]
            {
                Entry("juniper", "Саунд-колдунья", "J", new Color(0.25f, 0.55f, 0.35f)),
                Entry("Dawnquill", "Нарративных дел мастер", "D", new Color(0.30f, 0.50f, 0.30f)),
                Entry("AldoVance", "3D-чародей", "A", new Color(0.25f, 0.40f, 0.65f)),
                Entry("DeltaGrey", "3D-чародей", "D", new Color(0.20f, 0.35f, 0.60f)),
                Entry("Rowan_Fox", "2D-волшебница", "R", new Color(0.20f, 0.55f, 0.50f)),
                Entry("Kestrel", "Повелительница", "K", new Color(0.55f, 0.40f, 0.55f)),
                Entry("r1verst0ne", "Unity-воин", "R", new Color(0.55f, 0.35f, 0.25f)),
                Entry("Dorian_Vale", "Unity-воин", "D", new Color(0.35f, 0.45f, 0.70f))
            };
        }

        /// <summary>
        /// Fills every entry field, with BadgeValue fixed at 10.
        /// </summary>
        private static AuthorCreditEntry Entry(string name, string role, string initial, Color color)
        {
            return new AuthorCreditEntry
            {
                DisplayName = name,
                Role = role,
                Initial = initial,
                AvatarColor = color,
                BadgeValue = 10
            };
        }

        /// <summary>
        /// Creates a bare RectTransform child. Passing false to SetParent keeps local values, so
        /// the object's layout is relative to its new parent.
        /// </summary>
        private static RectTransform CreateChild(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform)) { layer = 5 };
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Anchors to the parent's full rect with zero offsets and resets scale to 1.
        /// </summary>
        private static void StretchFull(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localScale = Vector3.one;
        }

        /// <summary>
        /// Shared text styling. Overflow is on in both directions, so rows never wrap or truncate
        /// inside their rect and clipping is left to the viewport mask. The font lookup tries one
        /// built-in font and falls back to the other when the first returns null.
        /// </summary>
        private static void ApplyFont(Text text, int size, FontStyle style, TextAnchor align, Color color)
        {
            Font font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (font == null)
            {
                font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }

            text.font = font;
            text.fontSize = size;
            text.fontStyle = style;
            text.alignment = align;
            text.color = color;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
        }

        /// <summary>
        /// UnityEngine.Object.Destroy removes the object at the end of the current frame, not
        /// immediately.
        /// </summary>
        private static void DestroyChild(GameObject go)
        {
            UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// Ensures a wired surface exists under <paramref name="parent"/>.
        /// </summary>
        public static AuthorsPanel EnsureOn(Transform parent, Sprite logo)
        {
            // An existing child named "AuthorsPanel" that carries the component is reused. Its
            // logo is refreshed and setup rerun, but the ribbon is not rebaked.
            Transform existing = parent.Find("AuthorsPanel");
            if (existing != null)
            {
                AuthorsPanel surface = existing.GetComponent<AuthorsPanel>();
                if (surface != null)
                {
                    surface.SetLogo(logo);
                    surface.EnsureSetup();
                    return surface;
                }
            }

            // A new panel gets its CanvasGroup up front, so BuildHierarchy finds it instead of
            // adding another.
            GameObject go = new GameObject("AuthorsPanel", typeof(RectTransform), typeof(CanvasGroup), typeof(AuthorsPanel))
            {
                layer = 5
            };
            go.transform.SetParent(parent, false);
            StretchFull(go.GetComponent<RectTransform>());

            AuthorsPanel panel = go.GetComponent<AuthorsPanel>();
            // These fields are set before EnsureSetup so that building uses this logo and the
            // default authors.
            panel._logoSprite = logo;
            panel._authors = CreateDefaultAuthors();
            panel._buildIfMissing = true;
            panel.EnsureSetup();
            // Baking here sets the block height before any Show. Turning building off afterwards
            // means later EnsureSetup calls only resolve references.
            panel.BakeRibbonContent();
            panel._buildIfMissing = false;
            return panel;
        }

        /// <summary>
        /// One role heading and its names, in the order the names were first seen.
        /// </summary>
        private sealed class RoleGroup
        {
            public string Role;
            public List<string> Names;
        }
    }
}
