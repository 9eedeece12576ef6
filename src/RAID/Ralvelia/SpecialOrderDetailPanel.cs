using System;
using System.Text;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Панель деталей выбранного особого заказа: выезжает слева от панели заказов и показывает
    /// заказчика, описание, позиции с прогрессом, срок, награду и штраф, кнопки «выбрать монстра»
    /// и «сдать заказ». Собирается в коде, если на сцене не привязаны элементы.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SpecialOrderDetailPanel : MonoBehaviour
    {
        [Header("Animation")]
        [SerializeField] private float _showDuration = 0.25f;
        [SerializeField] private float _hideDuration = 0.2f;
        [SerializeField] private float _hiddenOffsetX = 40f;
        [SerializeField] private Ease _showEase = Ease.OutCubic;
        [SerializeField] private Ease _hideEase = Ease.InOutSine;

        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Text _customerText;
        [SerializeField] private Text _typeText;
        [SerializeField] private Text _descriptionText;
        [SerializeField] private Text _requirementsText;
        [SerializeField] private Text _positionsText;
        [SerializeField] private Text _remainingText;
        [SerializeField] private Text _rewardText;
        [SerializeField] private Text _penaltyText;
        [SerializeField] private Button _selectMonsterButton;
        [SerializeField] private Button _deliverButton;

        /// <summary>
        /// Progress and the deadline change without a service notification, so they are polled
        /// at this interval of unscaled time while shown.
        /// </summary>
        private const float PollInterval = 0.25f;

        private Action<SpecialOrderRuntime> _onSelectMonster;
        private Action<SpecialOrderRuntime> _onDeliver;
        private Vector2 _restPosition;
        private float _ownerWidth = 320f;
        private float _pollTimer;
        private bool _isShown;
        private bool _built;
        private bool _builtInCode;

        public bool IsShown => _isShown;

        public SpecialOrderRuntime CurrentOrder { get; private set; }

        /// <summary>
        /// Sets the width of a panel built in code to the owner's width; a layout set up on the
        /// scene is left alone.
        /// </summary>
        public void Configure(float ownerWidth)
        {
            _ownerWidth = Mathf.Max(10f, ownerWidth);
            if (_builtInCode)
            {
                ApplyLayout();
            }
        }

        /// <summary>
        /// Safe to call repeatedly: the hierarchy is built once, and only when the scene did not
        /// wire the texts and buttons. A non-null font replaces the font on every text.
        /// </summary>
        public void EnsureBuilt(Font font)
        {
            if (!_built)
            {
                if (_canvasGroup == null)
                {
                    _canvasGroup = GetComponent<CanvasGroup>();
                }

                if (_canvasGroup == null)
                {
                    _canvasGroup = gameObject.AddComponent<CanvasGroup>();
                }

                if (_customerText == null || _deliverButton == null)
                {
                    BuildHierarchy();
                    _builtInCode = true;
                    ApplyLayout();
                }

                if (_selectMonsterButton != null)
                {
                    _selectMonsterButton.onClick.AddListener(OnSelectMonsterClicked);
                }

                if (_deliverButton != null)
                {
                    _deliverButton.onClick.AddListener(OnDeliverClicked);
                }

                _built = true;

                // Starts hidden; Show makes it visible.
                HideImmediate();
            }

            if (font != null)
            {
                Text[] texts = GetComponentsInChildren<Text>(true);
                for (int i = 0; i < texts.Length; i++)
                {
                    texts[i].font = font;
                }
            }
        }

        /// <summary>
        /// Replaces the callbacks; the buttons are wired once and always call the current ones
        /// with the shown order.
        /// </summary>
        public void BindActions(Action<SpecialOrderRuntime> onSelectMonster, Action<SpecialOrderRuntime> onDeliver)
        {
            _onSelectMonster = onSelectMonster;
            _onDeliver = onDeliver;
        }

        /// <summary>
        /// Shows <paramref name="order"/>. When the panel is already open only the contents change,
        /// so switching between orders does not replay the slide.
        /// </summary>
        public void Show(SpecialOrderRuntime order, bool animate)
        {
            if (order == null)
            {
                Hide(animate);
                return;
            }

            EnsureBuilt(null);
            CurrentOrder = order;
            Refresh();

            bool wasShown = _isShown;
            _isShown = true;
            gameObject.SetActive(true);
            if (_canvasGroup != null)
            {
                _canvasGroup.blocksRaycasts = true;
                _canvasGroup.interactable = true;
            }

            KillTween();
            // An open, settled panel only swaps its contents.
            if (!animate || (wasShown && !IsTweening()))
            {
                SetPos(_restPosition);
                SetAlpha(1f);
                return;
            }

            // Slides out from under the orders panel: starts shifted right by _hiddenOffsetX and
            // transparent.
            Vector2 hidden = _restPosition + new Vector2(_hiddenOffsetX, 0f);
            Vector2 shown = _restPosition;
            float startAlpha = wasShown && _canvasGroup != null ? _canvasGroup.alpha : 0f;
            Vector2 start = wasShown ? GetPos() : hidden;
            SetPos(start);
            SetAlpha(startAlpha);
            DOTween.To(t =>
            {
                SetPos(Vector2.LerpUnclamped(start, shown, t));
                SetAlpha(Mathf.Lerp(startAlpha, 1f, Mathf.Clamp01(t)));
            }, Mathf.Max(0.05f, _showDuration), _showEase, transform);
        }

        public void Hide(bool animate)
        {
            // Hiding a hidden panel still resets it, so the hidden state is always consistent.
            if (!_isShown || !animate)
            {
                HideImmediate();
                return;
            }

            // The order is dropped at once, so the buttons cannot act on it during the fade.
            _isShown = false;
            CurrentOrder = null;
            if (_canvasGroup != null)
            {
                _canvasGroup.blocksRaycasts = false;
                _canvasGroup.interactable = false;
            }

            KillTween();
            Vector2 start = GetPos();
            Vector2 hidden = _restPosition + new Vector2(_hiddenOffsetX, 0f);
            float startAlpha = _canvasGroup != null ? _canvasGroup.alpha : 1f;
            DOTween.To(t =>
            {
                SetPos(Vector2.LerpUnclamped(start, hidden, t));
                SetAlpha(Mathf.Lerp(startAlpha, 0f, t));
            }, Mathf.Max(0.05f, _hideDuration), _hideEase, transform)
                .OnComplete(HideImmediate);
        }

        public void RefreshIfShown()
        {
            if (_isShown && CurrentOrder != null)
            {
                Refresh();
            }
        }

        private void Update()
        {
            if (!_isShown || CurrentOrder == null)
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
            KillTween();
        }

        private void Refresh()
        {
            SpecialOrderRuntime order = CurrentOrder;
            if (order == null)
            {
                return;
            }

            SpecialOrderCustomerInfo customer = order.Customer;
            SetText(_customerText, customer != null ? customer.DisplayName : "Заказчик");
            SetText(_typeText, order.TypeLabel);
            if (_typeText != null)
            {
                _typeText.color = order.Type == SpecialOrderType.Experimental ? UiChrome.Danger : UiChrome.Accent;
            }

            // The order's own text comes first; the customer's description is the fallback.
            string description = !string.IsNullOrWhiteSpace(order.FlavorText)
                ? order.FlavorText
                : customer != null ? customer.Description : string.Empty;
            SetText(_descriptionText, description);
            SetText(_requirementsText, order.RequirementsHeader);
            SetText(_positionsText, BuildPositionsText(order));
            SetText(_remainingText,
                SpecialOrderRuntime.FormatRemaining(order.RemainingDays) + "  ·  "
                + SpecialOrderRuntime.FormatDeadline(order.DurationDays));
            SetText(_rewardText, order.RewardPrestige > 0
                ? $"НАГРАДА: +{order.RewardMoney:F0}  +{order.RewardPrestige} ОП"
                : $"НАГРАДА: +{order.RewardMoney:F0}");
            SetText(_penaltyText, order.FailPrestigePenalty > 0
                ? $"ПРИ ПРОВАЛЕ: -{order.FailPrestigePenalty} ОП"
                : "ПРИ ПРОВАЛЕ: БЕЗ ШТРАФА");

            // The pick button exists only while the experimental slot waits for a monster; delivery
            // is possible only once every position is filled.
            if (_selectMonsterButton != null)
            {
                _selectMonsterButton.gameObject.SetActive(order.NeedsMonsterPick);
            }

            if (_deliverButton != null)
            {
                _deliverButton.interactable = order.IsFullyComplete;
            }
        }

        private static string BuildPositionsText(SpecialOrderRuntime order)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < order.Positions.Count; i++)
            {
                SpecialOrderPosition position = order.Positions[i];
                if (position == null)
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }

                if (position.IsUnresolved)
                {
                    sb.Append("<color=#E0B860>• ? — выберите монстра</color>");
                    continue;
                }

                // Filled lines are green, open ones keep the default colour.
                if (position.IsComplete)
                {
                    sb.Append("<color=#9CD08F>• ").Append(position.DisplayLabel).Append("  ")
                        .Append(position.ProgressText).Append("</color>");
                }
                else
                {
                    sb.Append("• ").Append(position.DisplayLabel).Append("  ").Append(position.ProgressText);
                }
            }

            return sb.ToString();
        }

        private void OnSelectMonsterClicked()
        {
            if (_isShown && CurrentOrder != null)
            {
                _onSelectMonster?.Invoke(CurrentOrder);
            }
        }

        private void OnDeliverClicked()
        {
            if (_isShown && CurrentOrder != null)
            {
                _onDeliver?.Invoke(CurrentOrder);
            }
        }

        public void HideImmediate()
        {
            KillTween();
            _isShown = false;
            CurrentOrder = null;
            SetPos(_restPosition + new Vector2(_hiddenOffsetX, 0f));
            SetAlpha(0f);
            if (_canvasGroup != null)
            {
                _canvasGroup.blocksRaycasts = false;
                _canvasGroup.interactable = false;
            }
        }

        private bool IsTweening()
        {
            // A hide in progress leaves the alpha below 1; a finished show leaves exactly 1.
            return _canvasGroup != null && _canvasGroup.alpha < 0.999f;
        }

        private void KillTween()
        {
            DOTween.Kill(transform, false);
        }

        private Vector2 GetPos()
        {
            RectTransform rt = transform as RectTransform;
            return rt != null ? rt.anchoredPosition : Vector2.zero;
        }

        private void SetPos(Vector2 pos)
        {
            // A scene layout keeps its own position; only a panel built here is moved.
            if (!_builtInCode)
            {
                return;
            }

            RectTransform rt = transform as RectTransform;
            if (rt != null)
            {
                rt.anchoredPosition = pos;
            }
        }

        private void SetAlpha(float alpha)
        {
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = alpha;
            }
        }

        private static void SetText(Text text, string value)
        {
            if (text != null)
            {
                text.text = value ?? string.Empty;
            }
        }

        /// <summary>
        /// Docks the panel to the left edge of the owner, 12 px apart, with the owner's width and
        /// full height.
        /// </summary>
        private void ApplyLayout()
        {
            RectTransform rt = transform as RectTransform;
            if (rt == null)
            {
                return;
            }

            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(_ownerWidth, 0f);
            _restPosition = new Vector2(-12f, 0f);
            rt.anchoredPosition = _isShown ? _restPosition : _restPosition + new Vector2(_hiddenOffsetX, 0f);
        }

        private void BuildHierarchy()
        {
            RectTransform root = transform as RectTransform;
            if (root == null)
            {
                root = gameObject.AddComponent<RectTransform>();
            }

            Image bg = GetComponent<Image>();
            if (bg == null)
            {
                bg = gameObject.AddComponent<Image>();
            }

            bg.color = UiChrome.PanelBg;

            RectTransform header = CreateChild("Header", root);
            header.anchorMin = new Vector2(0f, 1f);
            header.anchorMax = new Vector2(1f, 1f);
            header.pivot = new Vector2(0.5f, 1f);
            header.sizeDelta = new Vector2(0f, 72f);
            header.anchoredPosition = Vector2.zero;
            Image headerBg = header.gameObject.AddComponent<Image>();
            headerBg.color = UiChrome.PanelHeader;
            headerBg.raycastTarget = false;

            RectTransform accent = CreateChild("TitleAccent", header);
            accent.anchorMin = new Vector2(0f, 0f);
            accent.anchorMax = new Vector2(1f, 0f);
            accent.pivot = new Vector2(0.5f, 0f);
            accent.sizeDelta = new Vector2(0f, 3f);
            accent.anchoredPosition = Vector2.zero;
            Image accentImg = accent.gameObject.AddComponent<Image>();
            accentImg.color = UiChrome.Accent;
            accentImg.raycastTarget = false;

            _customerText = CreateText(header, "Customer", 18, FontStyle.Bold, TextAnchor.UpperLeft,
                UiChrome.TitleGold, 10f, 26f);
            _customerText.horizontalOverflow = HorizontalWrapMode.Overflow;
            _typeText = CreateText(header, "Type", 12, FontStyle.Bold, TextAnchor.UpperLeft, UiChrome.Accent,
                40f, 22f);

            // Body rows are stacked from the top at fixed offsets below the 72 px header.
            _descriptionText = CreateText(root, "Description", 13, FontStyle.Italic, TextAnchor.UpperLeft,
                UiChrome.OnAccent, 84f, 72f);
            _requirementsText = CreateText(root, "Requirements", 14, FontStyle.Bold, TextAnchor.UpperLeft,
                UiChrome.TitleGold, 166f, 22f);
            _positionsText = CreateText(root, "Positions", 14, FontStyle.Normal, TextAnchor.UpperLeft,
                UiChrome.OnAccent, 194f, 140f);
            _remainingText = CreateText(root, "Remaining", 13, FontStyle.Normal, TextAnchor.UpperLeft,
                UiChrome.OnAccent, 346f, 22f);
            _rewardText = CreateText(root, "Reward", 14, FontStyle.Bold, TextAnchor.UpperLeft, UiChrome.TitleGold,
                374f, 22f);
            _penaltyText = CreateText(root, "Penalty", 13, FontStyle.Normal, TextAnchor.UpperLeft,
                UiChrome.Badge, 400f, 22f);

            _deliverButton = CreateButton(root, "DeliverButton", "СДАТЬ ЗАКАЗ", UiChrome.Success, 16f);
            _selectMonsterButton = CreateButton(root, "SelectMonsterButton", "ВЫБРАТЬ МОНСТРА", UiChrome.Accent,
                68f);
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

        /// <summary>Текст, растянутый по ширине с отступом 16 px, на <paramref name="top"/> px ниже верха.</summary>
        private static Text CreateText(RectTransform parent, string name, int size, FontStyle style, TextAnchor anchor,
            Color color, float top, float height)
        {
            RectTransform rt = CreateChild(name, parent);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.offsetMin = new Vector2(16f, -top - height);
            rt.offsetMax = new Vector2(-16f, -top);
            Text text = rt.gameObject.AddComponent<Text>();
            UiFont.Apply(text, size, style, anchor, color);
            text.raycastTarget = false;
            return text;
        }

        /// <summary>Кнопка во всю ширину, высотой 44 px, на <paramref name="bottom"/> px выше низа.</summary>
        private static Button CreateButton(RectTransform parent, string name, string label, Color color, float bottom)
        {
            RectTransform rt = CreateChild(name, parent);
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.offsetMin = new Vector2(16f, bottom);
            rt.offsetMax = new Vector2(-16f, bottom + 44f);
            Image bg = rt.gameObject.AddComponent<Image>();
            bg.color = color;
            Button button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = bg;

            // A disabled button fades its tint, so "СДАТЬ ЗАКАЗ" reads as unavailable until the
            // order is complete.
            ColorBlock colors = button.colors;
            colors.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.6f);
            button.colors = colors;

            Text text = CreateText(rt, "Label", 15, FontStyle.Bold, TextAnchor.MiddleCenter, UiChrome.OnAccent, 0f, 0f);
            RectTransform textRt = text.rectTransform;
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = Vector2.zero;
            textRt.offsetMax = Vector2.zero;
            text.text = label;
            return button;
        }
    }
}
