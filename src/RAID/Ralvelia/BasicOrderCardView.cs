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
        private Action _onExpandChanged;
        private bool _expanded;
        private float _pollTimer;

        private BasicOrderRuntime _order;

        public static BasicOrderCardView Create(RectTransform parent)
        {
            GameObject go = new GameObject("BasicOrderCard", typeof(RectTransform), typeof(Image), typeof(Button),
                typeof(CanvasGroup), typeof(LayoutElement));
            go.layer = 5;
            go.transform.SetParent(parent, false);

            BasicOrderCardView view = go.AddComponent<BasicOrderCardView>();
            view.Build();
            return view;
        }

        /// <summary>
        /// Rebinding the same order (by Id) keeps the card expanded; a different order collapses
        /// it.
        /// </summary>
        public void Bind(BasicOrderRuntime order, Action onExpandChanged)
        {
            if (_order == null || order == null || _order.Id != order.Id)
            {
                SetExpanded(false, notify: false);
            }

            _order = order;
            _onExpandChanged = onExpandChanged;
            Refresh();
        }

        /// <summary>
        /// Grows from 0.9 with a fade after <paramref name="delay"/> seconds; the delay is an empty
        /// tween on the transform, so destroying the card cancels it.
        /// </summary>
        public void PlayAppear(float delay)
        {
            DOTween.Kill(transform);
            transform.localScale = Vector3.one * 0.9f;
            SetAlpha(0f);

            void AnimateIn()
            {
                DOTween.To(t =>
                {
                    if (this == null)
                    {
                        return;
                    }

                    transform.localScale = Vector3.one * Mathf.LerpUnclamped(0.9f, 1f, t);
                    SetAlpha(Mathf.Clamp01(t));
                }, 0.24f, Ease.OutBack, transform);
            }

            if (delay <= 0.001f)
            {
                AnimateIn();
                return;
            }

            DOTween.To(_ => { }, delay, Ease.Linear, transform).OnComplete(AnimateIn);
        }

        private void Update()
        {
            if (_order == null)
            {
                return;
            }

            _pollTimer += Time.unscaledDeltaTime;
            if (_pollTimer < PollInterval)
            {
                return;
            }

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

            _clientText.text = _order.ClientLabel;
            _requirementsText.text = _order.RequirementsHeader;
            _statusText.text = $"{_order.StatusText}  {_order.ProgressText}";
            _statusText.color = _order.IsComplete ? UiChrome.Success : UiChrome.InkMuted;
            _rewardText.text = $"+{_order.RewardMoney:F0}";

            float fraction = Mathf.Clamp01((float)_order.Reserved / Mathf.Max(1, _order.Required));
            _progressFill.anchorMax = new Vector2(fraction, 1f);
            _progressText.text = $"ОТГРУЖЕНО {_order.ProgressText}";

            // Waiting time is shown in whole game hours.
            int hours = Mathf.FloorToInt((float)(_order.WaitingGameSeconds / 3600d));
            _waitingText.text = $"ЖДЁТ: {hours} Ч";
        }

        private void OnClicked()
        {
            SetExpanded(!_expanded, notify: true);
        }

        private void SetExpanded(bool expanded, bool notify)
        {
            _expanded = expanded;
            float height = expanded ? ExpandedHeight : CollapsedHeight;
            _layout.minHeight = height;
            _layout.preferredHeight = height;
            RectTransform rt = (RectTransform)transform;
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, height);
            _details.gameObject.SetActive(expanded);
            _expandText.text = expanded ? "-" : "+";

            // The panel re-runs its layout so cards below move at once.
            if (notify)
            {
                _onExpandChanged?.Invoke();
            }
        }

        private void SetAlpha(float alpha)
        {
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = alpha;
            }
        }

        private void Build()
        {
            RectTransform root = (RectTransform)transform;
            _layout = GetComponent<LayoutElement>();
            _canvasGroup = GetComponent<CanvasGroup>();

            Image bg = GetComponent<Image>();
            bg.color = UiChrome.CardBgAlt;
            Button button = GetComponent<Button>();
            button.targetGraphic = bg;
            button.onClick.AddListener(OnClicked);

            // Sales accent strip on the left edge.
            Image strip = CreateImage("Accent", root, UiChrome.SalesBlue);
            RectTransform stripRt = strip.rectTransform;
            stripRt.anchorMin = new Vector2(0f, 0f);
            stripRt.anchorMax = new Vector2(0f, 1f);
            stripRt.pivot = new Vector2(0f, 0.5f);
            stripRt.sizeDelta = new Vector2(5f, 0f);
            stripRt.anchoredPosition = Vector2.zero;

            _clientText = CreateText(root, "Client", 15, FontStyle.Bold, TextAnchor.UpperLeft, UiChrome.Ink);
            PlaceTop(_clientText.rectTransform, -8f, 22f, -40f);
            _clientText.horizontalOverflow = HorizontalWrapMode.Overflow;

            _requirementsText = CreateText(root, "Requirements", 12, FontStyle.Normal, TextAnchor.UpperLeft,
                UiChrome.Ink);
            PlaceTop(_requirementsText.rectTransform, -32f, 20f, -16f);

            _statusText = CreateText(root, "Status", 12, FontStyle.Bold, TextAnchor.UpperLeft, UiChrome.InkMuted);
            PlaceTop(_statusText.rectTransform, -54f, 20f, -100f);

            _rewardText = CreateText(root, "Reward", 14, FontStyle.Bold, TextAnchor.UpperRight, UiChrome.Success);
            PlaceTop(_rewardText.rectTransform, -54f, 20f, -12f);

            _expandText = CreateText(root, "Expand", 18, FontStyle.Bold, TextAnchor.MiddleCenter, UiChrome.SalesBlue);
            RectTransform expandRt = _expandText.rectTransform;
            expandRt.anchorMin = new Vector2(1f, 1f);
            expandRt.anchorMax = new Vector2(1f, 1f);
            expandRt.pivot = new Vector2(1f, 1f);
            expandRt.sizeDelta = new Vector2(24f, 24f);
            expandRt.anchoredPosition = new Vector2(-8f, -6f);

            // Details sit below the collapsed rows and are shown only while expanded.
            _details = CreateChild("Details", root);
            _details.anchorMin = new Vector2(0f, 1f);
            _details.anchorMax = new Vector2(1f, 1f);
            _details.pivot = new Vector2(0.5f, 1f);
            _details.offsetMin = new Vector2(14f, -ExpandedHeight + 6f);
            _details.offsetMax = new Vector2(-12f, -CollapsedHeight + 2f);

            Image track = CreateImage("ProgressTrack", _details, UiChrome.Badge);
            RectTransform trackRt = track.rectTransform;
            trackRt.anchorMin = new Vector2(0f, 1f);
            trackRt.anchorMax = new Vector2(1f, 1f);
            trackRt.pivot = new Vector2(0.5f, 1f);
            trackRt.sizeDelta = new Vector2(0f, 10f);
            trackRt.anchoredPosition = new Vector2(0f, -4f);

            Image fill = CreateImage("ProgressFill", trackRt, UiChrome.SalesBlue);
            _progressFill = fill.rectTransform;
            _progressFill.anchorMin = Vector2.zero;
            _progressFill.anchorMax = new Vector2(0f, 1f);
            _progressFill.offsetMin = Vector2.zero;
            _progressFill.offsetMax = Vector2.zero;

            _progressText = CreateText(_details, "Progress", 12, FontStyle.Normal, TextAnchor.UpperLeft,
                UiChrome.Ink);
            PlaceDetailRow(_progressText.rectTransform, -20f, 0f, 0.5f);
            _waitingText = CreateText(_details, "Waiting", 12, FontStyle.Normal, TextAnchor.UpperRight,
                UiChrome.InkMuted);
            PlaceDetailRow(_waitingText.rectTransform, -20f, 0.5f, 1f);

            SetExpanded(false, notify: false);
        }

        // --- Helpers ---

        private static RectTransform CreateChild(string name, RectTransform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = 5;
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            return rt;
        }

        private static Image CreateImage(string name, RectTransform parent, Color color)
        {
            RectTransform rt = CreateChild(name, parent);
            Image image = rt.gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        private static Text CreateText(RectTransform parent, string name, int size, FontStyle style,
            TextAnchor anchor, Color color)
        {
            RectTransform rt = CreateChild(name, parent);
            Text text = rt.gameObject.AddComponent<Text>();
            UiFont.Apply(text, size, style, anchor, color);
            text.raycastTarget = false;
            return text;
        }

        /// <summary>Строка по ширине карточки (слева 14 px) на <paramref name="top"/> px от верха.</summary>
        private static void PlaceTop(RectTransform rt, float top, float height, float right)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.offsetMin = new Vector2(14f, top - height);
            rt.offsetMax = new Vector2(right, top);
        }

        private static void PlaceDetailRow(RectTransform rt, float top, float anchorMinX, float anchorMaxX)
        {
            rt.anchorMin = new Vector2(anchorMinX, 1f);
            rt.anchorMax = new Vector2(anchorMaxX, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.offsetMin = new Vector2(0f, top - 20f);
            rt.offsetMax = new Vector2(0f, top);
        }
    }
}
