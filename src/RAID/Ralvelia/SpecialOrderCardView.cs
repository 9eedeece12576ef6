/*
 * Shows one special order as a clickable card in a list. Create asks HudUi.CreateCard for the card
 * object, and Build then takes its LayoutElement, CanvasGroup, Image and Button with GetComponent
 * and adds the child graphics and texts. Bind stores the order and the selection callback, fills
 * the texts through Refresh and applies the selection look. After that, Update re-formats only the
 * deadline each frame. A click forwards the bound order to the callback. SetSelected switches the
 * strip, the flat-colour tint and the arrow, and the state of each depends on whether Build
 * received sprites.
 */
using System;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Карточка особого заказа в списке: заказчик, тип, требования, срок и награда.
    /// Клик по карточке выбирает заказ; стрелка раскрытия показывает, открыты ли детали.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SpecialOrderCardView : MonoBehaviour
    {
        /// <summary>
        /// Fixed height for the panel's VerticalLayoutGroup; the text offsets in Build assume it.
        /// </summary>
        private const float CardHeight = 112f;

        private Image _background;
        private Image _selectionStrip;
        private Image _expandIcon;
        private Text _expandFallback;
        private Text _portraitText;
        private Image _portraitIcon;
        private Text _customerText;
        private Text _typeText;
        private Text _requirementsText;
        private Text _remainingText;
        private Text _rewardText;
        private CanvasGroup _canvasGroup;
        private Sprite _expandActive;
        private Sprite _expandInactive;
        /// <summary>
        /// Set in Build. SetSelected tints the background only when this is false.
        /// </summary>
        private bool _hasBackgroundSprite;
        /// <summary>
        /// Replaced on each Bind. Clicks before the first Bind do nothing.
        /// </summary>
        private Action<SpecialOrderRuntime> _onSelected;

        public SpecialOrderRuntime Order { get; private set; }

        /// <summary>
        /// Builds a card under <paramref name="parent"/>. Null sprites fall back to flat colours
        /// and a text arrow.
        /// </summary>
        public static SpecialOrderCardView Create(RectTransform parent, Sprite cardBackground, Sprite expandActive,
            Sprite expandInactive)
        {
            SpecialOrderCardView view = HudUi.CreateCard<SpecialOrderCardView>("SpecialOrderCard", parent);
            // Build calls GetComponent for a LayoutElement, CanvasGroup, Image and Button, so the
            // card that CreateCard returns must already carry all four.
            view.Build(cardBackground, expandActive, expandInactive);
            return view;
        }

        public void Bind(SpecialOrderRuntime order, bool selected, Action<SpecialOrderRuntime> onSelected)
        {
            Order = order;
            _onSelected = onSelected;
            // A null order makes Refresh return early, so the texts from the previous binding stay
            // on screen.
            Refresh();
            SetSelected(selected);
        }

        public void SetSelected(bool selected)
        {
            if (_selectionStrip != null)
            {
                _selectionStrip.enabled = selected;
            }

            // Without a sprite the selected card is tinted slightly darker so the choice still
            // shows; a sprite background keeps its own colours.
            if (_background != null && !_hasBackgroundSprite)
            {
                _background.color = selected ? UiChrome.Badge : UiChrome.CardBg;
            }

            // The icon is enabled only when Build received at least one expand sprite, and in that
            // case there is no fallback text.
            if (_expandIcon != null && _expandIcon.enabled)
            {
                _expandIcon.sprite = selected ? _expandActive : _expandInactive;
            }

            if (_expandFallback != null)
            {
                // Reaches this only in text mode, where "<" marks the selected card and ">" marks
                // the rest.
                _expandFallback.text = selected ? "<" : ">";
            }
        }

        /// <summary>
        /// Grows from 0.9 with a fade after <paramref name="delay"/> seconds; destroying or
        /// re-appearing the card cancels it.
        /// </summary>
        public void PlayAppear(float delay)
        {
            HudUi.PlayCardAppear(this, _canvasGroup, delay);
        }

        /// <summary>
        /// Only the deadline changes between service notifications, so it alone is polled.
        /// </summary>
        private void Update()
        {
            if (Order != null && _remainingText != null)
            {
                string remaining = SpecialOrderRuntime.FormatRemaining(Order.RemainingDays);
                // Writes the Text only when the formatted deadline changes, not every frame.
                if (_remainingText.text != remaining)
                {
                    _remainingText.text = remaining;
                }
            }
        }

        private void OnDestroy()
        {
            // Kills DOTween tweens that target this transform, so none keep running on a destroyed
            // card.
            DOTween.Kill(transform);
        }

        private void Refresh()
        {
            if (Order == null)
            {
                return;
            }

            SpecialOrderCustomerInfo customer = Order.Customer;
            _customerText.text = customer != null ? customer.DisplayName : "Заказчик";
            _typeText.text = Order.TypeLabel;
            // Experimental orders draw their type in the danger colour, and all other types in
            // muted ink.
            _typeText.color = Order.Type == SpecialOrderType.Experimental ? UiChrome.Danger : UiChrome.InkMuted;
            // Orders that still need a monster chosen get the prompt appended after the header.
            _requirementsText.text = Order.NeedsMonsterPick
                ? Order.RequirementsHeader + " · ВЫБЕРИТЕ МОНСТРА"
                : Order.RequirementsHeader;
            _remainingText.text = SpecialOrderRuntime.FormatRemaining(Order.RemainingDays);
            // F0 rounds money to whole units: 1250.6 with 3 prestige gives "+1251  +3 ОП", and
            // with 0 prestige only "+1251".
            _rewardText.text = Order.RewardPrestige > 0
                ? $"+{Order.RewardMoney:F0}  +{Order.RewardPrestige} ОП"
                : $"+{Order.RewardMoney:F0}";

            // The portrait shows the customer icon when there is one, otherwise the initials hint.
            Sprite icon = customer != null ? customer.Icon : null;
            // The icon and the hint are shown exclusively: the icon when there is a sprite,
            // otherwise the hint, with "?" for a missing customer or a blank hint.
            _portraitIcon.sprite = icon;
            _portraitIcon.enabled = icon != null;
            _portraitText.text = customer != null && !string.IsNullOrWhiteSpace(customer.PortraitHint)
                ? customer.PortraitHint
                : "?";
            _portraitText.enabled = icon == null;
        }

        private void OnClicked()
        {
            if (Order != null)
            {
                _onSelected?.Invoke(Order);
            }
        }

        private void Build(Sprite cardBackground, Sprite expandActive, Sprite expandInactive)
        {
            _expandActive = expandActive;
            _expandInactive = expandInactive;

            RectTransform root = (RectTransform)transform;
            // LayoutElement min and preferred heights are both CardHeight, so the layout group
            // keeps every card 112 px tall.
            root.sizeDelta = new Vector2(0f, CardHeight);
            LayoutElement le = GetComponent<LayoutElement>();
            le.minHeight = CardHeight;
            le.preferredHeight = CardHeight;

            _canvasGroup = GetComponent<CanvasGroup>();
            _background = GetComponent<Image>();
            _hasBackgroundSprite = cardBackground != null;
            if (_hasBackgroundSprite)
            {
                _background.sprite = cardBackground;
                // A sliced sprite is drawn with a white tint so its own colours show unchanged.
                _background.type = Image.Type.Sliced;
                _background.color = Color.white;
            }
            else
            {
                _background.color = UiChrome.CardBg;
            }

            Button button = GetComponent<Button>();
            // The button's press and hover tints apply to the card background.
            button.targetGraphic = _background;
            button.onClick.AddListener(OnClicked);

            _selectionStrip = HudUi.CreateImage("SelectionStrip", root, UiChrome.Accent);
            RectTransform stripRt = _selectionStrip.rectTransform;
            stripRt.anchorMin = new Vector2(0f, 0f);
            stripRt.anchorMax = new Vector2(0f, 1f);
            stripRt.pivot = new Vector2(0f, 0.5f);
            // The strip is anchored to the full left edge. A height delta of −8 insets it 4 px at
            // the top and bottom, giving a 5 px wide bar placed 2 px from the edge.
            stripRt.sizeDelta = new Vector2(5f, -8f);
            stripRt.anchoredPosition = new Vector2(2f, 0f);
            _selectionStrip.enabled = false;

            // Portrait: a 48 px square with the customer icon or the initials hint.
            Image portraitBg = HudUi.CreateImage("Portrait", root, UiChrome.AccentDark);
            RectTransform portraitRt = portraitBg.rectTransform;
            HudUi.Pin(portraitRt, new Vector2(0f, 1f), new Vector2(14f, -10f), new Vector2(48f, 48f));

            _portraitIcon = HudUi.CreateImage("Icon", portraitRt, Color.white);
            HudUi.StretchFull(_portraitIcon.rectTransform);
            _portraitIcon.preserveAspect = true;
            _portraitIcon.enabled = false;

            _portraitText = HudUi.CreateText("Hint", portraitRt, 16, FontStyle.Bold, TextAnchor.MiddleCenter,
                UiChrome.OnAccent);
            HudUi.StretchFull(_portraitText.rectTransform);

            // Starts after the portrait: 14 px margin + 48 px square = 62, which leaves a 10 px
            // gap.
            const float textLeft = 72f;
            _customerText = HudUi.CreateText("Customer", root, 15, FontStyle.Bold, TextAnchor.UpperLeft,
                UiChrome.Ink);
            // The three top rows start at y −8, −32 and −52, so the customer, type and
            // requirements lines stack down the card.
            HudUi.PlaceTopRow(_customerText.rectTransform, textLeft, -8f, 22f, -40f);
            // Long customer names run past the box instead of wrapping onto the type line below.
            _customerText.horizontalOverflow = HorizontalWrapMode.Overflow;

            _typeText = HudUi.CreateText("Type", root, 11, FontStyle.Bold, TextAnchor.UpperLeft,
                UiChrome.InkMuted);
            HudUi.PlaceTopRow(_typeText.rectTransform, textLeft, -32f, 18f, -40f);

            _requirementsText = HudUi.CreateText("Requirements", root, 12, FontStyle.Normal, TextAnchor.UpperLeft,
                UiChrome.Ink);
            HudUi.PlaceTopRow(_requirementsText.rectTransform, textLeft, -52f, 20f, -40f);

            _remainingText = HudUi.CreateText("Remaining", root, 12, FontStyle.Normal, TextAnchor.LowerLeft,
                UiChrome.InkMuted);
            // The deadline and reward share the bottom band. The deadline is left-aligned up to
            // 55% of the width, and the reward is right-aligned over the full width.
            PlaceBottom(_remainingText.rectTransform, 14f, 0.55f);

            _rewardText = HudUi.CreateText("Reward", root, 14, FontStyle.Bold, TextAnchor.LowerRight,
                UiChrome.Success);
            PlaceBottom(_rewardText.rectTransform, 0f, 1f);
            // Pulls the reward 12 px in from the right edge and keeps the band's top at 28 px.
            _rewardText.rectTransform.offsetMax = new Vector2(-12f, _rewardText.rectTransform.offsetMax.y);

            // Expand arrow on the right edge: sprites when given, a text arrow otherwise.
            _expandIcon = HudUi.CreateImage("Expand", root, Color.white);
            RectTransform expandRt = _expandIcon.rectTransform;
            HudUi.Pin(expandRt, new Vector2(1f, 1f), new Vector2(-10f, -10f), new Vector2(24f, 24f));
            _expandIcon.preserveAspect = true;
            // One sprite is enough to use image mode.
            _expandIcon.enabled = expandActive != null || expandInactive != null;
            _expandIcon.sprite = expandInactive;

            // Text mode is chosen once here, and a card built with no sprites keeps the text arrow
            // for its whole life.
            if (!_expandIcon.enabled)
            {
                _expandFallback = HudUi.CreateText("Arrow", expandRt, 20, FontStyle.Bold, TextAnchor.MiddleCenter,
                    UiChrome.Accent);
                HudUi.StretchFull(_expandFallback.rectTransform);
                _expandFallback.text = ">";
            }
        }

        // --- Helpers ---

        /// <summary>Нижняя строка карточки от <paramref name="left"/> до доли ширины <paramref name="rightAnchor"/>.</summary>
        private static void PlaceBottom(RectTransform rt, float left, float rightAnchor)
        {
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(rightAnchor, 0f);
            rt.pivot = new Vector2(0f, 0f);
            // Bottom-anchored band from 8 to 28 px above the card's lower edge, 20 px tall.
            rt.offsetMin = new Vector2(left, 8f);
            rt.offsetMax = new Vector2(0f, 28f);
        }
    }
}
