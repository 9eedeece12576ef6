/*
 * Shows one basic order as a clickable card, with texts and a progress bar refreshed from a
 * BasicOrderRuntime. Create builds the hierarchy on an object made by HudUi.CreateCard, and Bind
 * then attaches the order and a callback and refreshes once. After that, Update re-reads the order
 * every quarter second of unscaled time. A click toggles between an 84 px collapsed and a 136 px
 * expanded height, shows or hides the details block, and calls the callback so the owning panel
 * can lay out its cards again.
 */
using System;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Карточка обычного заказа в панели ПРОДАЖИ: клиент, требование, статус и награда.
    /// Клик раскрывает карточку: полоса прогресса отгрузки и время ожидания.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BasicOrderCardView : MonoBehaviour
    {
        /// <summary>
        /// The collapsed height covers the rows from 8 to 74 px below the top; the expanded height
        /// adds the details band beneath them.
        /// </summary>
        private const float CollapsedHeight = 84f;
        private const float ExpandedHeight = 136f;

        /// <summary>
        /// Reservations grow without a service notification, so progress is polled at this
        /// interval of unscaled time.
        /// </summary>
        private const float PollInterval = 0.25f;

        private LayoutElement _layout;
        private CanvasGroup _canvasGroup;
        private Text _clientText;
        private Text _requirementsText;
        private Text _statusText;
        private Text _rewardText;
        private Text _expandText;
        private RectTransform _details;
        private RectTransform _progressFill;
        private Text _progressText;
        private Text _waitingText;
        /// <summary>
        /// Set by Bind and invoked only when a click changes the expanded state.
        /// </summary>
        private Action _onExpandChanged;
        private bool _expanded;
        /// <summary>
        /// Unscaled seconds since the last poll, reset to zero on each poll.
        /// </summary>
        private float _pollTimer;

        private BasicOrderRuntime _order;

        public static BasicOrderCardView Create(RectTransform parent)
        {
            BasicOrderCardView view = HudUi.CreateCard<BasicOrderCardView>("BasicOrderCard", parent);
            // Build runs before Bind, so the card is fully built but has no order until one is
            // attached.
            view.Build();
            return view;
        }

        /// <summary>
        /// The panel creates a card per order, so a card is bound once and starts collapsed.
        /// </summary>
        public void Bind(BasicOrderRuntime order, Action onExpandChanged)
        {
            _order = order;
            _onExpandChanged = onExpandChanged;
            // Refreshing right away fills the texts without waiting up to 0.25 s for the first
            // poll.
            Refresh();
        }

        /// <summary>
        /// Grows from 0.9 with a fade after <paramref name="delay"/> seconds; destroying the card
        /// cancels it.
        /// </summary>
        public void PlayAppear(float delay)
        {
            HudUi.PlayCardAppear(this, _canvasGroup, delay);
        }

        private void Update()
        {
            // A card with no bound order does nothing each frame.
            if (_order == null)
            {
                return;
            }

            // Unscaled time keeps the card updating while game time is paused or sped up.
            _pollTimer += Time.unscaledDeltaTime;
            if (_pollTimer < PollInterval)
            {
                return;
            }

            // The timer is zeroed rather than reduced by the interval, so polls stay at least 0.25
            // s apart and a long frame causes no catch-up refreshes.
            _pollTimer = 0f;
            Refresh();
        }

        private void OnDestroy()
        {
            DOTween.Kill(transform);
        }

        private void Refresh()
        {
            if (_order == null)
            {
                return;
            }

            // Every text is rewritten on each poll, whether or not the order changed.
            _clientText.text = _order.ClientLabel;
            _requirementsText.text = _order.RequirementsHeader;
            _statusText.text = $"{_order.StatusText}  {_order.ProgressText}";
            // The status turns green once the order reports complete and stays muted otherwise.
            _statusText.color = _order.IsComplete ? UiChrome.Success : UiChrome.InkMuted;
            // F0 prints no decimals, so a reward of 1250.6 shows as +1251.
            _rewardText.text = $"+{_order.RewardMoney:F0}";

            // The fraction is Reserved over Required, with the divisor raised to at least 1 and
            // the result clamped. Three of four fills 0.75 of the track, Required 0 divides by 1,
            // and over-reservation stops at a full bar. The fill's zero offsets make its width
            // exactly this fraction of the track.
            float fraction = Mathf.Clamp01((float)_order.Reserved / Mathf.Max(1, _order.Required));
            _progressFill.anchorMax = new Vector2(fraction, 1f);
            _progressText.text = $"ОТГРУЖЕНО {_order.ProgressText}";

            // Waiting time is shown in whole game hours.
            int hours = Mathf.FloorToInt((float)(_order.WaitingGameSeconds / 3600d));
            _waitingText.text = $"ЖДЁТ: {hours} Ч";
        }

        private void OnClicked()
        {
            // A click always notifies the panel, unlike the initial collapse in Build.
            SetExpanded(!_expanded, notify: true);
        }

        private void SetExpanded(bool expanded, bool notify)
        {
            _expanded = expanded;
            float height = expanded ? ExpandedHeight : CollapsedHeight;
            // Min and preferred height both change so a layout group cannot keep the old size.
            // sizeDelta is set as well, so the card has its new height before the layout runs.
            _layout.minHeight = height;
            _layout.preferredHeight = height;
            RectTransform rt = (RectTransform)transform;
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, height);
            // While collapsed, the details stay in the hierarchy and are only deactivated.
            _details.gameObject.SetActive(expanded);
            _expandText.text = expanded ? "-" : "+";

            // The panel re-runs its layout so cards below move at once.
            if (notify)
            {
                _onExpandChanged?.Invoke();
            }
        }

        private void Build()
        {
            RectTransform root = (RectTransform)transform;
            // The card object must already carry LayoutElement, CanvasGroup, Image and Button.
            // These lookups are not null-checked, so Build fails without them.
            _layout = GetComponent<LayoutElement>();
            _canvasGroup = GetComponent<CanvasGroup>();

            Image bg = GetComponent<Image>();
            bg.color = UiChrome.CardBgAlt;
            Button button = GetComponent<Button>();
            button.targetGraphic = bg;
            // The whole card acts as the click target for expanding.
            button.onClick.AddListener(OnClicked);

            // Sales accent strip on the left edge.
            Image strip = HudUi.CreateImage("Accent", root, UiChrome.SalesBlue);
            RectTransform stripRt = strip.rectTransform;
            stripRt.anchorMin = new Vector2(0f, 0f);
            stripRt.anchorMax = new Vector2(0f, 1f);
            stripRt.pivot = new Vector2(0f, 0.5f);
            // The strip is 5 px wide, pinned to the left edge and stretched over the full card
            // height.
            stripRt.sizeDelta = new Vector2(5f, 0f);
            stripRt.anchoredPosition = Vector2.zero;

            _clientText = HudUi.CreateText("Client", root, 15, FontStyle.Bold, TextAnchor.UpperLeft,
                UiChrome.Ink);
            // The 40 px right inset leaves room for the 24 px expand glyph pinned 8 px from the
            // right.
            PlaceTop(_clientText.rectTransform, -8f, 22f, -40f);
            // Long client names run past the box on one line instead of wrapping.
            _clientText.horizontalOverflow = HorizontalWrapMode.Overflow;

            _requirementsText = HudUi.CreateText("Requirements", root, 12, FontStyle.Normal, TextAnchor.UpperLeft,
                UiChrome.Ink);
            PlaceTop(_requirementsText.rectTransform, -32f, 20f, -16f);

            _statusText = HudUi.CreateText("Status", root, 12, FontStyle.Bold, TextAnchor.UpperLeft,
                UiChrome.InkMuted);
            // Status and reward share the row 54 px down, and the 100 px right inset on status
            // leaves that width for the right-aligned reward.
            PlaceTop(_statusText.rectTransform, -54f, 20f, -100f);

            _rewardText = HudUi.CreateText("Reward", root, 14, FontStyle.Bold, TextAnchor.UpperRight,
                UiChrome.Success);
            PlaceTop(_rewardText.rectTransform, -54f, 20f, -12f);

            _expandText = HudUi.CreateText("Expand", root, 18, FontStyle.Bold, TextAnchor.MiddleCenter,
                UiChrome.SalesBlue);
            RectTransform expandRt = _expandText.rectTransform;
            // The expand glyph is 24×24 in the top-right corner, 8 px in from the right and 6 px
            // down.
            HudUi.Pin(expandRt, new Vector2(1f, 1f), new Vector2(-8f, -6f), new Vector2(24f, 24f));

            // Details sit below the collapsed rows and are shown only while expanded.
            _details = HudUi.CreateChild("Details", root);
            _details.anchorMin = new Vector2(0f, 1f);
            _details.anchorMax = new Vector2(1f, 1f);
            _details.pivot = new Vector2(0.5f, 1f);
            // These offsets place the details 82 to 130 px below the card top. That 48 px band
            // lies below the 84 px collapsed edge and fits inside the 136 px expanded height.
            _details.offsetMin = new Vector2(14f, -ExpandedHeight + 6f);
            _details.offsetMax = new Vector2(-12f, -CollapsedHeight + 2f);

            Image track = HudUi.CreateImage("ProgressTrack", _details, UiChrome.Badge);
            RectTransform trackRt = track.rectTransform;
            trackRt.anchorMin = new Vector2(0f, 1f);
            trackRt.anchorMax = new Vector2(1f, 1f);
            trackRt.pivot = new Vector2(0.5f, 1f);
            trackRt.sizeDelta = new Vector2(0f, 10f);
            // The track is 10 px high and sits 4 px below the top of the details band.
            trackRt.anchoredPosition = new Vector2(0f, -4f);

            Image fill = HudUi.CreateImage("ProgressFill", trackRt, UiChrome.SalesBlue);
            _progressFill = fill.rectTransform;
            _progressFill.anchorMin = Vector2.zero;
            // The fill starts at zero width, and Refresh moves its anchorMax.x to the shipped
            // fraction.
            _progressFill.anchorMax = new Vector2(0f, 1f);
            _progressFill.offsetMin = Vector2.zero;
            _progressFill.offsetMax = Vector2.zero;

            _progressText = HudUi.CreateText("Progress", _details, 12, FontStyle.Normal, TextAnchor.UpperLeft,
                UiChrome.Ink);
            // The progress and waiting texts split the row 20 px below the details top into a left
            // half and a right half.
            PlaceDetailRow(_progressText.rectTransform, -20f, 0f, 0.5f);
            _waitingText = HudUi.CreateText("Waiting", _details, 12, FontStyle.Normal, TextAnchor.UpperRight,
                UiChrome.InkMuted);
            PlaceDetailRow(_waitingText.rectTransform, -20f, 0.5f, 1f);

            // The card is collapsed without notifying, because no callback is bound yet.
            SetExpanded(false, notify: false);
        }

        // --- Helpers ---

        /// <summary>Строка по ширине карточки (слева 14 px) на <paramref name="top"/> px от верха.</summary>
        private static void PlaceTop(RectTransform rt, float top, float height, float right)
        {
            HudUi.PlaceTopRow(rt, 14f, top, height, right);
        }

        private static void PlaceDetailRow(RectTransform rt, float top, float anchorMinX, float anchorMaxX)
        {
            rt.anchorMin = new Vector2(anchorMinX, 1f);
            rt.anchorMax = new Vector2(anchorMaxX, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // Each detail row is 20 px tall and spans from top down to top − 20, measured from the
            // top of the details band.
            rt.offsetMin = new Vector2(0f, top - 20f);
            rt.offsetMax = new Vector2(0f, top);
        }
    }
}
