/*
 * Shows and hides the build catalog as a panel that slides in horizontally from an offset position
 * and fades through a CanvasGroup, then staggers its item cards in. Awake resolves missing
 * references, can dock and style the panel, caches the rest position and starts hidden. Show, Hide
 * and HideImmediate share the _isShown flag and _restPosition, run tweens keyed on _panelRoot, and
 * raise VisibilityChanged. Choosing an item hides the panel at once. While the tutorial build gate
 * restricts choices, disallowed cards are marked unavailable and the allowed cards and matching
 * shop tab pulse.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Landenia;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Панель каталога построек поверх <see cref="BuildCatalogController"/>: анимация входа/выхода,
    /// скрытие при выборе постройки (чтобы не мешать <see cref="PlacementController"/>).
    /// Публичный API контроллера не меняется — только представление и анимации.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-50)]
    public sealed class BuildCatalogPanel : MonoBehaviour
    {
        [SerializeField] private RectTransform _panelRoot;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private BuildCatalogController _catalog;
        [SerializeField] private Button _closeButton;

        [Tooltip("Если выкл — позиция/размер панели берутся со сцены (можно двигать в Editor).")]
        [SerializeField] private bool _applyDockLayout;
        /// <summary>
        /// Used only by ApplyBottomDockLayout as the panel's height; the width stretches to the
        /// parent minus 40.
        /// </summary>
        [SerializeField] private float _panelHeight = 196f;

        [Tooltip("Если выкл — карточки остаются как в префабе ItemPanel, без HUD-пересборки.")]
        [SerializeField] private bool _restyleCards = true;
        [Tooltip("Если выкл — не создаёт заголовок/не красит фон поверх сцены.")]
        [SerializeField] private bool _applyRuntimeChrome;

        /// <summary>
        /// Both durations are clamped to at least 0.05 s when the tweens start, so zero or negative
        /// values still animate briefly.
        /// </summary>
        [SerializeField] private float _showDuration = 0.32f;
        [SerializeField] private float _hideDuration = 0.24f;
        /// <summary>
        /// Hidden position is _restPosition + (_hiddenOffsetX, 0): a rest of (0, 58) with -500
        /// gives (-500, 58).
        /// </summary>
        [Tooltip("Горизонтальное смещение скрытой панели. Отрицательное значение скрывает её слева.")]
        [SerializeField] private float _hiddenOffsetX = -500f;
        /// <summary>
        /// Card i starts after i * _cardStagger seconds; with 0.045 the fifth card (i = 4) waits
        /// 0.18 s.
        /// </summary>
        [SerializeField] private float _cardStagger = 0.045f;
        [SerializeField] private Ease _showEase = Ease.OutCubic;
        [SerializeField] private Ease _hideEase = Ease.InOutSine;

        /// <summary>
        /// Handle to the controller's private placement reference; if the field is not found it
        /// stays null and EnsurePlacementControllerBound returns without binding.
        /// </summary>
        private static readonly FieldInfo PlacementControllerField =
            typeof(BuildCatalogController).GetField("_placementController",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        /// <summary>
        /// Filled by RefreshCardPresenters; the index here sets each card's stagger delay, and
        /// KillTween stops tweens on these cards' transforms.
        /// </summary>
        private readonly List<BuildItemCardPresenter> _cards = new List<BuildItemCardPresenter>();
        private Vector2 _restPosition;
        /// <summary>
        /// Cleared by ApplyBottomDockLayout so the next CacheRest captures the docked position
        /// instead of the old one.
        /// </summary>
        private bool _restCached;
        /// <summary>
        /// Flips at the start of Show and Hide, not when their animations finish, so it reports the
        /// target state mid-animation.
        /// </summary>
        private bool _isShown;
        private bool _layoutApplied;
        private bool _titleBuilt;
        /// <summary>
        /// Set while the tutorial wants allowed cards highlighted; _tutorialTabForced records that
        /// the catalog was already switched to the wanted tab, so later refreshes don't switch it
        /// again.
        /// </summary>
        private bool _tutorialCardHighlight;
        private bool _tutorialTabForced;

        /// <summary>
        /// Created in Awake with Hide as its callback; it is shown with the panel and hidden on
        /// every hide path.
        /// </summary>
        private OrdersPanelDismissBackdrop _dismissBackdrop;

        /// <summary>
        /// Holds the most recently awakened panel and is cleared on destroy only if it still points
        /// at this one.
        /// </summary>
        public static BuildCatalogPanel Instance { get; private set; }

        public bool IsShown => _isShown;

        public event Action<bool> VisibilityChanged;

        /// <summary>
        /// Order matters: the catalog is resolved before binding and before _panelRoot falls back
        /// to it, the dock layout runs before CacheRest so the docked spot becomes the rest
        /// position, and HideImmediate runs last so the cached rest can be offset.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            // Uses Unity's overloaded null check, so an unassigned or destroyed reference is
            // replaced here.
            if (_catalog == null) _catalog = GetComponent<BuildCatalogController>();
            // Repeated on every Show in case the placement controller appears later.
            EnsurePlacementControllerBound();
            if (_panelRoot == null && _catalog != null) _panelRoot = _catalog.transform as RectTransform;
            if (_panelRoot == null) _panelRoot = transform as RectTransform;
            // Always takes the CanvasGroup from _panelRoot, replacing any serialized one.
            EnsureCanvasGroup();
            _dismissBackdrop = new OrdersPanelDismissBackdrop(this, Hide);
            if (_applyDockLayout) ApplyBottomDockLayout();
            if (_applyRuntimeChrome) { StylePanelChrome(); EnsureTitle(); }
            CacheRest();
            if (_catalog != null) _catalog.ItemChosen += OnItemChosen;
            TutorialBuildGate.Changed += OnTutorialBuildGateChanged;
            if (_closeButton != null)
            {
                _closeButton.onClick.RemoveListener(Hide);
                _closeButton.onClick.AddListener(Hide);
            }
            // Outside play mode the panel keeps its scene pose.
            if (Application.isPlaying) HideImmediate();
        }

        private void Start()
        {
            // Cards are left in their hidden pose here; they animate in only after the panel's
            // show tween completes.
            if (_restyleCards) RefreshCardPresenters(true);
        }

        private void OnDisable()
        {
            _dismissBackdrop?.Hide();
        }

        private void OnDestroy()
        {
            if (_catalog != null) _catalog.ItemChosen -= OnItemChosen;
            // The gate's event is static, so without this it would keep calling into a destroyed
            // panel.
            TutorialBuildGate.Changed -= OnTutorialBuildGateChanged;
            if (_closeButton != null) _closeButton.onClick.RemoveListener(Hide);
            _dismissBackdrop?.Hide();
            ClearTutorialCardPulses();
            KillTween();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Both helpers do nothing when no panel is registered.
        /// </summary>
        public static void ShowStatic() => Instance?.Show();
        public static void HideStatic() => Instance?.Hide();

        public void Toggle()
        {
            if (_isShown) Hide();
            else Show();
        }

        public void Show()
        {
            if (_panelRoot == null) return;
            EnsurePlacementControllerBound();
            // The exclusive-UI hub is notified with kind Build before the panel is laid out or
            // animated.
            UiExclusiveHub.NotifyOpeningStatic(UiExclusiveKind.Build);
            if (_applyDockLayout) ApplyBottomDockLayout();
            if (_applyRuntimeChrome) { StylePanelChrome(); EnsureTitle(); }
            CacheRest();
            if (!_panelRoot.gameObject.activeSelf) _panelRoot.gameObject.SetActive(true);
            // Any running tween on the panel or listed cards is stopped so only the new show tween
            // writes position and alpha.
            KillTween();
            _isShown = true;
            if (_catalog != null) _catalog.SetShown(true);
            // Runs before the cards are restyled, so presenters are built over the filtered views.
            ApplyTutorialBuildFilter();
            if (_restyleCards) RefreshCardPresenters(true);

            // The tween always restarts from the hidden pose at alpha 0, even if a hide was only
            // half done.
            Vector2 shown = _restPosition;
            Vector2 hidden = _restPosition + new Vector2(_hiddenOffsetX, 0f);
            SetPos(hidden);
            SetAlpha(0f);
            if (_canvasGroup != null)
            {
                _canvasGroup.blocksRaycasts = true;
                _canvasGroup.interactable = true;
            }

            VisibilityChanged?.Invoke(true);
            // LerpUnclamped lets an overshooting ease carry the panel past its rest position; the
            // cards appear only when this tween completes.
            DOTween.To(t =>
            {
                SetPos(Vector2.LerpUnclamped(hidden, shown, t));
                SetAlpha(t);
            }, Mathf.Max(0.05f, _showDuration), _showEase, _panelRoot).OnComplete(PlayCardsAppear);
            _dismissBackdrop?.Show();
        }

        public void Hide()
        {
            // Calling Hide on an already hidden panel still snaps it fully hidden and makes it
            // non-interactive.
            if (!_isShown) { HideImmediate(); return; }
            _dismissBackdrop?.Hide();
            // Cards caught mid-appear are snapped visible first, so they don't stay half faded
            // while the panel slides out.
            EnsureCardsVisibleIfShown();
            KillTween();
            _isShown = false;
            if (_catalog != null) _catalog.SetShown(false);
            // Starting from the current position and alpha lets a hide that interrupts a show
            // reverse from wherever the panel is.
            Vector2 shown = _panelRoot != null ? _panelRoot.anchoredPosition : _restPosition;
            Vector2 hidden = _restPosition + new Vector2(_hiddenOffsetX, 0f);
            float startAlpha = _canvasGroup != null ? _canvasGroup.alpha : 1f;
            DOTween.To(t =>
            {
                SetPos(Vector2.LerpUnclamped(shown, hidden, t));
                SetAlpha(Mathf.Lerp(startAlpha, 0f, t));
            }, Mathf.Max(0.05f, _hideDuration), _hideEase, _panelRoot).OnComplete(HideImmediate);
            VisibilityChanged?.Invoke(false);
        }

        public void HideImmediate()
        {
            bool wasShown = _isShown;
            _dismissBackdrop?.Hide();
            KillTween();
            ClearTutorialCardPulses();
            _isShown = false;
            if (_catalog != null) _catalog.SetShown(false);
            // Without a cached rest there is no hidden position to move to, so only alpha and
            // raycasts hide the panel.
            if (_restCached) SetPos(_restPosition + new Vector2(_hiddenOffsetX, 0f));
            SetAlpha(0f);
            if (_canvasGroup != null)
            {
                _canvasGroup.blocksRaycasts = false;
                _canvasGroup.interactable = false;
            }
            // Raised only on a real shown-to-hidden change, which avoids a duplicate after Hide.
            if (wasShown) VisibilityChanged?.Invoke(false);
        }

        public void SetTutorialAllowedHighlight(bool on)
        {
            if (!on)
            {
                _tutorialCardHighlight = false;
                _tutorialTabForced = false;
                ClearTutorialCardPulses();
                return;
            }

            // The tab is forced on the first call after highlighting was off, and again on later
            // calls until a switch actually happened. For example, the first call forces; a second
            // call after a successful switch does not.
            bool needsTabForce = !_tutorialCardHighlight;
            _tutorialCardHighlight = true;
            ApplyTutorialCardPulses(forceTabSwitch: needsTabForce || !_tutorialTabForced);
        }

        /// <summary>
        /// Hides without animation as soon as the catalog reports a choice.
        /// </summary>
        private void OnItemChosen() => HideImmediate();

        private void OnTutorialBuildGateChanged()
        {
            // The filter is always reapplied, but pulses are refreshed only while highlighting is
            // on and the panel is shown, and then never force a tab switch.
            ApplyTutorialBuildFilter();
            if (_tutorialCardHighlight && _isShown)
                ApplyTutorialCardPulses(forceTabSwitch: false);
        }

        private void ApplyTutorialCardPulses(bool forceTabSwitch = false)
        {
            if (_panelRoot == null) return;
            ApplyTutorialTabHighlight(forceTabSwitch);

            // Inactive views are included; a card pulses only while the gate restricts and allows
            // its placeable, and views without a presenter are skipped.
            var views = _panelRoot.GetComponentsInChildren<BuildItemView>(true);
            for (int i = 0; i < views.Length; i++)
            {
                BuildItemView view = views[i];
                if (view == null) continue;
                BuildItemCardPresenter card = view.GetComponent<BuildItemCardPresenter>();
                if (card == null) continue;
                bool pulse = TutorialBuildGate.IsRestricting &&
                             view.Placeable != null &&
                             TutorialBuildGate.IsAllowed(view.Placeable);
                card.SetTutorialPulse(pulse);
            }
        }

        /// <summary>
        /// Пульсация на вкладке, куда туториал хочет переключить каталог.
        /// </summary>
        private void ApplyTutorialTabHighlight(bool forceTabSwitch)
        {
            // The tab switch happens only when forcing is requested and a wanted tab exists, so
            // _tutorialTabForced stays false when nothing was switched.
            BuildCatalogController.ShopTab? wantedTab = ResolveTutorialShopTab();
            if (forceTabSwitch && wantedTab.HasValue && _catalog != null)
            {
                _catalog.SetTab(wantedTab.Value);
                _tutorialTabForced = true;
            }

            ShopTabView[] tabs = _panelRoot != null
                ? _panelRoot.GetComponentsInChildren<ShopTabView>(true)
                : null;
            // Falls back to searching under the catalog when the panel root has no tab views.
            if (tabs == null || tabs.Length == 0)
            {
                if (_catalog != null) tabs = _catalog.GetComponentsInChildren<ShopTabView>(true);
            }
            if (tabs == null) return;

            // Tabs are matched to kinds by their order in the hierarchy; any tab after the fourth
            // never pulses.
            BuildCatalogController.ShopTab[] tabOrder =
            {
                BuildCatalogController.ShopTab.All,
                BuildCatalogController.ShopTab.Equipment,
                BuildCatalogController.ShopTab.Decor,
                BuildCatalogController.ShopTab.Prestige
            };
            for (int i = 0; i < tabs.Length; i++)
            {
                ShopTabView tab = tabs[i];
                if (tab == null) continue;
                bool pulse = wantedTab.HasValue && i < tabOrder.Length && tabOrder[i] == wantedTab.Value;
                TutorialUiPulse.Ensure(tab)?.SetActive(pulse);
            }
        }

        private BuildCatalogController.ShopTab? ResolveTutorialShopTab()
        {
            if (!TutorialBuildGate.IsRestricting || _panelRoot == null) return null;
            // When prestige items are allowed, the Prestige tab is chosen without scanning the
            // views.
            if (TutorialBuildGate.AllowsPrestigeItems) return BuildCatalogController.ShopTab.Prestige;

            bool hasEquipment = false;
            bool hasDecor = false;
            bool hasPrestige = false;
            var views = _panelRoot.GetComponentsInChildren<BuildItemView>(true);
            for (int i = 0; i < views.Length; i++)
            {
                PlaceableData placeable = views[i] != null ? views[i].Placeable : null;
                if (placeable == null || !TutorialBuildGate.IsAllowed(placeable)) continue;
                // An item with a prestige effect counts as prestige whatever its category.
                if (placeable.TryGetEffect<PrestigeEffectData>(out _))
                    hasPrestige = true;
                else if (placeable.Category == PlaceableCategory.Equipment)
                    hasEquipment = true;
                else if (placeable.Category == PlaceableCategory.Decor)
                    hasDecor = true;
            }

            // Priority is Equipment, then Decor, then Prestige. For example, allowed items of one
            // decor piece and one prestige-effect equipment piece set hasDecor and hasPrestige, so
            // Decor is chosen. With no allowed items the result is null.
            if (hasEquipment) return BuildCatalogController.ShopTab.Equipment;
            if (hasDecor) return BuildCatalogController.ShopTab.Decor;
            if (hasPrestige) return BuildCatalogController.ShopTab.Prestige;
            return null;
        }

        private void ClearTutorialCardPulses()
        {
            for (int i = 0; i < _cards.Count; i++)
            {
                if (_cards[i] != null) _cards[i].SetTutorialPulse(false);
            }

            if (_panelRoot == null) return;
            // Also clears presenters under the panel that are not in _cards, such as cards created
            // after the list was last filled.
            var streamed = _panelRoot.GetComponentsInChildren<BuildItemCardPresenter>(true);
            for (int i = 0; i < streamed.Length; i++)
            {
                if (streamed[i] != null) streamed[i].SetTutorialPulse(false);
            }

            ShopTabView[] tabs = _panelRoot.GetComponentsInChildren<ShopTabView>(true);
            for (int i = 0; i < tabs.Length; i++)
            {
                if (tabs[i] != null) TutorialUiPulse.Ensure(tabs[i])?.SetActive(false);
            }
        }

        /// <summary>
        /// Пересобирает список карточек с учётом туториального фильтра.
        /// </summary>
        private void ApplyTutorialBuildFilter()
        {
            // The shop is refreshed even without restrictions, so lifting the gate shows the
            // unfiltered state.
            if (_catalog != null)
                _catalog.RefreshShop();

            if (!TutorialBuildGate.IsRestricting || _panelRoot == null) return;

            var views = _panelRoot.GetComponentsInChildren<BuildItemView>(true);
            for (int i = 0; i < views.Length; i++)
            {
                BuildItemView view = views[i];
                if (view == null || view.Placeable == null) continue;
                // Disallowed cards are marked unavailable with the gate's lock reason after the
                // refresh, so the mark applies to the views the refresh leaves in place.
                if (!TutorialBuildGate.IsAllowed(view.Placeable))
                    view.RefreshAvailability(false, TutorialBuildGate.LockReason);
            }
        }

        /// <summary>
        /// На некоторых стартах <see cref="BuildCatalogController"/> берётся из <see cref="GameManager.PlacementController"/>
        /// до того, как тот поднял контроллер. Без ссылки покупки доходят до каталога, но не выбирают призрак.
        /// </summary>
        private void EnsurePlacementControllerBound()
        {
            if (_catalog == null || PlacementControllerField == null) return;
            // Nothing is done if the catalog already holds a placement controller.
            if (PlacementControllerField.GetValue(_catalog) as PlacementController != null) return;

            PlacementController found = null;
            // The GameManager's controller is preferred; otherwise any PlacementController in the
            // scene is used, inactive ones included.
            var gm = FindFirstObjectByType<GameManager>(FindObjectsInactive.Include);
            if (gm != null) found = gm.PlacementController;
            if (found == null) found = FindFirstObjectByType<PlacementController>(FindObjectsInactive.Include);
            if (found != null) PlacementControllerField.SetValue(_catalog, found);
        }

        private void PlayCardsAppear()
        {
            // Without restyling there are no staggered cards, so only the tutorial pulses are
            // applied.
            if (!_restyleCards)
            {
                if (_tutorialCardHighlight)
                    ApplyTutorialCardPulses(forceTabSwitch: !_tutorialTabForced);
                return;
            }
            // The list is rebuilt without hiding, then every card is put in its hidden pose just
            // before its staggered appear starts.
            RefreshCardPresenters(false);
            for (int i = 0; i < _cards.Count; i++)
            {
                if (_cards[i] == null) continue;
                _cards[i].PrepareHidden();
                _cards[i].PlayAppear(i * _cardStagger);
            }
            // Pulses come after the cards start appearing, and force a tab switch only if none has
            // happened yet.
            if (_tutorialCardHighlight)
                ApplyTutorialCardPulses(forceTabSwitch: !_tutorialTabForced);
        }

        private void EnsureCardsVisibleIfShown()
        {
            // Hide calls this before clearing _isShown, so the check passes there.
            if (!_isShown) return;
            for (int i = 0; i < _cards.Count; i++)
            {
                if (_cards[i] != null) _cards[i].SnapVisible();
            }
        }

        private void RefreshCardPresenters(bool prepareHidden)
        {
            // The list is emptied first, so it stays empty when restyling is off or there is no
            // panel root.
            _cards.Clear();
            if (!_restyleCards || _panelRoot == null) return;
            var views = _panelRoot.GetComponentsInChildren<BuildItemView>(true);
            for (int i = 0; i < views.Length; i++)
            {
                if (views[i] == null) continue;
                var presenter = views[i].GetComponent<BuildItemCardPresenter>();
                // Views from the prefab get a presenter added on first use; later passes reuse it
                // and restyle it.
                if (presenter == null) presenter = views[i].gameObject.AddComponent<BuildItemCardPresenter>();
                presenter.EnsureStyled();
                if (prepareHidden) presenter.PrepareHidden();
                _cards.Add(presenter);
            }
        }

        private void StylePanelChrome()
        {
            if (_panelRoot == null) return;
            var bg = _panelRoot.GetComponent<Image>();
            if (bg != null) bg.color = UiChrome.PanelBg;
        }

        private void EnsureTitle()
        {
            // _titleBuilt makes this run once, so repeated Show calls don't stack duplicate
            // titles.
            if (_panelRoot == null || _titleBuilt) return;
            var accent = new GameObject("TitleAccent", typeof(RectTransform), typeof(Image));
            // Layer 5 is Unity's built-in UI layer.
            accent.layer = 5;
            accent.transform.SetParent(_panelRoot, false);
            var rt = accent.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = Vector2.zero;
            // A 3-unit stripe across the full top edge.
            rt.sizeDelta = new Vector2(0f, 3f);
            var img = accent.GetComponent<Image>();
            img.color = UiChrome.Accent;
            img.raycastTarget = false;

            var title = new GameObject("BuildTitle", typeof(RectTransform), typeof(Text));
            title.layer = 5;
            title.transform.SetParent(_panelRoot, false);
            var titleRt = title.GetComponent<RectTransform>();
            titleRt.anchorMin = new Vector2(0f, 1f);
            titleRt.anchorMax = new Vector2(1f, 1f);
            titleRt.pivot = new Vector2(0.5f, 1f);
            titleRt.anchoredPosition = new Vector2(0f, -8f);
            // Inset 14 units on each side, 22 tall and 8 below the top edge.
            titleRt.sizeDelta = new Vector2(-28f, 22f);
            var txt = title.GetComponent<Text>();
            UiFont.Apply(txt, 13, FontStyle.Bold, TextAnchor.MiddleLeft, UiChrome.TitleGold);
            txt.text = "СТРОИТЕЛЬСТВО";
            txt.raycastTarget = false;
            _titleBuilt = true;
        }

        private void ApplyBottomDockLayout()
        {
            // Applied once; later calls return early.
            if (_panelRoot == null || _layoutApplied) return;
            _panelRoot.anchorMin = new Vector2(0f, 0f);
            _panelRoot.anchorMax = new Vector2(1f, 0f);
            _panelRoot.pivot = new Vector2(0.5f, 0f);
            // Stretches along the bottom edge with 20 units free on each side and sits 58 units
            // above it.
            _panelRoot.sizeDelta = new Vector2(-40f, _panelHeight);
            _panelRoot.anchoredPosition = new Vector2(0f, 58f);
            _layoutApplied = true;
            _restCached = false;
            EnsureHorizontalScroll();
        }

        /// <summary>Горизонтальная лента карточек.</summary>
        private void EnsureHorizontalScroll()
        {
            if (_catalog == null || _panelRoot == null) return;
            RectTransform content = null;
            // Only direct children are searched, and the first one with a HorizontalLayoutGroup
            // becomes the scroll content; without one the layout is left unchanged.
            for (int i = 0; i < _panelRoot.childCount; i++)
            {
                var child = _panelRoot.GetChild(i) as RectTransform;
                if (child != null && child.GetComponent<HorizontalLayoutGroup>() != null)
                {
                    content = child;
                    break;
                }
            }
            if (content == null) return;

            var h = content.GetComponent<HorizontalLayoutGroup>();
            h.padding = new RectOffset(16, 16, 32, 12);
            h.spacing = 12f;
            h.childAlignment = TextAnchor.MiddleLeft;
            h.childForceExpandHeight = true;
            h.childControlHeight = true;
            h.childControlWidth = true;

            var fitter = content.GetComponent<ContentSizeFitter>();
            if (fitter == null) fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;

            // The content is pinned to the left edge at full height, and its width comes from the
            // cards' preferred sizes, so the strip scrolls sideways inside the panel.
            content.anchorMin = new Vector2(0f, 0f);
            content.anchorMax = new Vector2(0f, 1f);
            content.pivot = new Vector2(0f, 0.5f);
            content.sizeDelta = new Vector2(content.sizeDelta.x, 0f);
            content.anchoredPosition = Vector2.zero;

            var scroll = _panelRoot.GetComponent<ScrollRect>();
            if (scroll == null) scroll = _panelRoot.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = true;
            scroll.vertical = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.content = content;
            // The panel itself is the viewport, clamped so it can't scroll past either end.
            scroll.viewport = _panelRoot;
        }

        private void EnsureCanvasGroup()
        {
            if (_panelRoot == null) return;
            _canvasGroup = _panelRoot.GetComponent<CanvasGroup>();
            if (_canvasGroup == null) _canvasGroup = _panelRoot.gameObject.AddComponent<CanvasGroup>();
        }

        private void CacheRest()
        {
            // The rest position is captured once and is reset only by ApplyBottomDockLayout.
            if (_panelRoot == null || _restCached) return;
            _restPosition = _panelRoot.anchoredPosition;
            _restCached = true;
        }

        private void SetPos(Vector2 pos)
        {
            if (_panelRoot != null) _panelRoot.anchoredPosition = pos;
        }

        private void SetAlpha(float a)
        {
            if (_canvasGroup != null) _canvasGroup.alpha = a;
        }

        private void KillTween()
        {
            // The panel's tween is keyed on _panelRoot and each card's on its transform, and both
            // are stopped here.
            if (_panelRoot != null) DOTween.Kill(_panelRoot, false);
            for (int i = 0; i < _cards.Count; i++)
            {
                if (_cards[i] != null) DOTween.Kill(_cards[i].transform, false);
            }
        }
    }
}
