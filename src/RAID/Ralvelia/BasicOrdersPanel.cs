/*
 * Runs the slide-in sales panel, which lists the service's active orders as cards and rebuilds or
 * rebinds them when the service raises Changed. Awake finds a service if none is assigned, creates
 * the outside-click backdrop, caches the panel's resting position and snaps the panel to its
 * hidden offset. Show rebuilds the cards, then tweens position and alpha from the hidden offset to
 * the rest position and activates the backdrop. Hide tweens back from wherever the panel currently
 * is and finishes with ForceHideImmediate, which turns input off. Every tween targets _panelRoot,
 * so KillTween stops whichever one is running before a new one starts.
 */
using System.Collections.Generic;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Панель ПРОДАЖИ: список текущих контрактов из <see cref="BasicOrdersService"/> с анимацией
    /// выезда/появления карточек.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BasicOrdersPanel : MonoBehaviour
    {
        [SerializeField] private BasicOrdersService _service;
        [SerializeField] private RectTransform _panelRoot;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Text _titleText;
        [SerializeField] private Text _activeCountText;
        [SerializeField] private Button _closeButton;
        [SerializeField] private RectTransform _content;

        [Header("Animation")]
        [SerializeField] private float _showDuration = 0.35f;
        [SerializeField] private float _hideDuration = 0.28f;
        /// <summary>
        /// The hidden position is the rest position plus this X offset; with a rest of (20, 0) and
        /// -340 the panel hides at (-320, 0).
        /// </summary>
        [SerializeField] private float _hiddenOffsetX = -340f;
        [SerializeField] private Ease _showEase = Ease.OutCubic;
        [SerializeField] private Ease _hideEase = Ease.InOutSine;

        [Header("Scene layout")]
        [Tooltip("Если выкл — не двигает/не перекрашивает элементы панели (настраивай на сцене).")]
        [SerializeField] private bool _applyRuntimeChrome;

        private readonly List<BasicOrderCardView> _cards = new List<BasicOrderCardView>();
        /// <summary>
        /// Non-null only after Awake has run, so BindService also uses it as the "Awake already
        /// subscribed" marker.
        /// </summary>
        private OrdersPanelDismissBackdrop _dismissBackdrop;

        private Vector2 _restPosition;
        /// <summary>
        /// Once true, the rest position is never re-read, so later calls cannot overwrite it with a
        /// hidden or mid-tween position.
        /// </summary>
        private bool _restCached;
        private bool _isShown;
        private bool _wired;

        public bool IsShown => _isShown;

        /// <summary>
        /// Moves the Changed subscription to the new service; it is only added once Awake has run,
        /// so Awake supplies it otherwise.
        /// </summary>
        public void BindService(BasicOrdersService service)
        {
            // Rebinding the same service returns early, so Changed is never subscribed twice.
            if (_service == service)
            {
                return;
            }

            if (_service != null)
            {
                _service.Changed -= OnServiceChanged;
            }

            _service = service;

            if (_service != null && _dismissBackdrop != null)
            {
                _service.Changed += OnServiceChanged;
            }
        }

        private void Awake()
        {
            if (_service == null)
            {
                // Looks up the hierarchy first and then on this object, so an explicitly assigned
                // service always wins.
                _service = GetComponentInParent<BasicOrdersService>();
            }

            if (_service == null)
            {
                _service = GetComponent<BasicOrdersService>();
            }

            // Created before the subscription below, because BindService only subscribes once this
            // is non-null.
            _dismissBackdrop = new OrdersPanelDismissBackdrop(this, Hide);

            if (_applyRuntimeChrome)
            {
                ApplyPanelChrome();
            }

            WireButtons();
            // Must run before ForceHideImmediate, which moves the panel to the hidden offset;
            // caching afterwards would store the hidden spot as the rest position.
            CacheRest();

            if (Application.isPlaying)
            {
                ForceHideImmediate();
            }

            if (_service != null)
            {
                _service.Changed += OnServiceChanged;
            }
        }

        private void OnDisable()
        {
            // A disabled panel cannot be dismissed, so its backdrop is released while it stays
            // off.
            _dismissBackdrop?.Hide();
        }

        private void OnDestroy()
        {
            if (_service != null)
            {
                _service.Changed -= OnServiceChanged;
            }

            _dismissBackdrop?.Hide();
            KillTween();
        }

        public void Toggle()
        {
            if (_isShown)
            {
                Hide();
            }
            else
            {
                Show();
            }
        }

        public void Show()
        {
            if (_panelRoot == null)
            {
                return;
            }

            UiExclusiveHub.NotifyOpeningStatic(UiExclusiveKind.BasicOrders);
            // Also covers the case where _panelRoot was null during Awake, so the rest position is
            // taken on the first Show instead.
            CacheRest();
            gameObject.SetActive(true);

            if (!_panelRoot.gameObject.activeSelf)
            {
                _panelRoot.gameObject.SetActive(true);
            }

            // Cards are built before the tween starts, so they slide in together with the panel.
            Refresh();

            // Stops a running hide, whose OnComplete would otherwise call ForceHideImmediate in
            // the middle of this show.
            KillTween();
            _isShown = true;

            var shown = _restPosition;
            var hidden = _restPosition + new Vector2(_hiddenOffsetX, 0f);

            // Always starts from the hidden offset at zero alpha, even if a hide was only halfway
            // done.
            SetPos(hidden);
            SetAlpha(0f);

            if (_canvasGroup != null)
            {
                _canvasGroup.blocksRaycasts = true;
                _canvasGroup.interactable = true;
            }

            // t runs from 0 to 1; LerpUnclamped lets eases that overshoot carry the panel past its
            // rest position.
            DOTween.To(t =>
            {
                SetPos(Vector2.LerpUnclamped(hidden, shown, t));
                SetAlpha(t);
            }, Mathf.Max(0.05f, _showDuration), _showEase, _panelRoot);

            // Shown last, so the backdrop's owner is this panel while it is visible.
            _dismissBackdrop?.Show();
        }

        public void Hide()
        {
            // A Hide on an already hidden panel still forces the hidden state, covering a panel
            // that was never animated.
            if (!_isShown)
            {
                ForceHideImmediate();
                return;
            }

            _dismissBackdrop?.Hide();
            KillTween();
            _isShown = false;

            // Starts from the current position and alpha, so a hide that interrupts a show
            // reverses smoothly instead of jumping.
            var shown = _panelRoot != null ? _panelRoot.anchoredPosition : _restPosition;
            var hidden = _restPosition + new Vector2(_hiddenOffsetX, 0f);
            var startAlpha = _canvasGroup != null ? _canvasGroup.alpha : 1f;

            // Raycasts stay on during the hide tween; they are turned off only in
            // ForceHideImmediate when it completes.
            DOTween.To(t =>
            {
                SetPos(Vector2.LerpUnclamped(shown, hidden, t));
                SetAlpha(Mathf.Lerp(startAlpha, 0f, t));
            }, Mathf.Max(0.05f, _hideDuration), _hideEase, _panelRoot)
                .OnComplete(ForceHideImmediate);
        }

        public void HideImmediate()
        {
            ForceHideImmediate();
        }

        public void Refresh()
        {
            // Without content or a service the old cards and count text stay as they were.
            if (_content == null || _service == null)
            {
                return;
            }

            ClearCards();

            var active = _service.ActiveOrders;

            if (_activeCountText != null)
            {
                _activeCountText.text = $"АКТИВНЫХ: {active.Count}";
            }

            for (int i = 0; i < active.Count; i++)
            {
                var card = BasicOrderCardView.Create(_content);
                card.Bind(active[i], OnCardExpandChanged);
                // Staggers the appear animations by 0.04 s per card, so the fourth card (i = 3)
                // starts after 0.12 s.
                card.PlayAppear(i * 0.04f);
                _cards.Add(card);
            }

            // Forces the layout to recompute in this frame, so the new cards have their size right
            // away instead of on the next layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
        }

        private void OnServiceChanged()
        {
            // A hidden panel ignores changes; Show calls Refresh, which builds the cards from the
            // current list anyway.
            if (!_isShown)
            {
                return;
            }

            var active = _service.ActiveOrders;

            if (_activeCountText != null)
            {
                _activeCountText.text = $"АКТИВНЫХ: {active.Count}";
            }

            // A change in count rebuilds every card and replays the appear animation; with the
            // same count the existing cards are rebound in place by index, with no animation.
            if (_cards.Count != active.Count)
            {
                Refresh();
                return;
            }

            for (int i = 0; i < _cards.Count; i++)
            {
                _cards[i].Bind(active[i], OnCardExpandChanged);
            }
        }

        private void OnCardExpandChanged()
        {
            if (_content != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            }
        }

        private void ClearCards()
        {
            for (int i = 0; i < _cards.Count; i++)
            {
                // Skips entries whose objects Unity has already destroyed, for example with the
                // content hierarchy.
                if (_cards[i] != null)
                {
                    Destroy(_cards[i].gameObject);
                }
            }

            _cards.Clear();
        }

        private void ForceHideImmediate()
        {
            KillTween();
            _isShown = false;
            _dismissBackdrop?.Hide();

            // Before the rest position is known there is no hidden spot to compute, so only alpha
            // and input are reset.
            if (_restCached)
            {
                SetPos(_restPosition + new Vector2(_hiddenOffsetX, 0f));
            }

            SetAlpha(0f);

            if (_canvasGroup != null)
            {
                _canvasGroup.blocksRaycasts = false;
                _canvasGroup.interactable = false;
            }
        }

        private void CacheRest()
        {
            if (_panelRoot == null || _restCached)
            {
                return;
            }

            _restPosition = _panelRoot.anchoredPosition;
            _restCached = true;
        }

        private void SetPos(Vector2 pos)
        {
            if (_panelRoot != null)
            {
                _panelRoot.anchoredPosition = pos;
            }
        }

        private void SetAlpha(float a)
        {
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = a;
            }
        }

        private void KillTween()
        {
            if (_panelRoot != null)
            {
                // complete is false, so a killed hide never runs its OnComplete.
                DOTween.Kill(_panelRoot, complete: false);
            }
        }

        private void WireButtons()
        {
            if (_wired)
            {
                return;
            }

            if (_closeButton != null)
            {
                // Removing first keeps a single Hide listener even if the button already had one;
                // _wired keeps this from running more than once.
                _closeButton.onClick.RemoveListener(Hide);
                _closeButton.onClick.AddListener(Hide);
            }

            _wired = true;
        }

        private void ApplyPanelChrome()
        {
            if (_panelRoot == null)
            {
                return;
            }

            var panelImage = _panelRoot.GetComponent<Image>();
            if (panelImage != null)
            {
                panelImage.color = UiChrome.PanelBg;
            }

            if (_titleText != null)
            {
                _titleText.color = UiChrome.TitleGold;
                // Replaces the title only when it is empty or still reads "ЗАКАЗЫ", so any other
                // text set in the scene is kept.
                if (string.IsNullOrWhiteSpace(_titleText.text) || _titleText.text == "ЗАКАЗЫ")
                {
                    _titleText.text = "ПРОДАЖИ";
                }

                var titleRt = _titleText.rectTransform;
                titleRt.anchorMin = new Vector2(0f, 1f);
                titleRt.anchorMax = new Vector2(0f, 1f);
                titleRt.pivot = new Vector2(0f, 1f);
                titleRt.anchoredPosition = new Vector2(16f, -10f);
                titleRt.sizeDelta = new Vector2(240f, 26f);
                _titleText.fontSize = 20;
                _titleText.alignment = TextAnchor.UpperLeft;
                _titleText.horizontalOverflow = HorizontalWrapMode.Overflow;
                _titleText.verticalOverflow = VerticalWrapMode.Truncate;
            }

            if (_activeCountText != null)
            {
                _activeCountText.color = UiChrome.OnAccent;
                var countRt = _activeCountText.rectTransform;
                countRt.anchorMin = new Vector2(0f, 1f);
                countRt.anchorMax = new Vector2(0f, 1f);
                countRt.pivot = new Vector2(0f, 1f);
                countRt.anchoredPosition = new Vector2(16f, -40f);
                countRt.sizeDelta = new Vector2(240f, 22f);
                _activeCountText.fontSize = 13;
            }

            var header = _panelRoot.Find("Header") as RectTransform;
            if (header != null)
            {
                // The header is 72 units tall, and the scroll's top edge is set 80 units down
                // below, leaving an 8-unit gap under the header.
                header.sizeDelta = new Vector2(header.sizeDelta.x, 72f);
                var headerImage = header.GetComponent<Image>();
                if (headerImage == null)
                {
                    headerImage = header.gameObject.AddComponent<Image>();
                }

                headerImage.color = UiChrome.PanelHeader;
                headerImage.raycastTarget = false;

                // Looked up by name, so calling this again does not add a second accent strip.
                if (header.Find("TitleAccent") == null)
                {
                    // Layer 5 is Unity's built-in UI layer; the strip is anchored across the
                    // header's bottom edge and is 3 units tall.
                    var accentGo = new GameObject("TitleAccent", typeof(RectTransform), typeof(Image))
                    {
                        layer = 5,
                    };
                    accentGo.transform.SetParent(header, false);
                    var accentRt = accentGo.GetComponent<RectTransform>();
                    accentRt.anchorMin = new Vector2(0f, 0f);
                    accentRt.anchorMax = new Vector2(1f, 0f);
                    accentRt.pivot = new Vector2(0.5f, 0f);
                    accentRt.anchoredPosition = Vector2.zero;
                    accentRt.sizeDelta = new Vector2(0f, 3f);
                    var accentImage = accentGo.GetComponent<Image>();
                    accentImage.color = UiChrome.SalesBlue;
                    accentImage.raycastTarget = false;
                }
            }

            var scroll = _panelRoot.Find("Scroll") as RectTransform;
            if (scroll != null)
            {
                scroll.offsetMax = new Vector2(scroll.offsetMax.x, -80f);
            }

            if (_closeButton != null)
            {
                var closeImage = _closeButton.targetGraphic as Image;
                if (closeImage != null)
                {
                    closeImage.color = UiChrome.Danger;
                }
            }

            if (_content != null)
            {
                var layout = _content.GetComponent<VerticalLayoutGroup>();
                if (layout != null)
                {
                    layout.spacing = 12f;
                    layout.padding = new RectOffset(4, 4, 6, 6);
                }
            }
        }
    }
}
