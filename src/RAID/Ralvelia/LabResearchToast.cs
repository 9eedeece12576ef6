/*
 * Shows a short notice that slides in from an offset off its rest position, holds, then slides
 * back while fading out, after first resizing its height to fit the wrapped text. The public Show
 * methods only format message text with fallbacks and pass it to ShowMessage. ShowMessage
 * activates the object and its parents, fits the panel, calls PlayNoticeEvent on the resolved
 * FmodAudioService if there is one, and starts the chain. The show, hold and hide tweens are
 * linked through OnComplete under one target, so a new message kills the whole chain and restarts
 * from the hidden position. The toast never takes raycasts.
 */
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Ease = RAID.Ralvelia.Tweening.Ease;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Всплывающее уведомление об исследованиях и особых заказах.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LabResearchToast : MonoBehaviour
    {
        [SerializeField] private RectTransform _root;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Text _label;

        [Header("Animation")]
        [Tooltip("Смещение скрытого состояния относительно твоей позиции в сцене (обычно вправо за экран).")]
        [SerializeField] private Vector2 _hiddenOffset = new Vector2(280f, 0f);
        [SerializeField] private float _showDuration = 0.4f;
        /// <summary>
        /// Time spent fully shown between slide-in and slide-out; with the defaults the whole cycle
        /// takes 0.4 + 2.2 + 0.35 = 2.95 s.
        /// </summary>
        [SerializeField] private float _holdDuration = 2.2f;
        [SerializeField] private float _hideDuration = 0.35f;
        [SerializeField] private Ease _showEase = Ease.OutCubic;
        [SerializeField] private Ease _hideEase = Ease.InOutSine;

        [Tooltip("Максимальная высота панели (0 = без лимита).")]
        [SerializeField] private float _maxHeight = 280f;
        [Tooltip("Доп. вертикальный отступ вокруг текста (сверх inset Label).")]
        [SerializeField] private float _extraPaddingY = 20f;
        [Header("Auto Size")]
        [Tooltip("Минимальная высота панели (0 = высота из сцены).")]
        [SerializeField] private float _minHeight;

        /// <summary>
        /// Cached on first use and afterwards replaced only by RecacheRestPosition.
        /// </summary>
        private Vector2 _restPosition;
        private bool _restCached;
        private float _defaultHeight;
        private bool _defaultHeightCached;
        private object _tweenTarget;

        private void Awake()
        {
            // Uses Unity's null check, so an unassigned or destroyed component is looked up again.
            if (_root == null)
                _root = GetComponent<RectTransform>();
            if (_canvasGroup == null)
                _canvasGroup = GetComponent<CanvasGroup>();
            if (_label == null)
            {
                var labelTransform = transform.Find("Label");
                if (labelTransform != null)
                    _label = labelTransform.GetComponent<Text>();
            }

            // Both caches are taken before ForceHideImmediate moves the panel, so the rest
            // position is the one set in the scene.
            CacheRestPosition();
            CacheDefaultHeight();
            _tweenTarget = _root != null ? _root : this;
            ForceHideImmediate();
        }

        private void OnDestroy()
        {
            KillTween();
        }

        public void ShowResearchCompleted(string monsterName)
        {
            string name = string.IsNullOrWhiteSpace(monsterName) ? "новый вид" : monsterName;
            ShowMessage($"Исследование завершено: {name}");
        }

        public void ShowSpecialOrderArrived(string customerName)
        {
            string name = string.IsNullOrWhiteSpace(customerName) ? "заказчик" : customerName;
            ShowMessage($"Новый особый заказ: {name}");
        }

        /// <summary>
        /// A null or empty list shows nothing, one name reuses the singular message, and more names
        /// are joined: [A, B, C] gives a count of 3 followed by "A, B, C".
        /// </summary>
        public void ShowSpecialOrdersArrived(System.Collections.Generic.IReadOnlyList<string> customerNames)
        {
            if (customerNames == null || customerNames.Count == 0)
                return;

            if (customerNames.Count == 1)
            {
                ShowSpecialOrderArrived(customerNames[0]);
                return;
            }

            string joined = string.Join(", ", customerNames);
            ShowMessage($"Новые особые заказы ({customerNames.Count}): {joined}");
        }

        public void ShowSpecialOrderDeadlineSoon(string customerName)
        {
            string name = string.IsNullOrWhiteSpace(customerName) ? "заказчик" : customerName;
            ShowMessage($"Особый заказ скоро закончится: {name}");
        }

        /// <summary>
        /// A non-blank argument is shown as the whole message instead of being inserted into a
        /// template.
        /// </summary>
        public void ShowSpecialOrderCompleted(string reportOrCustomer)
        {
            string line = string.IsNullOrWhiteSpace(reportOrCustomer)
                ? "Особый заказ выполнен."
                : reportOrCustomer;
            ShowMessage(line);
        }

        public void ShowSpecialOrderFailed(string reportOrCustomer)
        {
            string line = string.IsNullOrWhiteSpace(reportOrCustomer)
                ? "Особый заказ провален."
                : reportOrCustomer;
            ShowMessage(line);
        }

        public void ShowDailyReportReady()
        {
            ShowMessage("Дневной отчёт готов.");
        }

        /// <summary>Показать произвольное сообщение в стиле тоста.</summary>
        public void ShowMessage(string message)
        {
            // Null or blank text shows "...". The panel is resized before the tween starts, so the
            // slide uses the final height.
            if (_root == null)
                _root = GetComponent<RectTransform>();

            if (_root == null)
                return;

            // Activates this object and every inactive parent, so the toast can appear even if
            // part of its hierarchy was turned off.
            EnsureActiveInHierarchy();
            CacheRestPosition();
            CacheDefaultHeight();

            if (_label != null)
                _label.text = string.IsNullOrWhiteSpace(message) ? "..." : message;

            FitPanelToLabel();
            // Resolve may return null, in which case no sound call is made.
            FmodAudioService.Resolve()?.PlayNoticeEvent();

            // Interrupts any show, hold or hide still running for a previous message; the new one
            // restarts from the hidden position.
            KillTween();
            _tweenTarget = _root;

            Vector2 shown = _restPosition;
            Vector2 hidden = _restPosition + _hiddenOffset;
            float show = Mathf.Max(0.05f, _showDuration);
            // The hold is clamped to at least 0.01 s and each slide to 0.05 s, so non-positive
            // settings still run the full chain.
            float holdDur = Mathf.Max(0.01f, _holdDuration);
            float hideDur = Mathf.Max(0.05f, _hideDuration);

            SetPos(hidden);
            SetAlpha(0f);

            DOTween.To(t =>
            {
                SetPos(Vector2.LerpUnclamped(hidden, shown, t));
                SetAlpha(t);
            }, show, _showEase, _tweenTarget).OnComplete(() =>
            {
                // An empty tween used as a timer; it stays under _tweenTarget so KillTween can
                // cancel the hold as well.
                DOTween.To(_ => { }, holdDur, Ease.Linear, _tweenTarget).OnComplete(() =>
                {
                    // Slides back toward the hidden offset while alpha falls from 1 to 0;
                    // ForceHideImmediate then sets the final hidden state.
                    DOTween.To(t =>
                    {
                        SetPos(Vector2.LerpUnclamped(shown, hidden, t));
                        SetAlpha(1f - t);
                    }, hideDur, _hideEase, _tweenTarget).OnComplete(ForceHideImmediate);
                });
            });
        }

        private void CacheRestPosition()
        {
            if (_root == null)
                return;

            if (!_restCached)
            {
                _restPosition = _root.anchoredPosition;
                _restCached = true;
            }
        }

        /// <summary>
        /// Records the scene height once. ForceUpdateCanvases makes the rect reflect pending
        /// layout, and a height under 1, as from a rect not yet laid out, falls back to 48.
        /// </summary>
        private void CacheDefaultHeight()
        {
            if (_defaultHeightCached || _root == null)
                return;

            Canvas.ForceUpdateCanvases();
            _defaultHeight = _root.rect.height;
            if (_defaultHeight < 1f)
                _defaultHeight = 48f;
            _defaultHeightCached = true;
        }

        /// <summary>Вызвать после ручного переноса Toast в сцене.</summary>
        public void RecacheRestPosition()
        {
            // Unlike CacheRestPosition, this overwrites an existing cache with the current
            // anchored position.
            if (_root == null)
                return;
            _restPosition = _root.anchoredPosition;
            _restCached = true;
        }

        /// <summary>
        /// Measures the label's wrapped text at its current width and sets the panel height to the
        /// text height plus insets and padding, kept within the minimum and maximum.
        /// </summary>
        private void FitPanelToLabel()
        {
            if (_root == null || _label == null)
                return;

            // Wrapping horizontally and overflowing vertically makes the generator report the full
            // text height instead of a clipped one.
            _label.horizontalOverflow = HorizontalWrapMode.Wrap;
            _label.verticalOverflow = VerticalWrapMode.Overflow;

            Canvas.ForceUpdateCanvases();

            // With stretched anchors the label's sizeDelta is the negative total inset, so its
            // absolute y is the vertical space the label gives up inside the panel.
            float vInset = Mathf.Abs(_label.rectTransform.sizeDelta.y);
            float padY = Mathf.Max(0f, _extraPaddingY);
            float textWidth = _label.rectTransform.rect.width;
            // A width under 8 means the label rect is not usable yet, so the panel width minus the
            // horizontal inset is used instead, never below 8.
            if (textWidth < 8f)
            {
                float hInset = Mathf.Abs(_label.rectTransform.sizeDelta.x);
                textWidth = Mathf.Max(8f, _root.rect.width - hInset);
            }

            TextGenerationSettings settings = _label.GetGenerationSettings(new Vector2(textWidth, 0f));
            float preferredHeight = new TextGenerator().GetPreferredHeight(_label.text ?? string.Empty, settings);
            // The generator measures in pixels; dividing by pixelsPerUnit converts to canvas
            // units, with the divisor kept at least 0.01.
            preferredHeight /= Mathf.Max(0.01f, _label.pixelsPerUnit);

            // Example: text 43.2 + inset 16 + padding 20 = 79.2, rounded up to 80; with a minimum
            // of 48 and a maximum of 280 the panel becomes 80. Text of 300 would need 336 and is
            // capped at 280.
            float needed = Mathf.Ceil(preferredHeight + (vInset + padY));
            float minH = _minHeight > 0f ? _minHeight : _defaultHeight;
            float height = Mathf.Max(minH, needed);

            if (_maxHeight > 0f)
                height = Mathf.Min(height, _maxHeight);

            // Changes only the height and keeps the current anchors, so the panel resizes around
            // its pivot.
            _root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }

        private void EnsureActiveInHierarchy()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf)
                    t.gameObject.SetActive(true);
            }
        }

        private void SetPos(Vector2 pos)
        {
            if (_root != null)
                _root.anchoredPosition = pos;
        }

        private void SetAlpha(float a)
        {
            if (_canvasGroup != null)
                _canvasGroup.alpha = a;
        }

        private void KillTween()
        {
            if (_tweenTarget != null)
                DOTween.Kill(_tweenTarget, false);

            if (_root != null)
                DOTween.Kill(_root, false);
        }

        /// <summary>
        /// Leaves the object active; it only parks the toast at the hidden offset, transparent and
        /// without raycasts.
        /// </summary>
        private void ForceHideImmediate()
        {
            if (_restCached)
                SetPos(_restPosition + _hiddenOffset);

            SetAlpha(0f);

            if (_canvasGroup != null)
            {
                _canvasGroup.blocksRaycasts = false;
                _canvasGroup.interactable = false;
            }
        }
    }
}
