/*
 * Drives a slide-in side panel that lists the active special orders from a SpecialOrdersService as
 * cards, shows a detail panel for the chosen card, and opens a monster picker for it. Awake finds
 * the service and calls EnsureBuilt, which either styles an Inspector-assigned hierarchy or builds
 * one in code. It then caches the panel's rest position and hides the panel. Show and Hide tween
 * the panel between that rest position and a point offset to the right, fading a CanvasGroup along
 * the way. Refresh rebuilds every card, while OnServiceChanged rebinds existing cards in place
 * when the count is unchanged. The selection is tracked by order Id, so it survives rebuilds.
 */
using System;
using System.Collections.Generic;
using Landenia;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Боковая панель ЗАКАЗОВ: тёмный фрейм, заголовок со счётчиком активных заказов,
    /// список карточек заказов со скроллбаром и панель деталей выбранного заказа.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SpecialOrdersPanel : MonoBehaviour
    {
        /// <summary>
        /// Show and Hide clamp both durations to at least 0.05 seconds. _hiddenOffsetX is added to
        /// the cached rest X to get the off-screen point, so a positive value slides the panel out
        /// to the right.
        /// </summary>
        [Header("Animation")]
        [SerializeField] private float _showDuration = 0.35f;
        [SerializeField] private float _hideDuration = 0.28f;
        [SerializeField] private float _hiddenOffsetX = 420f;
        [SerializeField] private Ease _showEase = Ease.OutCubic;
        [SerializeField] private Ease _hideEase = Ease.InOutSine;

        /// <summary>
        /// Source of ActiveOrders and target of the deliver and pick calls. When left empty, Awake
        /// looks for a service on a parent and then on this object, and BindService can swap it
        /// later.
        /// </summary>
        [SerializeField] private SpecialOrdersService _service;
        /// <summary>
        /// Moved by the tweens and also used as the tween key in KillTween; Show returns early
        /// without it. When neither this nor _content is assigned, BuildHierarchy creates both and
        /// fills the other references too.
        /// </summary>
        [SerializeField] private RectTransform _panelRoot;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Text _titleText;
        [SerializeField] private Text _activeCountText;
        [SerializeField] private Button _closeButton;
        [SerializeField] private RectTransform _content;
        /// <summary>
        /// Full-screen picker overlay and the list inside it that ShowPicker refills with one
        /// button per selectable monster.
        /// </summary>
        [SerializeField] private RectTransform _pickerRoot;
        [SerializeField] private RectTransform _pickerContent;
        [SerializeField] private Button _pickerCloseButton;
        /// <summary>
        /// If unassigned, EnsureDetailPanel searches the children for one and creates a bare
        /// fallback under _panelRoot when none is found.
        /// </summary>
        [SerializeField] private SpecialOrderDetailPanel _detailPanel;

        [Header("Orders UI sprites")]
        [SerializeField] private Sprite _panelFrame;
        [SerializeField] private Sprite _cardBackground;
        [SerializeField] private Sprite _closeIdle;
        [SerializeField] private Sprite _closePressed;
        [SerializeField] private Sprite _expandActive;
        [SerializeField] private Sprite _expandInactive;
        [SerializeField] private Sprite _scrollbarHandle;
        [SerializeField] private Font _uiFont;

        [Header("Scene layout")]
        [Tooltip("Если выкл — не двигает/не перекрашивает элементы панели (настраивай на сцене).")]
        [SerializeField] private bool _applyRuntimeChrome;

        /// <summary>
        /// Card views from the last Refresh, in the same order as the service's ActiveOrders.
        /// OnServiceChanged relies on this index match to rebind cards without recreating them.
        /// </summary>
        private readonly List<SpecialOrderCardView> _cards = new List<SpecialOrderCardView>();

        /// <summary>
        /// Anchored position the panel shows at, captured once by CacheRest. _restCached stays true
        /// until BuildHierarchy clears it, so a later Show never captures a position from the
        /// middle of a slide.
        /// </summary>
        private Vector2 _restPosition;
        private bool _restCached;
        /// <summary>
        /// Set true as soon as Show starts and false as soon as Hide starts, so it reports the
        /// requested state, not whether the tween has finished.
        /// </summary>
        private bool _isShown;
        private bool _built;
        /// <summary>
        /// Order that the next picker click assigns a monster to. HidePicker clears it, so a picker
        /// button clicked after closing does nothing.
        /// </summary>
        private SpecialOrderRuntime _pickerTarget;
        /// <summary>
        /// Compared by Id, not by reference, so the selection carries over to whatever instances
        /// ActiveOrders returns on the next rebuild or rebind.
        /// </summary>
        private SpecialOrderRuntime _selectedOrder;
        
        /// <summary>
        /// Created in Awake with Hide as its callback. It is shown together with the panel and
        /// hidden by Hide, ForceHideImmediate, OnDisable and OnDestroy.
        /// </summary>
        private OrdersPanelDismissBackdrop _dismissBackdrop;

        public bool IsShown => _isShown;

        /// <summary>Панель заказов открыта.</summary>
        public event Action Opened;

        /// <summary>Привязать сервис из кода (если на префабе поле пустое).</summary>
        public void BindService(SpecialOrdersService service)
        {
            // Passing the current service again returns at once, so a repeated call cannot
            // subscribe twice. The old service is always unsubscribed. The new one is subscribed
            // only while this component is active and enabled.
            if (_service == service)
            {
                return;
            }

            if (_service != null)
            {
                _service.Changed -= OnServiceChanged;
            }

            _service = service;
            if (_service != null && isActiveAndEnabled)
            {
                _service.Changed += OnServiceChanged;
            }
        }

        /// <summary>
        /// The service lookup order is the serialized field, then GetComponentInParent, then
        /// GetComponent on this object.
        /// </summary>
        private void Awake()
        {
            if (_service == null)
            {
                _service = GetComponentInParent<SpecialOrdersService>();
            }

            if (_service == null)
            {
                _service = GetComponent<SpecialOrdersService>();
            }

            // The backdrop must exist before ForceHideImmediate, which hides it.
            _dismissBackdrop = new OrdersPanelDismissBackdrop(this, Hide);
            // EnsureBuilt runs before CacheRest because a code-built hierarchy only gets its
            // _panelRoot there, and BuildHierarchy clears _restCached so the new panel's position
            // is the one cached.
            EnsureBuilt();
            CacheRest();
            // Outside play mode the panel keeps its scene position and alpha. In play mode it
            // starts offset to the right, at alpha 0, with raycasts and interaction off.
            if (Application.isPlaying)
            {
                ForceHideImmediate();
            }

            if (_service != null)
            {
                _service.Changed += OnServiceChanged;
            }
        }

        /// <summary>
        /// Hides only the backdrop; the panel state and any running tween are left as they are.
        /// </summary>
        private void OnDisable()
        {
            _dismissBackdrop?.Hide();
        }

        private void OnDestroy()
        {
            // Unsubscribing stops the service from calling OnServiceChanged on a destroyed panel.
            // KillTween then stops any slide still keyed to _panelRoot.
            if (_service != null)
            {
                _service.Changed -= OnServiceChanged;
            }

            _dismissBackdrop?.Hide();
            KillTween();
        }

        /// <summary>Открыть/закрыть по кнопке.</summary>
        public void Toggle()
        {
            if (_isShown)
            {
                Hide();
                return;
            }

            Show();
        }

        /// <summary>Показать боковую панель (выезжает справа).</summary>
        public void Show()
        {
            // Without _panelRoot there is nothing to move or to key the tween to, so Show does
            // nothing at all, not even notifying UiExclusiveHub.
            if (_panelRoot == null)
            {
                return;
            }

            // UiExclusiveHub is notified before this panel changes any state of its own.
            UiExclusiveHub.NotifyOpeningStatic(UiExclusiveKind.SpecialOrders);

            // Only captures when nothing is cached yet, for example when Awake ran before
            // _panelRoot was available.
            CacheRest();
            gameObject.SetActive(true);
            if (_panelRoot != null && !_panelRoot.gameObject.activeSelf)
            {
                _panelRoot.gameObject.SetActive(true);
            }

            // Cards are rebuilt before the panel becomes visible, so the counter and the list are
            // current from the first frame of the slide.
            Refresh();

            // Any running slide, including a Hide in progress, is killed before _isShown is set,
            // so only one tween drives _panelRoot at a time.
            KillTween();
            _isShown = true;
            Opened?.Invoke();

            // Show always starts from the fully hidden point at alpha 0, wherever an interrupted
            // Hide left the panel. Example: with the code-built rest (-24, 0) and the default
            // offset 420, the panel slides from (396, 0) to (-24, 0).
            Vector2 shown = _restPosition;
            Vector2 hidden = _restPosition + new Vector2(_hiddenOffsetX, 0f);
            SetPos(hidden);
            SetAlpha(0f);
            // Raycasts and interaction are switched on at the start, so the panel is clickable
            // while it is still sliding in.
            if (_canvasGroup != null)
            {
                _canvasGroup.blocksRaycasts = true;
                _canvasGroup.interactable = true;
            }

            // t runs from 0 to 1 under _showEase. LerpUnclamped lets an overshooting ease carry
            // the panel past its rest point, and alpha follows t directly. Example: the default
            // duration is 0.35 s, and a duration set to 0 becomes 0.05 s.
            DOTween.To(t =>
            {
                SetPos(Vector2.LerpUnclamped(hidden, shown, t));
                SetAlpha(t);
            }, Mathf.Max(0.05f, _showDuration), _showEase, _panelRoot);
            _dismissBackdrop?.Show();
        }

        /// <summary>Скрыть панель (выезжает вправо).</summary>
        public void Hide()
        {
            // When the panel is not shown, Hide just forces the hidden state, so calling it twice
            // is harmless and never starts a second tween.
            if (!_isShown)
            {
                ForceHideImmediate();
                return;
            }

            // The picker and the detail panel close first. HideDetail also clears _selectedOrder,
            // so the panel reopens with no card expanded.
            HidePicker();
            HideDetail(true);
            _dismissBackdrop?.Hide();
            KillTween();
            _isShown = false;

            // The slide starts from the current position and alpha, so hiding in the middle of a
            // Show reverses smoothly. Example: stopped at (100, 0) with alpha 0.7 and rest (-24,
            // 0), the panel moves to (396, 0) while alpha falls from 0.7 to 0.
            Vector2 shown = _panelRoot != null ? _panelRoot.anchoredPosition : _restPosition;
            Vector2 hidden = _restPosition + new Vector2(_hiddenOffsetX, 0f);
            float startAlpha = _canvasGroup != null ? _canvasGroup.alpha : 1f;

            // Raycasts stay enabled during the slide-out. The OnComplete callback,
            // ForceHideImmediate, turns them off and reapplies the exact hidden position and zero
            // alpha.
            DOTween.To(t =>
            {
                SetPos(Vector2.LerpUnclamped(shown, hidden, t));
                SetAlpha(Mathf.Lerp(startAlpha, 0f, t));
            }, Mathf.Max(0.05f, _hideDuration), _hideEase, _panelRoot)
                .OnComplete(ForceHideImmediate);
        }

        /// <summary>Мгновенно скрыть без анимации.</summary>
        public void HideImmediate()
        {
            // Unlike Hide, this does not check _isShown and never animates.
            ForceHideImmediate();
        }

        /// <summary>
        /// Full rebuild: destroys every card, creates one per active order, and restores the
        /// previous selection by Id. It is called from Show, after a picker choice, and from
        /// OnServiceChanged when the order count changes.
        /// </summary>
        public void Refresh()
        {
            // Lets Refresh run from outside before anything has built the panel. Once built, this
            // only reapplies the scrollbar sprite and repeats the detail-panel setup.
            EnsureBuilt();
            if (_content == null || _service == null)
            {
                return;
            }

            // The selection is remembered as an Id because ClearCards destroys the card views and
            // the order objects may differ after the rebuild.
            string selectedId = _selectedOrder != null ? _selectedOrder.Id : null;

            ClearCards();
            IReadOnlyList<SpecialOrderRuntime> orders = _service.ActiveOrders;

            if (_activeCountText != null)
            {
                _activeCountText.text = string.Format("АКТИВНЫХ: {0}", orders.Count);
            }

            // If the previously selected Id is no longer active, restoredSelection stays null and
            // the detail panel closes without animation.
            SpecialOrderRuntime restoredSelection = null;
            for (int i = 0; i < orders.Count; i++)
            {
                SpecialOrderRuntime order = orders[i];
                bool selected = selectedId != null && order.Id == selectedId;
                if (selected)
                {
                    restoredSelection = order;
                }

                SpecialOrderCardView card = SpecialOrderCardView.Create(_content, _cardBackground, _expandActive,
                    _expandInactive);
                card.Bind(order, selected, OnCardSelected);
                // Cards appear staggered by 0.04 s each. Example: the fourth card, i = 3, starts
                // after 0.12 s.
                card.PlayAppear(i * 0.04f);
                _cards.Add(card);
            }

            _selectedOrder = restoredSelection;
            if (_selectedOrder != null)
            {
                // false reopens the detail panel without animation, since only the list behind it
                // was rebuilt.
                _detailPanel?.Show(_selectedOrder, false);
            }
            else
            {
                HideDetail(false);
            }

            // Makes the layout group and size fitter on _content size the new cards now instead of
            // at the next layout pass, so the scroll range is correct immediately.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
        }

        private void OnServiceChanged()
        {
            // Changes are ignored while the panel is hidden. Show calls Refresh anyway, so a
            // hidden panel catches up when it next opens.
            if (!_isShown)
            {
                return;
            }

            IReadOnlyList<SpecialOrderRuntime> orders = _service.ActiveOrders;
            if (_activeCountText != null)
            {
                _activeCountText.text = string.Format("АКТИВНЫХ: {0}", orders.Count);
            }

            // With a different count, cards cannot be matched by index, so this falls back to a
            // full Refresh. With the same count, each card is rebound to the order at its index
            // without being recreated, so no appear animation replays.
            if (_cards.Count != orders.Count)
            {
                Refresh();
                return;
            }

            string selectedId = _selectedOrder != null ? _selectedOrder.Id : null;
            SpecialOrderRuntime selected = null;
            for (int i = 0; i < _cards.Count; i++)
            {
                SpecialOrderRuntime order = orders[i];
                bool isSelected = selectedId != null && order.Id == selectedId;
                if (isSelected)
                {
                    selected = order;
                }

                _cards[i].Bind(order, isSelected, OnCardSelected);
            }

            // If the selected Id disappeared while the count stayed the same, for example when one
            // order was replaced by another, the selection clears and an open detail panel
            // animates closed.
            _selectedOrder = selected;
            if (_selectedOrder != null)
            {
                // If the detail panel already shows this same Id, it is only refreshed in place.
                // Otherwise it is opened on the matching order without animation.
                if (_detailPanel != null && _detailPanel.IsShown && _detailPanel.CurrentOrder != null &&
                    _detailPanel.CurrentOrder.Id == _selectedOrder.Id)
                {
                    _detailPanel.RefreshIfShown();
                }
                else
                {
                    _detailPanel?.Show(_selectedOrder, false);
                }
            }
            else if (_detailPanel != null && _detailPanel.IsShown)
            {
                HideDetail(true);
            }
        }

        /// <summary>
        /// Card click handler. Clicking the selected card collapses it, and clicking any other card
        /// switches the detail panel to that order with animation. Null orders are ignored.
        /// </summary>
        private void OnCardSelected(SpecialOrderRuntime order)
        {
            if (order == null)
            {
                return;
            }

            if (_selectedOrder != null && _selectedOrder.Id == order.Id)
            {
                _selectedOrder = null;
                ApplySelectionVisuals();
                HideDetail(true);
                return;
            }

            // Only the highlight flags on the existing cards change; no card is rebuilt.
            _selectedOrder = order;
            ApplySelectionVisuals();
            _detailPanel?.Show(order, true);
        }

        /// <summary>
        /// Re-marks every card from the selected Id. Destroyed cards, which compare equal to null,
        /// and cards without an order are skipped.
        /// </summary>
        private void ApplySelectionVisuals()
        {
            string selectedId = _selectedOrder != null ? _selectedOrder.Id : null;
            for (int i = 0; i < _cards.Count; i++)
            {
                SpecialOrderCardView card = _cards[i];
                if (card == null || card.Order == null)
                {
                    continue;
                }

                card.SetSelected(selectedId != null && card.Order.Id == selectedId);
            }
        }

        /// <summary>
        /// Called from the detail panel's select-monster action. It records which order the next
        /// picker click will apply to.
        /// </summary>
        private void OnSelectMonsterClicked(SpecialOrderRuntime order)
        {
            _pickerTarget = order;
            ShowPicker();
        }

        /// <summary>
        /// Delivery goes through the service. Only a successful TryDeliver closes the whole panel;
        /// a failed one leaves everything open.
        /// </summary>
        private void OnDeliverClicked(SpecialOrderRuntime order)
        {
            if (_service == null || order == null)
            {
                return;
            }

            if (_service.TryDeliver(order))
            {
                Hide();
            }
        }

        /// <summary>
        /// Clears _selectedOrder even when there is no detail panel, so callers can rely on it to
        /// drop the selection.
        /// </summary>
        private void HideDetail(bool animate)
        {
            _selectedOrder = null;
            if (_detailPanel == null)
            {
                return;
            }

            if (animate)
            {
                _detailPanel.Hide(true);
            }
            else
            {
                _detailPanel.HideImmediate();
            }
        }

        /// <summary>
        /// Rebuilds the picker list each time it opens. Old children are destroyed back to front,
        /// then either one button per selectable monster or a single hint row is added when the
        /// service returns none.
        /// </summary>
        private void ShowPicker()
        {
            if (_pickerRoot == null || _pickerContent == null || _service == null)
            {
                return;
            }

            // Object.Destroy is deferred until the end of the frame, so the old rows are still in
            // the hierarchy while the new ones are added.
            for (int i = _pickerContent.childCount - 1; i >= 0; i--)
            {
                Destroy(_pickerContent.GetChild(i).gameObject);
            }

            IReadOnlyList<MonsterData> monsters = _service.GetSelectableMonsters();
            if (monsters.Count == 0)
            {
                CreatePickerEmptyHint();
            }
            else
            {
                for (int i = 0; i < monsters.Count; i++)
                {
                    CreatePickerItem(monsters[i].DisplayName, monsters[i]);
                }
            }

            // The left offset is set to the absolute value -420, so repeated opens do not
            // accumulate. HidePicker sets it back to 0.
            RectTransform rt = _pickerRoot;
            rt.offsetMin = new Vector2(-420f, rt.offsetMin.y);
            rt.offsetMax = new Vector2(rt.offsetMax.x, rt.offsetMax.y);
            _pickerRoot.gameObject.SetActive(true);
            // As the last sibling, the picker draws over the list and the detail panel.
            _pickerRoot.SetAsLastSibling();
        }

        /// <summary>
        /// Non-clickable 48-unit row. The picker's VerticalLayoutGroup controls child height, so
        /// the LayoutElement heights are what actually size it.
        /// </summary>
        private void CreatePickerEmptyHint()
        {
            GameObject item = new GameObject("EmptyHint", typeof(RectTransform), typeof(Text));
            item.transform.SetParent(_pickerContent, false);
            RectTransform itemRt = item.GetComponent<RectTransform>();
            itemRt.sizeDelta = new Vector2(0f, 48f);

            Text label = item.GetComponent<Text>();
            UiFont.Apply(label, 14, FontStyle.Italic, TextAnchor.MiddleCenter, UiChrome.OnAccent);
            label.text = "Нет разблокированных монстров";
            label.raycastTarget = false;

            LayoutElement le = item.AddComponent<LayoutElement>();
            le.minHeight = 48f;
            le.preferredHeight = 48f;
        }

        /// <summary>
        /// The label is used both in the object name and as the display name passed to
        /// TryPickMonster with the monster.
        /// </summary>
        private void CreatePickerItem(string label, MonsterData monster)
        {
            GameObject item = new GameObject("Pick_" + label, typeof(RectTransform), typeof(Image), typeof(Button));
            item.transform.SetParent(_pickerContent, false);

            RectTransform itemRt = item.GetComponent<RectTransform>();
            itemRt.sizeDelta = new Vector2(0f, 40f);

            Image bg = item.GetComponent<Image>();
            bg.color = UiChrome.AccentDark;

            Button btn = item.GetComponent<Button>();
            btn.targetGraphic = bg;

            GameObject textGo = new GameObject("Label", typeof(RectTransform), typeof(Text));
            textGo.transform.SetParent(item.transform, false);
            RectTransform textRt = textGo.GetComponent<RectTransform>();
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = new Vector2(10f, 2f);
            textRt.offsetMax = new Vector2(-10f, -2f);
            Text text = textGo.GetComponent<Text>();
            UiFont.Apply(text, 15, FontStyle.Bold, TextAnchor.MiddleLeft, UiChrome.OnAccent);
            text.text = label;
            text.raycastTarget = false;

            // _pickerTarget is read at click time, so the click applies to whichever order opened
            // the picker. After TryPickMonster the picker closes and the cards are rebuilt,
            // whatever the call returned.
            btn.onClick.AddListener(() =>
            {
                if (_pickerTarget == null || _service == null)
                {
                    return;
                }

                _service.TryPickMonster(_pickerTarget, monster, label);
                HidePicker();
                Refresh();
            });

            // Fixed 40-unit row height for the layout group, matching the sizeDelta set above.
            LayoutElement le = item.AddComponent<LayoutElement>();
            le.minHeight = 40f;
            le.preferredHeight = 40f;
        }

        private void HidePicker()
        {
            // Clearing the target first turns any remaining picker buttons into no-ops. The left
            // offset changed by ShowPicker is then restored and the overlay is deactivated.
            _pickerTarget = null;
            if (_pickerRoot != null)
            {
                RectTransform rt = _pickerRoot;
                rt.offsetMin = new Vector2(0f, rt.offsetMin.y);
                _pickerRoot.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Destroys each card's GameObject, skipping entries already destroyed, then empties the
        /// list so indices restart at 0 for the next rebuild.
        /// </summary>
        private void ClearCards()
        {
            for (int i = 0; i < _cards.Count; i++)
            {
                if (_cards[i] != null)
                {
                    Destroy(_cards[i].gameObject);
                }
            }

            _cards.Clear();
        }

        /// <summary>
        /// Reaches the hidden state in one step: kills the tween, closes the picker, detail panel
        /// and backdrop, and disables input. It runs from Awake, from Hide when already hidden,
        /// from HideImmediate, and as Hide's completion callback.
        /// </summary>
        private void ForceHideImmediate()
        {
            KillTween();
            _isShown = false;
            HidePicker();
            HideDetail(false);
            _dismissBackdrop?.Hide();
            // The position is set only once a rest point exists. Before that, the panel stays
            // where it is and is hidden only by alpha and the raycast settings.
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

        /// <summary>
        /// Captures once; later calls do nothing until BuildHierarchy clears _restCached.
        /// </summary>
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
            // Tweens are keyed to _panelRoot, so killing by that object stops both Show and Hide
            // slides.
            if (_panelRoot != null)
            {
                DOTween.Kill(_panelRoot, false);
            }
        }

        /// <summary>
        /// Has three paths. If already built, it only reapplies the scrollbar sprite and repeats
        /// the detail-panel setup. If scene references are assigned, it styles and wires them.
        /// Otherwise it builds the whole hierarchy in code first and then applies the same steps.
        /// </summary>
        private void EnsureBuilt()
        {
            // Не пересобираем каждый раз (на сцене UI уже собран вручную) — только проверяем.
            if (_built && _panelRoot != null)
            {
                // Runs on every Refresh, so Configure and BindActions on the detail panel are
                // repeated each time.
                ApplyScrollbarHandleSprite();
                EnsureDetailPanel();
                return;
            }

            // Scene-built case: _panelRoot and _content were assigned in the Inspector, so no
            // objects are created.
            if (_panelRoot != null && _content != null)
            {
                if (_applyRuntimeChrome)
                {
                    ApplyPanelChrome();
                }
                ApplyOrdersUiSprites();
                WireButtons();
                EnsureDetailPanel();
                _built = true;
                return;
            }

            // Nothing assigned: BuildHierarchy fills _panelRoot, _content, the texts, both close
            // buttons and the picker fields before styling.
            BuildHierarchy();
            if (_applyRuntimeChrome)
            {
                ApplyPanelChrome();
            }
            ApplyOrdersUiSprites();
            WireButtons();
            EnsureDetailPanel();
            _built = true;
        }

        /// <summary>
        /// Спрайты и шрифт заказов: фрейм панели, тексты заголовка, скроллбар и кнопка закрытия.
        /// </summary>
        private void ApplyOrdersUiSprites()
        {
            if (_panelRoot == null)
            {
                return;
            }

            // The frame sprite is sliced so it stretches to any panel size, and white keeps the
            // sprite's own colors. This is skipped if either the Image or the sprite is missing.
            Image frame = _panelRoot.GetComponent<Image>();
            if (frame != null && _panelFrame != null)
            {
                frame.sprite = _panelFrame;
                frame.type = Image.Type.Sliced;
                frame.color = Color.white;
                frame.fillCenter = true;
            }

            // EnsureBuilt calls this after ApplyPanelChrome, so these white, centered text
            // settings override the gold color and upper-left alignment that the chrome applied.
            if (_titleText != null)
            {
                if (_uiFont != null)
                {
                    _titleText.font = _uiFont;
                }

                _titleText.color = Color.white;
                _titleText.fontStyle = FontStyle.Normal;
                _titleText.alignment = TextAnchor.MiddleCenter;
            }

            if (_activeCountText != null)
            {
                if (_uiFont != null)
                {
                    _activeCountText.font = _uiFont;
                }

                _activeCountText.color = Color.white;
                _activeCountText.fontStyle = FontStyle.Normal;
                _activeCountText.alignment = TextAnchor.MiddleCenter;
            }

            ApplyScrollbarHandleSprite();

            if (_closeButton == null)
            {
                return;
            }

            // Uses the button's target graphic first, then any Image on the button itself.
            Image closeImg = _closeButton.targetGraphic as Image;
            if (closeImg == null)
            {
                closeImg = _closeButton.GetComponent<Image>();
            }

            if (closeImg == null)
            {
                return;
            }

            if (_closeIdle != null)
            {
                closeImg.sprite = _closeIdle;
                closeImg.color = Color.white;
                closeImg.type = Image.Type.Simple;
                closeImg.preserveAspect = true;
            }

            // A child named X is the text fallback that BuildHierarchy creates. It is shown only
            // when no idle sprite is set, so the sprite and the letter never overlap.
            Transform xLabel = _closeButton.transform.Find("X");
            if (xLabel != null)
            {
                xLabel.gameObject.SetActive(_closeIdle == null);
            }

            // With a pressed sprite, the button swaps sprites, and the idle sprite doubles as the
            // highlighted and selected sprite. Without one, an all-white color tint leaves the
            // look unchanged on press.
            if (_closePressed != null)
            {
                _closeButton.transition = Selectable.Transition.SpriteSwap;
                SpriteState state = _closeButton.spriteState;
                state.pressedSprite = _closePressed;
                state.highlightedSprite = _closeIdle;
                state.selectedSprite = _closeIdle;
                _closeButton.spriteState = state;
            }
            else
            {
                _closeButton.transition = Selectable.Transition.ColorTint;
                ColorBlock colors = _closeButton.colors;
                colors.normalColor = Color.white;
                colors.highlightedColor = Color.white;
                colors.pressedColor = Color.white;
                colors.selectedColor = Color.white;
                _closeButton.colors = colors;
            }
        }

        /// <summary>
        /// Applies to every ScrollRect under the panel, including inactive ones, that has a
        /// vertical scrollbar whose handle carries an Image.
        /// </summary>
        private void ApplyScrollbarHandleSprite()
        {
            if (_panelRoot == null)
            {
                return;
            }

            Sprite handle = ResolveScrollbarHandleSprite();
            if (handle == null)
            {
                return;
            }

            // Once a sprite is found, it is stored in the field so later calls skip
            // Resources.Load.
            _scrollbarHandle = handle;
            ScrollRect[] scrollRects = _panelRoot.GetComponentsInChildren<ScrollRect>(true);
            for (int i = 0; i < scrollRects.Length; i++)
            {
                ScrollRect scroll = scrollRects[i];
                if (scroll.verticalScrollbar == null)
                {
                    continue;
                }

                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
                Scrollbar bar = scroll.verticalScrollbar;
                if (bar.handleRect == null)
                {
                    continue;
                }

                Image handleImg = bar.handleRect.GetComponent<Image>();
                if (handleImg == null)
                {
                    continue;
                }

                ApplyHandleImage(handleImg);

                RectTransform barRt = bar.transform as RectTransform;
                // Bars narrower than 18 units are widened to 20; wider bars keep their width.
                if (barRt != null && barRt.sizeDelta.x < 18f)
                {
                    barRt.sizeDelta = new Vector2(20f, barRt.sizeDelta.y);
                }

                // The handle is stretched over its sliding area with zero offsets. The Scrollbar
                // then sets its anchors from the scroll size and value.
                RectTransform handleRt = bar.handleRect;
                handleRt.anchorMin = new Vector2(0f, 0f);
                handleRt.anchorMax = new Vector2(1f, 1f);
                handleRt.pivot = new Vector2(0.5f, 0.5f);
                handleRt.anchoredPosition = Vector2.zero;
                handleRt.sizeDelta = Vector2.zero;
            }
        }

        private Sprite ResolveScrollbarHandleSprite()
        {
            // The serialized sprite takes priority over the Resources path.
            if (_scrollbarHandle != null)
            {
                return _scrollbarHandle;
            }

            return Resources.Load<Sprite>("UI/Orders/ScrollbarHandle");
        }

        private void ApplyHandleImage(Image handleImg)
        {
            // With no sprite at all, the handle is tinted with the accent color instead.
            Sprite handle = ResolveScrollbarHandleSprite();
            if (handle == null)
            {
                handleImg.color = UiChrome.Accent;
                return;
            }

            handleImg.sprite = handle;
            handleImg.type = Image.Type.Sliced;
            handleImg.color = Color.white;
            handleImg.fillCenter = true;
            handleImg.preserveAspect = false;
            handleImg.pixelsPerUnitMultiplier = 1f;
        }
        
        // --- Панель деталей ---

        private void EnsureDetailPanel()
        {
            if (_panelRoot == null)
            {
                return;
            }

            // The search includes inactive children.
            if (_detailPanel == null)
            {
                _detailPanel = GetComponentInChildren<SpecialOrderDetailPanel>(true);
            }

            // The fallback is a bare detail panel under _panelRoot, and the warning points at the
            // Inspector field.
            if (_detailPanel == null)
            {
                Debug.LogWarning(
                    "[SpecialOrdersPanel] SpecialOrderDetailPanel не найден на сцене — создаю fallback. " +
                    "Привяжи свой _detailPanel в Inspector.", this);
                GameObject go = new GameObject("SpecialOrderDetailPanel",
                    typeof(RectTransform), typeof(CanvasGroup), typeof(Image), typeof(SpecialOrderDetailPanel));
                go.layer = 5;
                go.transform.SetParent(_panelRoot, false);
                _detailPanel = go.GetComponent<SpecialOrderDetailPanel>();
            }
            else if (_applyRuntimeChrome && _detailPanel.transform.parent != _panelRoot)
            {
                // With runtime chrome on, a detail panel found elsewhere is moved under _panelRoot
                // so it slides and fades together with the list.
                _detailPanel.transform.SetParent(_panelRoot, false);
            }

            // sizeDelta.x can be 0 or negative when the anchors stretch, so the absolute value is
            // taken and anything under 10 falls back to 320. Example: -12 gives 12, which becomes
            // 320, while 380 stays 380.
            float ownerWidth = Mathf.Abs(_panelRoot.sizeDelta.x);
            if (ownerWidth < 10f)
            {
                ownerWidth = 320f;
            }

            // The detail panel is sized, built, and bound to this panel's select-monster and
            // deliver handlers on every call.
            _detailPanel.Configure(ownerWidth);
            _detailPanel.EnsureBuilt(null);
            _detailPanel.BindActions(OnSelectMonsterClicked, OnDeliverClicked);
            if (_applyRuntimeChrome)
            {
                // As first sibling, the detail panel sits behind the other panel children. The
                // picker, if present, is then moved last so it stays on top.
                _detailPanel.transform.SetAsFirstSibling();
            }

            if (_pickerRoot != null)
            {
                _pickerRoot.SetAsLastSibling();
            }
        }

        /// <summary>Стилизация панели: тёмный фрейм, золотой заголовок, плашка с акцентной планкой,
        /// красная кнопка закрытия и отступы списка.</summary>
        private void ApplyPanelChrome()
        {
            if (_panelRoot == null)
            {
                return;
            }

            // Only recolors an Image already on the panel; none is added here.
            Image frame = _panelRoot.GetComponent<Image>();
            if (frame != null)
            {
                frame.color = UiChrome.PanelBg;
            }

            if (_titleText != null)
            {
                _titleText.color = UiChrome.TitleGold;
                // Only the exact title ЗАКАЗЫ is replaced with ОСОБЫЕ; any other title text is
                // left as it is.
                if (_titleText.text == "ЗАКАЗЫ")
                {
                    _titleText.text = "ОСОБЫЕ";
                }

                // The title and counter are pinned to the top-left of their parent. The title sits
                // 16 units in and 10 down, the counter 40 down, and both are 240 units wide.
                RectTransform txtRt = _titleText.rectTransform;
                txtRt.anchorMin = new Vector2(0f, 1f);
                txtRt.anchorMax = new Vector2(0f, 1f);
                txtRt.pivot = new Vector2(0f, 1f);
                txtRt.anchoredPosition = new Vector2(16f, -10f);
                txtRt.sizeDelta = new Vector2(240f, 26f);
                _titleText.fontSize = 20;
                _titleText.alignment = TextAnchor.UpperLeft;
                _titleText.horizontalOverflow = HorizontalWrapMode.Overflow;
                _titleText.verticalOverflow = VerticalWrapMode.Truncate;
            }

            if (_activeCountText != null)
            {
                _activeCountText.color = UiChrome.OnAccent;
                RectTransform activeRt = _activeCountText.rectTransform;
                activeRt.anchorMin = new Vector2(0f, 1f);
                activeRt.anchorMax = new Vector2(0f, 1f);
                activeRt.pivot = new Vector2(0f, 1f);
                activeRt.anchoredPosition = new Vector2(16f, -40f);
                activeRt.sizeDelta = new Vector2(240f, 22f);
                _activeCountText.fontSize = 13;
            }

            // Children are looked up by the names BuildHierarchy uses, and any that are missing
            // are skipped.
            RectTransform header = _panelRoot.Find("Header") as RectTransform;
            if (header != null)
            {
                header.sizeDelta = new Vector2(header.sizeDelta.x, 72f);
                Image headerImg = header.GetComponent<Image>();
                if (headerImg == null)
                {
                    headerImg = header.gameObject.AddComponent<Image>();
                }
                headerImg.color = UiChrome.PanelHeader;
                headerImg.raycastTarget = false;

                // Тонкая акцентная планка снизу плашки.
                if (header.Find("TitleAccent") == null)
                {
                    // Added only when no child named TitleAccent exists, so repeated chrome passes
                    // do not stack bars. It is a 3-unit strip along the header's bottom edge.
                    GameObject accent = new GameObject("TitleAccent", typeof(RectTransform), typeof(Image)) { layer = 5 };
                    accent.transform.SetParent(header, false);
                    RectTransform rt = accent.GetComponent<RectTransform>();
                    rt.anchorMin = new Vector2(0f, 0f);
                    rt.anchorMax = new Vector2(1f, 0f);
                    rt.pivot = new Vector2(0.5f, 0f);
                    rt.anchoredPosition = Vector2.zero;
                    rt.sizeDelta = new Vector2(0f, 3f);
                    Image img = accent.GetComponent<Image>();
                    img.color = UiChrome.Accent;
                    img.raycastTarget = false;
                }
            }

            // The list's top edge sits 80 below the panel top, under the 72-unit header, which
            // leaves an 8-unit gap.
            RectTransform scroll = _panelRoot.Find("Scroll") as RectTransform;
            if (scroll != null)
            {
                scroll.offsetMax = new Vector2(scroll.offsetMax.x, -80f);
            }

            if (_closeButton != null)
            {
                Image closeImg = _closeButton.targetGraphic as Image;
                if (closeImg != null)
                {
                    closeImg.color = UiChrome.Danger;
                }
            }

            if (_content != null)
            {
                // Spacing and padding match the values BuildHierarchy uses, so both setups lay the
                // cards out the same way.
                VerticalLayoutGroup layout = _content.GetComponent<VerticalLayoutGroup>();
                if (layout != null)
                {
                    layout.spacing = 8f;
                    layout.padding = new RectOffset(4, 4, 6, 6);
                }
            }
        }

        private void WireButtons()
        {
            // Remove-then-add keeps exactly one Hide or HidePicker listener, however many times
            // this runs.
            if (_closeButton != null)
            {
                _closeButton.onClick.RemoveListener(Hide);
                _closeButton.onClick.AddListener(Hide);
            }

            if (_pickerCloseButton != null)
            {
                _pickerCloseButton.onClick.RemoveListener(HidePicker);
                _pickerCloseButton.onClick.AddListener(HidePicker);
            }
        }

        /// <summary>
        /// Builds the whole UI in code: a full-screen root, the right-hand panel with its header,
        /// title, counter and close button, a vertical card list with a scrollbar, and a
        /// full-screen picker overlay that sits beside the panel rather than inside it.
        /// </summary>
        private void BuildHierarchy()
        {
            RectTransform selfRt = gameObject.GetComponent<RectTransform>();
            if (selfRt == null)
            {
                selfRt = gameObject.AddComponent<RectTransform>();
            }

            // The root fills its parent, and the panel inside it is 380 by 640, anchored
            // right-center 24 units in from the edge.
            StretchFull(selfRt);

            _panelRoot = CreateChild("Panel", selfRt);
            PlaceRightCenter(_panelRoot, 380f, 640f);
            Image bg = _panelRoot.gameObject.AddComponent<Image>();
            bg.color = UiChrome.PanelBg;
            // The CanvasGroup is on the panel itself, so alpha and raycast blocking cover
            // everything inside it, including the detail panel that is parented there later.
            _canvasGroup = _panelRoot.gameObject.GetComponent<CanvasGroup>();
            if (_canvasGroup == null)
            {
                _canvasGroup = _panelRoot.gameObject.AddComponent<CanvasGroup>();
            }

            RectTransform header = CreateChild("Header", _panelRoot);
            header.anchorMin = new Vector2(0f, 1f);
            header.anchorMax = new Vector2(1f, 1f);
            header.pivot = new Vector2(0.5f, 1f);
            header.sizeDelta = new Vector2(0f, 72f);
            header.anchoredPosition = Vector2.zero;
            Image headerBg = header.gameObject.AddComponent<Image>();
            headerBg.color = UiChrome.PanelHeader;
            headerBg.raycastTarget = false;

            _titleText = CreateText(header, "Title", "АКТИВНЫЕ ЗАКАЗЫ", 18, FontStyle.Bold, TextAnchor.UpperLeft,
                new Vector2(16f, -10f), new Vector2(240f, 26f), UiChrome.TitleGold);
            _titleText.horizontalOverflow = HorizontalWrapMode.Overflow;
            _titleText.verticalOverflow = VerticalWrapMode.Truncate;

            _activeCountText = CreateText(header, "ActiveCount", "АКТИВНЫХ: 0", 13, FontStyle.Normal,
                TextAnchor.UpperLeft, new Vector2(16f, -40f), new Vector2(240f, 22f), UiChrome.OnAccent);

            RectTransform closeRt = CreateChild("CloseButton", header);
            closeRt.anchorMin = new Vector2(1f, 1f);
            closeRt.anchorMax = new Vector2(1f, 1f);
            closeRt.pivot = new Vector2(1f, 1f);
            closeRt.sizeDelta = new Vector2(34f, 34f);
            closeRt.anchoredPosition = new Vector2(-12f, -12f);
            Image closeBg = closeRt.gameObject.AddComponent<Image>();
            closeBg.color = UiChrome.Danger;
            _closeButton = closeRt.gameObject.AddComponent<Button>();
            _closeButton.targetGraphic = closeBg;
            CreateText(closeRt, "X", "X", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Vector2.zero, Vector2.zero,
                UiChrome.OnAccent, stretch: true);

            // The list area is inset 12 units left and right and 16 from the bottom, and ends 80
            // below the top to clear the 72-unit header.
            RectTransform scroll = CreateChild("Scroll", _panelRoot);
            scroll.anchorMin = new Vector2(0f, 0f);
            scroll.anchorMax = new Vector2(1f, 1f);
            scroll.offsetMin = new Vector2(12f, 16f);
            scroll.offsetMax = new Vector2(-12f, -80f);
            ScrollRect scrollRect = scroll.gameObject.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 30f;

            RectTransform viewport = CreateChild("Viewport", scroll);
            StretchFull(viewport);
            // RectMask2D clips cards that scroll outside the viewport.
            viewport.gameObject.AddComponent<RectMask2D>();

            _content = CreateChild("Content", viewport);
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.anchoredPosition = Vector2.zero;
            _content.sizeDelta = new Vector2(0f, 0f);

            // The layout group controls child heights and the size fitter sets Content to their
            // preferred total. That total height is what gives the ScrollRect its range.
            VerticalLayoutGroup layout = _content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(4, 4, 6, 6);
            layout.spacing = 8f;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;

            ContentSizeFitter fit = _content.gameObject.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            scrollRect.viewport = viewport;
            scrollRect.content = _content;

            // A 20-unit track along the right edge of the scroll area, filling BottomToTop.
            RectTransform scrollbarRt = CreateChild("Scrollbar", scroll);
            scrollbarRt.anchorMin = new Vector2(1f, 0f);
            scrollbarRt.anchorMax = new Vector2(1f, 1f);
            scrollbarRt.pivot = new Vector2(1f, 0.5f);
            scrollbarRt.sizeDelta = new Vector2(20f, 0f);
            scrollbarRt.anchoredPosition = Vector2.zero;
            Image scrollTrack = scrollbarRt.gameObject.AddComponent<Image>();
            scrollTrack.color = new Color(0.2f, 0.15f, 0.1f, 0.7f);

            Scrollbar scrollbar = scrollbarRt.gameObject.AddComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            RectTransform slidingArea = CreateChild("Sliding Area", scrollbarRt);
            StretchFull(slidingArea);
            slidingArea.offsetMin = new Vector2(1f, 4f);
            slidingArea.offsetMax = new Vector2(-1f, -4f);
            RectTransform handle = CreateChild("Handle", slidingArea);
            StretchFull(handle);
            Image handleImg = handle.gameObject.AddComponent<Image>();
            // The handle gets the same sprite, or accent fallback, that ApplyScrollbarHandleSprite
            // uses later.
            ApplyHandleImage(handleImg);
            scrollbar.targetGraphic = handleImg;
            scrollbar.handleRect = handle;
            scrollRect.verticalScrollbar = scrollbar;
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            // Панель деталей создаётся в EnsureDetailPanel() (отдельный скрипт).

            _pickerRoot = CreateChild("MonsterPicker", selfRt);
            // The picker is a sibling of the panel under the root and is stretched full-screen
            // with a dark translucent overlay, so it covers the screen, not just the panel.
            StretchFull(_pickerRoot);
            Image pickerOverlay = _pickerRoot.gameObject.AddComponent<Image>();
            pickerOverlay.color = new Color(0.05f, 0.04f, 0.03f, 0.88f);

            // The anchors span 0.28 to 0.92 horizontally and 0.18 to 0.82 vertically. Example: on
            // a 1920 by 1080 root the picker panel is about 1229 by 691.
            RectTransform pickerPanel = CreateChild("PickerPanel", _pickerRoot);
            pickerPanel.anchorMin = new Vector2(0.28f, 0.18f);
            pickerPanel.anchorMax = new Vector2(0.92f, 0.82f);
            pickerPanel.offsetMin = Vector2.zero;
            pickerPanel.offsetMax = Vector2.zero;
            Image pickerBg = pickerPanel.gameObject.AddComponent<Image>();
            pickerBg.color = UiChrome.PanelHeader;

            CreateText(pickerPanel, "PickerTitle", "ВЫБЕРИТЕ МОНСТРА", 16, FontStyle.Bold, TextAnchor.UpperCenter,
                new Vector2(0f, -12f), new Vector2(0f, 28f), UiChrome.TitleGold, stretchX: true);

            RectTransform pickerClose = CreateChild("PickerClose", pickerPanel);
            pickerClose.anchorMin = new Vector2(1f, 1f);
            pickerClose.anchorMax = new Vector2(1f, 1f);
            pickerClose.pivot = new Vector2(1f, 1f);
            pickerClose.sizeDelta = new Vector2(32f, 32f);
            pickerClose.anchoredPosition = new Vector2(-8f, -8f);
            Image pickerCloseBg = pickerClose.gameObject.AddComponent<Image>();
            pickerCloseBg.color = UiChrome.Danger;
            _pickerCloseButton = pickerClose.gameObject.AddComponent<Button>();
            _pickerCloseButton.targetGraphic = pickerCloseBg;
            CreateText(pickerClose, "X", "X", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Vector2.zero, Vector2.zero,
                UiChrome.OnAccent, stretch: true);

            // The top inset of 48 keeps the list clear of the 28-unit title and the 32-unit close
            // button.
            RectTransform pickerScroll = CreateChild("PickerScroll", pickerPanel);
            pickerScroll.anchorMin = new Vector2(0f, 0f);
            pickerScroll.anchorMax = new Vector2(1f, 1f);
            pickerScroll.offsetMin = new Vector2(12f, 12f);
            pickerScroll.offsetMax = new Vector2(-12f, -48f);
            ScrollRect pickerScrollRect = pickerScroll.gameObject.AddComponent<ScrollRect>();
            pickerScrollRect.horizontal = false;

            RectTransform pickerViewport = CreateChild("Viewport", pickerScroll);
            StretchFull(pickerViewport);
            pickerViewport.gameObject.AddComponent<RectMask2D>();

            _pickerContent = CreateChild("Content", pickerViewport);
            _pickerContent.anchorMin = new Vector2(0f, 1f);
            _pickerContent.anchorMax = new Vector2(1f, 1f);
            _pickerContent.pivot = new Vector2(0.5f, 1f);

            VerticalLayoutGroup pickerLayout = _pickerContent.gameObject.AddComponent<VerticalLayoutGroup>();
            pickerLayout.spacing = 6f;
            pickerLayout.padding = new RectOffset(4, 4, 4, 4);
            pickerLayout.childControlHeight = true;
            pickerLayout.childControlWidth = true;
            pickerLayout.childForceExpandHeight = false;
            pickerLayout.childForceExpandWidth = true;

            ContentSizeFitter pickerFit = _pickerContent.gameObject.AddComponent<ContentSizeFitter>();
            pickerFit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            pickerScrollRect.viewport = pickerViewport;
            pickerScrollRect.content = _pickerContent;

            // The picker starts inactive, and only ShowPicker turns it on.
            _pickerRoot.gameObject.SetActive(false);

            // Clearing the flag makes the next CacheRest read the new panel's rest position of
            // (-24, 0).
            _restCached = false;
        }

        // --- Helpers ---

        private static RectTransform CreateChild(string name, RectTransform parent)
        {
            // SetParent with false keeps the local values, so the anchors and sizes set afterwards
            // are relative to the parent.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = 5;
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            return rt;
        }

        private static void StretchFull(RectTransform rt)
        {
            // Fills the parent exactly, with full anchors, zero offsets and a centered pivot.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
        }

        private static void StretchRight(RectTransform rt, float width)
        {
            // A full-height strip of the given width on the parent's right edge.
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(width, 0f);
            rt.anchoredPosition = Vector2.zero;
        }

        private static void PlaceCentered(RectTransform rt, float width, float height)
        {
            // A fixed-size box centered in the parent.
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(width, height);
            rt.anchoredPosition = Vector2.zero;
        }

        /// <summary>Справа по центру, без распора: центр панели ровно в центре экрана по вертикали.</summary>
        private static void PlaceRightCenter(RectTransform rt, float width, float height)
        {
            // The anchor and pivot are both at the right-middle, so anchoredPosition (-24, 0)
            // leaves a 24-unit gap from the right edge and centers the panel vertically.
            rt.anchorMin = new Vector2(1f, 0.5f);
            rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(width, height);
            rt.anchoredPosition = new Vector2(-24f, 0f);
        }

        /// <summary>
        /// Offers three placement modes. stretch fills the parent, stretchX spans the parent's
        /// width at a fixed height measured from the top, and the default is a fixed box offset
        /// from the top-left corner.
        /// </summary>
        private static Text CreateText(RectTransform parent, string name, string value, int size, FontStyle style,
            TextAnchor anchor, Vector2 anchoredPos, Vector2 sizeDelta, Color color, bool stretch = false,
            bool stretchX = false)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            if (stretch)
            {
                StretchFull(rt);
            }
            else if (stretchX)
            {
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.anchoredPosition = anchoredPos;
                rt.sizeDelta = new Vector2(0f, sizeDelta.y);
            }
            else
            {
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = anchoredPos;
                rt.sizeDelta = sizeDelta;
            }

            Text t = go.GetComponent<Text>();
            UiFont.Apply(t, size, style, anchor, color);
            t.text = value;
            // Raycasts are off so the text never takes clicks meant for the button or background
            // beneath it.
            t.raycastTarget = false;
            return t;
        }
    }
}
