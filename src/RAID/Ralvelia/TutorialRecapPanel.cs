/*
 * Builds and runs a full-screen recap overlay: a centered 1280×720 window with a header, three
 * side-by-side cards (title banner, framed illustration and body text) and a confirm button.
 * EnsureLayout finds each piece by child name or creates it, so serialized references, an existing
 * hierarchy and fresh objects all end up in the same layout. Awake builds the layout, wires the
 * button and, in play mode, hides the panel. Show fills the header and cards, activates the
 * overlay, moves the panel to the front and plays a scale-and-fade tween. HideImmediate, reached
 * from the button or called directly, stops the tween, hides the overlay, stops it blocking input,
 * then fires the callback that Show stored and clears it.
 */
using System;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Full-screen tutorial recap: title "Запомните",
    /// three ornate framed cards (ALLFRAME sprite), text under each.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TutorialRecapPanel : MonoBehaviour
    {
        private const string FrameSpritePath = "Assets/_Project/Ralvelia/Image/UI_mutation_selection/ALLFRAME.png";

        /// <summary>
        /// Fixed palette used by EnsureLayout and BuildCard. FrameFallback tints a card frame only
        /// when no frame sprite is assigned, and FrameHole fills the dark area behind each
        /// illustration.
        /// </summary>
        private static readonly Color OverlayBurgundy = new Color(0.42f, 0.12f, 0.12f, 0.94f);
        private static readonly Color WindowBg = new Color(0.28f, 0.08f, 0.08f, 0.35f);
        private static readonly Color TitleBanner = new Color(0.93f, 0.88f, 0.78f, 1f);
        private static readonly Color TitleInk = new Color(0.18f, 0.12f, 0.08f, 1f);
        private static readonly Color FrameFallback = new Color(0.72f, 0.72f, 0.72f, 1f);
        private static readonly Color FrameHole = new Color(0.06f, 0.05f, 0.05f, 1f);
        private static readonly Color BodyBox = new Color(0.10f, 0.10f, 0.18f, 0.96f);
        private static readonly Color TextMain = new Color(0.96f, 0.95f, 0.92f, 1f);
        private static readonly Color ButtonBg = new Color(0.28f, 0.34f, 0.22f, 1f);

        [SerializeField] private RectTransform _overlayRoot;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Text _headerText;
        [SerializeField] private RectTransform _cardsRoot;
        /// <summary>
        /// The code expects exactly three entries. Any other length, or null, makes EnsureLayout
        /// take the full build path and makes EnsureCards replace the array with three views built
        /// from children named Card1 to Card3.
        /// </summary>
        [SerializeField] private CardView[] _cards;
        [SerializeField] private Button _okButton;
        /// <summary>
        /// When null, ApplyFrameSprites draws each card frame as a plain grey rectangle instead of
        /// a sliced sprite.
        /// </summary>
        [SerializeField] private Sprite _frameSprite;

        /// <summary>
        /// Callback for the current Show. HideImmediate invokes it once and then clears it, so a
        /// second hide does not fire it again.
        /// </summary>
        private Action _onClosed;
        private bool _isShown;
        /// <summary>
        /// Cached reference to the overlay child named "Window". It is looked up lazily because
        /// serialized setups may not assign it. The appear tween scales it, and a hide resets its
        /// scale.
        /// </summary>
        private RectTransform _window;

        public bool IsShown => _isShown;

        /// <summary>
        /// Moves this panel last among its siblings so it renders on top
        /// of other panels in the same canvas.
        /// </summary>
        public void BringToFront()
        {
            // When the object is inactive or the component is disabled, this does nothing and the
            // sibling order stays unchanged.
            if (!isActiveAndEnabled)
            {
                return;
            }

            transform.SetAsLastSibling();
        }

        private void Awake()
        {
            // Builds the layout first so that _okButton exists before WireOk. WireOk is called
            // again here because the EnsureLayout fast path returns before it wires the button.
            EnsureLayout();
            WireOk();
            // Outside play mode the layout is built but left visible, and no close callback is
            // involved.
            if (Application.isPlaying)
            {
                HideImmediate();
            }
        }

        private void OnDestroy()
        {
            // Stops the appear tween so its callback cannot write to the window or canvas group
            // after they are destroyed. Removing the listener leaves no handler pointing at this
            // component.
            KillTween();
            if (_okButton != null)
            {
                _okButton.onClick.RemoveListener(OnOkClicked);
            }
        }

        /// <summary>
        /// Shows the recap. The cards array is matched to the three card views by index, and a null
        /// or short array blanks the remaining cards. onClosed runs when the panel is next hidden.
        /// </summary>
        public void Show(string title, TutorialRecapCardData[] cards, Action onClosed = null)
        {
            EnsureLayout();
            // Guard for the case where no overlay could be resolved. In that case nothing is shown
            // and onClosed is never stored.
            if (_overlayRoot == null)
            {
                return;
            }

            if (_headerText != null)
            {
                // A null, empty or whitespace-only title hides the header object instead of
                // showing blank text. For example, "  Tips " is shown as "Tips".
                bool hasTitle = !string.IsNullOrWhiteSpace(title);
                _headerText.gameObject.SetActive(hasTitle);
                if (hasTitle)
                {
                    _headerText.text = title.Trim();
                }
            }

            // Cards are filled before activation, so the first visible frame already holds the new
            // text and sprites.
            ApplyCards(cards);

            gameObject.SetActive(true);
            // Stored once active: a first Show wakes the panel, and Awake's HideImmediate would fire it at once.
            _onClosed = onClosed;
            _overlayRoot.gameObject.SetActive(true);
            // Moves the panel to the end of its siblings so it renders above earlier panels in the
            // same canvas.
            transform.SetAsLastSibling();

            // The panel starts blocking clicks to the UI behind it right away, although its alpha
            // is 0 until the tween advances.
            if (_canvasGroup != null)
            {
                _canvasGroup.blocksRaycasts = true;
                _canvasGroup.interactable = true;
            }

            _isShown = true;
            PlayAppear();
        }

        /// <summary>
        /// Can be called when the panel is already hidden. It still resets the state and fires any
        /// stored callback.
        /// </summary>
        public void HideImmediate()
        {
            KillTween();
            _isShown = false;

            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
                _canvasGroup.blocksRaycasts = false;
                _canvasGroup.interactable = false;
            }

            if (_window != null)
            {
                // Undoes any partial scale, such as 0.95, left by an appear tween that was killed
                // midway.
                _window.localScale = Vector3.one;
            }

            if (_overlayRoot != null)
            {
                _overlayRoot.gameObject.SetActive(false);
            }

            // The callback is copied and cleared before it is invoked. If it calls Show again, the
            // new onClosed it stores is kept rather than wiped.
            Action closed = _onClosed;
            _onClosed = null;
            closed?.Invoke();
        }

        /// <summary>
        /// Card views are matched to data by index. Missing data gives empty title and body and no
        /// illustration. Data beyond the number of views is ignored.
        /// </summary>
        private void ApplyCards(TutorialRecapCardData[] cards)
        {
            if (_cards == null)
            {
                return;
            }

            for (int i = 0; i < _cards.Length; i++)
            {
                CardView view = _cards[i];
                if (view == null)
                {
                    continue;
                }

                // With cards of length 1, view 0 gets cards[0] and views 1 and 2 get null, so they
                // show blank text.
                TutorialRecapCardData data = cards != null && i < cards.Length ? cards[i] : null;
                string title = data != null ? data.Title : string.Empty;
                string body = data != null ? data.Body : string.Empty;
                Sprite illustration = data != null ? data.Illustration : null;

                if (view.Title != null)
                {
                    view.Title.text = title;
                }

                if (view.Body != null)
                {
                    view.Body.text = body;
                }

                if (view.Illustration != null)
                {
                    view.Illustration.sprite = illustration;
                    // Disabled when there is no sprite, because an enabled Image without a sprite
                    // would draw a solid white box inside the frame.
                    view.Illustration.enabled = illustration != null;
                    view.Illustration.preserveAspect = true;
                    view.Illustration.color = Color.white;
                }
            }
        }

        /// <summary>
        /// Restarts the appear animation from scale 0.9 and alpha 0. Any running tween is killed
        /// first, so repeated Show calls do not stack animations.
        /// </summary>
        private void PlayAppear()
        {
            if (_window == null && _overlayRoot != null)
            {
                _window = _overlayRoot.Find("Window") as RectTransform;
            }

            KillTween();
            if (_window != null)
            {
                _window.localScale = Vector3.one * 0.9f;
            }

            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
            }

            // The tween is keyed on the window when there is one, and on this component otherwise.
            // KillTween kills both keys, so whichever was used gets stopped.
            object target = _window != null ? _window : this;
            DOTween.To(t =>
            {
                if (_window != null)
                {
                    // The window scale and canvas alpha follow the same progress value t. For
                    // example, at t = 0.5 the scale is 0.95 and the alpha is 0.5. OutCubic makes
                    // most of the change happen early in the 0.34 duration.
                    _window.localScale = Vector3.one * Mathf.LerpUnclamped(0.9f, 1f, t);
                }
                if (_canvasGroup != null)
                {
                    _canvasGroup.alpha = t;
                }
            }, 0.34f, Ease.OutCubic, target);
        }

        private void KillTween()
        {
            if (_window != null)
            {
                // Both possible targets are killed, because _window may have been null when the
                // tween started and found afterwards.
                DOTween.Kill(_window, false);
            }
            DOTween.Kill(this, false);
        }

        private void WireOk()
        {
            if (_okButton == null)
            {
                return;
            }

            // Removing the listener before adding it keeps a single registration, even though
            // Awake and EnsureLayout can both call this.
            _okButton.onClick.RemoveListener(OnOkClicked);
            _okButton.onClick.AddListener(OnOkClicked);
        }

        private void OnOkClicked()
        {
            // Closing through the button goes straight to HideImmediate, with no fade-out.
            HideImmediate();
        }

        /// <summary>
        /// Safe to call repeatedly. Every child is looked up by name before it is created, so later
        /// runs reuse the objects from earlier runs and only reapply sizes, colors and wiring.
        /// </summary>
        public void EnsureLayout()
        {
            ResolveFrameSprite();

            if (_window == null && _overlayRoot != null)
            {
                _window = _overlayRoot.Find("Window") as RectTransform;
            }

            // Fast path for a fully wired panel, such as one set up through serialized fields. It
            // only reapplies the cards-root rect and the frame sprites and builds nothing.
            if (_overlayRoot != null && _canvasGroup != null && _cardsRoot != null
                && _cards != null && _cards.Length == 3 && _okButton != null)
            {
                ApplyCardsRootRect();
                ApplyFrameSprites();
                return;
            }

            // The panel's own rect is stretched to fill its parent, so the overlay can cover the
            // whole canvas.
            RectTransform self = GetComponent<RectTransform>();
            if (self == null)
            {
                self = gameObject.AddComponent<RectTransform>();
            }
            StretchFull(self);

            if (_canvasGroup == null)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
                if (_canvasGroup == null) _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            if (_overlayRoot == null)
            {
                Transform existing = transform.Find("Overlay");
                // Reuses a child named "Overlay" if one exists; otherwise it creates one with an
                // Image.
                GameObject overlayGo = existing != null ? existing.gameObject : new GameObject("Overlay", typeof(RectTransform), typeof(Image));
                overlayGo.transform.SetParent(transform, false);
                _overlayRoot = overlayGo.GetComponent<RectTransform>();
                StretchFull(_overlayRoot);
            }

            Image overlayImage = _overlayRoot.GetComponent<Image>();
            if (overlayImage == null)
            {
                overlayImage = _overlayRoot.gameObject.AddComponent<Image>();
            }
            overlayImage.color = OverlayBurgundy;
            // The overlay acts as a raycast target, so clicks outside the window are caught and do
            // not reach the UI underneath.
            overlayImage.raycastTarget = true;

            // The window is always centered at a fixed 1280×720, whether it was just created or
            // already existed.
            Transform windowTransform = _overlayRoot.Find("Window");
            RectTransform windowRt;
            if (windowTransform == null)
            {
                var go = new GameObject("Window", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(_overlayRoot, false);
                windowRt = go.GetComponent<RectTransform>();
            }
            else
            {
                windowRt = windowTransform as RectTransform;
            }

            windowRt.anchorMin = new Vector2(0.5f, 0.5f);
            windowRt.anchorMax = new Vector2(0.5f, 0.5f);
            windowRt.pivot = new Vector2(0.5f, 0.5f);
            windowRt.sizeDelta = new Vector2(1280f, 720f);

            Image windowImage = windowRt.GetComponent<Image>();
            if (windowImage == null)
            {
                windowImage = windowRt.gameObject.AddComponent<Image>();
            }
            windowImage.color = WindowBg;
            windowImage.raycastTarget = true;

            // Deactivates any children of the window named Title, Body or Border, so they do not
            // draw alongside the generated header and cards.
            HideLegacyChildren(windowRt);
            _window = windowRt;

            // A newly created header gets default text at size 26. Show later replaces that text,
            // or hides the header when the title is blank.
            if (_headerText == null)
            {
                Transform t = windowRt.Find("Header");
                if (t == null)
                {
                    var go = new GameObject("Header", typeof(RectTransform), typeof(Text));
                    go.transform.SetParent(windowRt, false);
                    var rt = go.GetComponent<RectTransform>();
                    rt.anchorMin = new Vector2(0f, 1f);
                    rt.anchorMax = new Vector2(1f, 1f);
                    rt.pivot = new Vector2(0.5f, 1f);
                    // The header band occupies 18 to 54 units below the window top. The cards root
                    // starts 64 units down, leaving a 10-unit gap.
                    rt.anchoredPosition = new Vector2(0f, -18f);
                    rt.sizeDelta = new Vector2(-48f, 36f);
                    _headerText = go.GetComponent<Text>();
                    UiFont.Apply(_headerText, 26, FontStyle.Bold, TextAnchor.MiddleCenter, UiChrome.TitleGold);
                    _headerText.text = "Запомните";
                }
                else
                {
                    _headerText = t.GetComponent<Text>();
                }
            }

            if (_cardsRoot == null)
            {
                Transform t = windowRt.Find("Cards");
                if (t == null)
                {
                    var go = new GameObject("Cards", typeof(RectTransform), typeof(HorizontalLayoutGroup));
                    go.transform.SetParent(windowRt, false);
                    _cardsRoot = go.GetComponent<RectTransform>();
                }
                else
                {
                    _cardsRoot = t as RectTransform;
                }
            }

            // These anchors are set again by ApplyCardsRootRect, which also sets the offsets that
            // define the card area.
            _cardsRoot.anchorMin = new Vector2(0f, 0f);
            _cardsRoot.anchorMax = new Vector2(1f, 1f);
            ApplyCardsRootRect();

            // The horizontal group gives the three cards equal widths. Inside the 1280 window the
            // card area is 1280 − 72 = 1208 wide, so each card is (1208 − 2×28) / 3 = 384 wide.
            HorizontalLayoutGroup hlg = _cardsRoot.GetComponent<HorizontalLayoutGroup>();
            if (hlg == null)
            {
                hlg = _cardsRoot.gameObject.AddComponent<HorizontalLayoutGroup>();
            }
            hlg.padding = new RectOffset(0, 0, 0, 0);
            hlg.spacing = 28f;
            hlg.childAlignment = TextAnchor.MiddleCenter;
            hlg.childControlWidth = true;
            hlg.childControlHeight = true;
            hlg.childForceExpandWidth = true;
            hlg.childForceExpandHeight = true;

            // EnsureCards needs _cardsRoot to be set, because new cards are parented under it.
            EnsureCards();

            if (_okButton == null)
            {
                Transform t = windowRt.Find("OkButton");
                if (t == null)
                {
                    var go = new GameObject("OkButton", typeof(RectTransform), typeof(Image), typeof(Button));
                    go.transform.SetParent(windowRt, false);
                    var rt = go.GetComponent<RectTransform>();
                    rt.anchorMin = new Vector2(0.5f, 0f);
                    rt.anchorMax = new Vector2(0.5f, 0f);
                    rt.pivot = new Vector2(0.5f, 0f);
                    // The button spans 22 to 62 units above the window bottom, below the card
                    // area, which starts at 78.
                    rt.anchoredPosition = new Vector2(0f, 22f);
                    rt.sizeDelta = new Vector2(180f, 40f);
                    var img = go.GetComponent<Image>();
                    img.color = ButtonBg;
                    _okButton = go.GetComponent<Button>();
                    _okButton.targetGraphic = img;

                    var labelGo = new GameObject("Label", typeof(RectTransform), typeof(Text));
                    labelGo.transform.SetParent(go.transform, false);
                    var labelRt = labelGo.GetComponent<RectTransform>();
                    StretchFull(labelRt);
                    var label = labelGo.GetComponent<Text>();
                    UiFont.Apply(label, 17, FontStyle.Bold, TextAnchor.MiddleCenter, TextMain);
                    label.text = "Понятно";
                }
                else
                {
                    _okButton = t.GetComponent<Button>();
                }
            }

            // Wiring happens on every full build, including when the button was found rather than
            // created.
            WireOk();
        }

        /// <summary>
        /// When three views already exist, this only refreshes their frames. Otherwise it rebuilds
        /// the array from children Card1 to Card3, reusing any that exist.
        /// </summary>
        private void EnsureCards()
        {
            if (_cards != null && _cards.Length == 3)
            {
                ApplyFrameSprites();
                return;
            }

            _cards = new CardView[3];
            for (int i = 0; i < 3; i++)
            {
                string cardName = "Card" + (i + 1);
                Transform existing = _cardsRoot.Find(cardName);
                RectTransform cardRt;
                if (existing == null)
                {
                    var go = new GameObject(cardName, typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
                    go.transform.SetParent(_cardsRoot, false);
                    cardRt = go.GetComponent<RectTransform>();
                }
                else
                {
                    cardRt = existing as RectTransform;
                }

                LayoutElement le = cardRt.GetComponent<LayoutElement>();
                if (le == null)
                {
                    le = cardRt.gameObject.AddComponent<LayoutElement>();
                }
                // Equal flexible widths split the row evenly. The 280 minimum per card needs 3×280
                // + 56 = 896 units, which fits inside the 1208-unit card area.
                le.flexibleWidth = 1f;
                le.flexibleHeight = 1f;
                le.minWidth = 280f;

                VerticalLayoutGroup vlg = cardRt.GetComponent<VerticalLayoutGroup>();
                if (vlg == null)
                {
                    vlg = cardRt.gameObject.AddComponent<VerticalLayoutGroup>();
                }
                vlg.padding = new RectOffset(0, 0, 0, 0);
                vlg.spacing = 12f;
                vlg.childAlignment = TextAnchor.UpperCenter;
                vlg.childControlWidth = true;
                // The card's vertical group sets each part's width to the card width but leaves
                // part heights alone.
                vlg.childControlHeight = false;
                vlg.childForceExpandWidth = true;
                vlg.childForceExpandHeight = false;

                _cards[i] = BuildCard(cardRt);
            }

            ApplyFrameSprites();
        }

        /// <summary>
        /// Builds or finds one card's parts in this order: title banner, media area (hole,
        /// illustration and frame), and body box. It returns a view holding the four elements that
        /// ApplyCards and ApplyFrameSprites update.
        /// </summary>
        private CardView BuildCard(RectTransform cardRt)
        {
            var view = new CardView();

            // Title parchment banner.
            Transform titleTr = cardRt.Find("TitleBanner");
            RectTransform titleRt;
            if (titleTr == null)
            {
                var go = new GameObject("TitleBanner", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
                go.transform.SetParent(cardRt, false);
                titleRt = go.GetComponent<RectTransform>();
            }
            else
            {
                titleRt = titleTr as RectTransform;
            }

            LayoutElement titleLe = titleRt.GetComponent<LayoutElement>();

            if (titleLe == null) titleLe = titleRt.gameObject.AddComponent<LayoutElement>();
            // The banner holds a fixed 40-unit height and stretches across the card width.
            titleLe.preferredHeight = 40f;
            titleLe.minHeight = 40f;
            titleLe.flexibleWidth = 1f;

            Image titleImg = titleRt.GetComponent<Image>();

            if (titleImg == null) titleImg = titleRt.gameObject.AddComponent<Image>();
            titleImg.color = TitleBanner;
            titleImg.raycastTarget = false;

            Transform titleLblTr = titleRt.Find("Label");
            Text titleLbl;
            if (titleLblTr == null)
            {
                var go = new GameObject("Label", typeof(RectTransform), typeof(Text));
                go.transform.SetParent(titleRt, false);
                StretchFull(go.GetComponent<RectTransform>());
                titleLbl = go.GetComponent<Text>();
            }
            else
            {
                titleLbl = titleLblTr.GetComponent<Text>();
            }
            UiFont.Apply(titleLbl, 18, FontStyle.Bold, TextAnchor.MiddleCenter, TitleInk);
            titleLbl.raycastTarget = false;
            view.Title = titleLbl;

            // Ornate frame container.
            Transform mediaTr = cardRt.Find("Media");
            RectTransform mediaRt;
            if (mediaTr == null)
            {
                var go = new GameObject("Media", typeof(RectTransform), typeof(LayoutElement));
                go.transform.SetParent(cardRt, false);
                mediaRt = go.GetComponent<RectTransform>();
            }
            else
            {
                mediaRt = mediaTr as RectTransform;
            }

            LayoutElement mediaLe = mediaRt.GetComponent<LayoutElement>();

            if (mediaLe == null) mediaLe = mediaRt.gameObject.AddComponent<LayoutElement>();
            // The media area is preferred at 280 tall and may shrink to 220. Its flexible height
            // lets it take up spare vertical space.
            mediaLe.preferredHeight = 280f;
            mediaLe.minHeight = 220f;
            mediaLe.flexibleWidth = 1f;
            mediaLe.flexibleHeight = 1f;

            // Dark letterbox behind the ornate sprite.
            Transform holeTr = mediaRt.Find("Hole");
            RectTransform holeRt;
            if (holeTr == null)
            {
                var go = new GameObject("Hole", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(mediaRt, false);
                holeRt = go.GetComponent<RectTransform>();
            }
            else
            {
                holeRt = holeTr as RectTransform;
            }
            StretchFull(holeRt);
            // The dark hole is inset 18 units on each side, so its edges sit under the frame's
            // border.
            holeRt.offsetMin = new Vector2(18f, 18f);
            holeRt.offsetMax = new Vector2(-18f, -18f);
            Image holeImg = holeRt.GetComponent<Image>();
            if (holeImg == null) holeImg = holeRt.gameObject.AddComponent<Image>();
            holeImg.color = FrameHole;
            holeImg.raycastTarget = false;

            // Illustration centered INSIDE the hole (inset from frame bars).
            Transform illTr = mediaRt.Find("Illustration");
            RectTransform illRt;
            if (illTr == null)
            {
                var go = new GameObject("Illustration", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(mediaRt, false);
                illRt = go.GetComponent<RectTransform>();
            }
            else
            {
                illRt = illTr as RectTransform;
            }
            StretchFull(illRt);
            // The illustration is inset 22 units, which is 4 units inside the hole edge, so a dark
            // margin stays visible around it.
            illRt.offsetMin = new Vector2(22f, 22f);
            illRt.offsetMax = new Vector2(-22f, -22f);
            Image illImg = illRt.GetComponent<Image>();
            if (illImg == null) illImg = illRt.gameObject.AddComponent<Image>();
            illImg.color = Color.white;
            illImg.preserveAspect = true;
            illImg.raycastTarget = false;
            // Starts hidden. ApplyCards enables it only when a card supplies an illustration
            // sprite.
            illImg.enabled = false;
            view.Illustration = illImg;

            // Frame overlay (ALLFRAME PNG stretched Image.Type.Sliced).
            Transform frameTr = mediaRt.Find("Frame");
            RectTransform frameRt;
            if (frameTr == null)
            {
                var go = new GameObject("Frame", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(mediaRt, false);
                frameRt = go.GetComponent<RectTransform>();
            }
            else
            {
                frameRt = frameTr as RectTransform;
            }
            StretchFull(frameRt);

            Image frameImage = frameRt.GetComponent<Image>();

            if (frameImage == null) frameImage = frameRt.gameObject.AddComponent<Image>();
            frameImage.raycastTarget = false;
            view.Frame = frameImage;
            // Placed last among the media children so the frame draws over both the hole and the
            // illustration.
            frameRt.SetAsLastSibling();

            // Body plate under the frame.
            Transform bodyBoxTr = cardRt.Find("BodyBox");
            RectTransform bodyBoxRt;
            if (bodyBoxTr == null)
            {
                var go = new GameObject("BodyBox", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
                go.transform.SetParent(cardRt, false);
                bodyBoxRt = go.GetComponent<RectTransform>();
            }
            else
            {
                bodyBoxRt = bodyBoxTr as RectTransform;
            }

            LayoutElement bodyLe = bodyBoxRt.GetComponent<LayoutElement>();

            if (bodyLe == null) bodyLe = bodyBoxRt.gameObject.AddComponent<LayoutElement>();
            // The body box is preferred at 180 tall and has a minimum of 140.
            bodyLe.preferredHeight = 180f;
            bodyLe.minHeight = 140f;
            bodyLe.flexibleWidth = 1f;

            Image bodyBoxImg = bodyBoxRt.GetComponent<Image>();

            if (bodyBoxImg == null) bodyBoxImg = bodyBoxRt.gameObject.AddComponent<Image>();
            bodyBoxImg.color = BodyBox;
            bodyBoxImg.raycastTarget = false;

            Transform bodyLblTr = bodyBoxRt.Find("Label");
            Text bodyLbl;
            if (bodyLblTr == null)
            {
                var go = new GameObject("Label", typeof(RectTransform), typeof(Text));
                go.transform.SetParent(bodyBoxRt, false);
                var lblRt = go.GetComponent<RectTransform>();
                StretchFull(lblRt);
                lblRt.offsetMin = new Vector2(14f, 12f);
                lblRt.offsetMax = new Vector2(-14f, -12f);
                bodyLbl = go.GetComponent<Text>();
            }
            else
            {
                bodyLbl = bodyLblTr.GetComponent<Text>();
            }
            UiFont.Apply(bodyLbl, 14, FontStyle.Normal, TextAnchor.UpperLeft, TextMain);
            // Text wraps at the box width but is not clipped vertically, so long body text can
            // extend below the box.
            bodyLbl.horizontalOverflow = HorizontalWrapMode.Wrap;
            bodyLbl.verticalOverflow = VerticalWrapMode.Overflow;
            bodyLbl.lineSpacing = 1.1f;
            bodyLbl.raycastTarget = false;
            view.Body = bodyLbl;

            return view;
        }

        /// <summary>
        /// Card area inside the window: 36 units from each side, 78 from the bottom (above the
        /// button) and 64 from the top (below the header). This gives a 1208×578 area in the
        /// 1280×720 window.
        /// </summary>
        private void ApplyCardsRootRect()
        {
            if (_cardsRoot == null)
            {
                return;
            }
            _cardsRoot.anchorMin = Vector2.zero;
            _cardsRoot.anchorMax = Vector2.one;
            _cardsRoot.pivot = new Vector2(0.5f, 0.5f);
            _cardsRoot.offsetMin = new Vector2(36f, 78f);
            _cardsRoot.offsetMax = new Vector2(-36f, -64f);
            // Resets any scale left over from an earlier edit, so the computed rect is shown as it
            // is.
            _cardsRoot.localScale = Vector3.one;
        }

        private void ApplyFrameSprites()
        {
            if (_cards == null)
            {
                return;
            }

            for (int i = 0; i < _cards.Length; i++)
            {
                CardView view = _cards[i];
                // Views that are null, or that have no frame image, are skipped.
                if (view?.Frame == null)
                {
                    continue;
                }

                if (_frameSprite != null)
                {
                    view.Frame.sprite = _frameSprite;
                    view.Frame.type = Image.Type.Sliced;
                    view.Frame.color = Color.white;
                    // With the center unfilled, only the sliced border is drawn, and the
                    // illustration stays visible through the middle.
                    view.Frame.fillCenter = false;
                    // A higher multiplier draws the sliced borders thinner on screen than the
                    // sprite's own pixel density would.
                    view.Frame.pixelsPerUnitMultiplier = 8f;
                }
                else
                {
                    // Without a sprite, the frame becomes a plain grey rectangle covering the
                    // whole media area.
                    view.Frame.sprite = null;
                    view.Frame.type = Image.Type.Simple;
                    view.Frame.color = FrameFallback;
                }
            }
        }

        private void ResolveFrameSprite()
        {
            if (_frameSprite != null)
            {
                return;
            }
        }

        /// <summary>
        /// Deactivates, and does not destroy, window children named Title, Body and Border if they
        /// exist.
        /// </summary>
        private static void HideLegacyChildren(RectTransform window)
        {
            HideChild(window, "Title");
            HideChild(window, "Body");
            HideChild(window, "Border");
        }

        /// <summary>
        /// A missing child is ignored.
        /// </summary>
        private static void HideChild(Transform parent, string name)
        {
            Transform child = parent.Find(name);
            if (child != null)
            {
                child.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Makes the rect exactly fill its parent. Callers that need an inset set offsetMin and
        /// offsetMax afterwards.
        /// </summary>
        private static void StretchFull(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Holds references to the four elements per card that ApplyCards and ApplyFrameSprites
        /// update. It is serializable so that a wired panel keeps them and can use the EnsureLayout
        /// fast path.
        /// </summary>
        [Serializable]
        private sealed class CardView
        {
            public Text Title;
            public Image Frame;
            public Image Illustration;
            public Text Body;
        }
    }
}
