/*
 * Drives the hire catalog panel. Initialize connects it to an Economy and an
 * EmployeeAssignmentModeController, builds one EmployeeRoleView card per configured role, and
 * re-checks which cards can be clicked whenever money changes or the panel opens. Show slides the
 * panel in from its cached rest position shifted by _hiddenOffsetX while fading its CanvasGroup,
 * then staggers the cards in. Hide reverses from wherever the panel currently is, and
 * HideImmediate is the end state both paths land on. Picking an available card starts an
 * assignment and closes the panel, and an assigned employee reopens it.
 */
using System.Collections.Generic;
using RAID.Ralvelia;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Landenia
{
    /// <summary>
    /// Панель каталога наёма сотрудников. Открытие и закрытие анимируются сдвигом от сохранённой
    /// позиции панели по X с изменением прозрачности.
    /// Список карточек строится из заданного в инспекторе пула EmployeeRoleData, каждую создаёт
    /// префаб EmployeeRoleView. После выбора роли каталог закрывается.
    /// </summary>
    [DisallowMultipleComponent]
    public class EmployeeCatalogController : MonoBehaviour
    {
        [Header("Scene refs")]
        [SerializeField] private GameObject _catalogPanel;
        [SerializeField] private Button _openButton;
        [SerializeField] private Button _closeButton;

        [SerializeField, Tooltip("Префаб одной карточки сотрудника. Внешний вид полностью задаётся в prefab.")]
        private EmployeeRoleView _roleViewPrefab;
        [SerializeField] private RectTransform _cardsContainer;

        /// <summary>
        /// Roles offered as cards. Null entries are skipped, and a role listed twice gets one card,
        /// because cards are keyed by role in _createdViews.
        /// </summary>
        [SerializeField] private List<EmployeeRoleData> _availableRoles;

        [Header("Animation")]
        [SerializeField, Min(0.05f)] private float _showDuration = 0.35f;
        [SerializeField, Min(0.05f)] private float _hideDuration = 0.28f;
        /// <summary>
        /// Horizontal distance from the rest position to the hidden position. With a rest of (0, 0)
        /// and the default -330, the panel hides at (-330, 0).
        /// </summary>
        [SerializeField] private float _hiddenOffsetX = -330f;
        /// <summary>
        /// Delay added per card in PlayCardsAppear. With 0.05, the first three cards start after 0,
        /// 0.05 and 0.10 seconds.
        /// </summary>
        [SerializeField, Min(0f)] private float _cardStagger = 0.05f;
        [SerializeField] private Ease _showEase = Ease.OutCubic;
        [SerializeField] private Ease _hideEase = Ease.InOutSine;

        private Economy _economy;
        private EmployeeAssignmentModeController _assignmentModeController;
        private RectTransform _panelRoot;
        private CanvasGroup _canvasGroup;
        private OrdersPanelDismissBackdrop _dismissBackdrop;
        /// <summary>
        /// Anchored position the panel slides to when shown, captured once. _restCached records
        /// whether it was ever captured, so hidden positions aren't computed from an unset zero
        /// vector.
        /// </summary>
        private Vector2 _restPosition;
        private bool _restCached;

        private readonly Dictionary<EmployeeRoleData, EmployeeRoleView> _createdViews = new Dictionary<EmployeeRoleData, EmployeeRoleView>();
        private bool _isShown;

        /// <summary>
        /// Set to the most recently awakened instance and cleared only by that same instance in
        /// OnDestroy.
        /// </summary>
        public static EmployeeCatalogController Instance { get; private set; }

        public bool IsShown => _isShown;

        private void Awake()
        {
            Instance = this;

            _panelRoot = _catalogPanel != null ? _catalogPanel.transform as RectTransform : null;
            EnsureCanvasGroup();
            CacheRestPosition();

            // The backdrop gets Hide as its dismiss callback and is shown and hidden together with
            // the panel.
            _dismissBackdrop = new OrdersPanelDismissBackdrop(this, Hide);

            if (_openButton != null)
            {
                // Removing before adding keeps a single Toggle listener, even if it was already
                // registered.
                _openButton.onClick.RemoveListener(Toggle);
                _openButton.onClick.AddListener(Toggle);
            }

            if (_closeButton != null)
            {
                _closeButton.onClick.RemoveListener(Hide);
                _closeButton.onClick.AddListener(Hide);
            }

            if (Application.isPlaying)
            {
                // The panel starts closed at its hidden offset, which is computed from the rest
                // position cached just above.
                HideImmediate();
            }
        }

        private void OnDisable()
        {
            _dismissBackdrop?.Hide();
        }

        private void OnDestroy()
        {
            if (_openButton != null)
            {
                _openButton.onClick.RemoveListener(Toggle);
            }

            if (_closeButton != null)
            {
                _closeButton.onClick.RemoveListener(Hide);
            }

            // Detaches from whatever Initialize last subscribed to, so those events stop calling
            // into a destroyed component.
            if (_economy != null)
            {
                _economy.MoneyChanged -= OnMoneyChanged;
            }

            if (_assignmentModeController != null)
            {
                _assignmentModeController.EmployeeAssigned -= OnEmployeeAssigned;
            }

            _dismissBackdrop?.Hide();
            KillTweens();

            if (Instance == this)
            {
                Instance = null;
            }
        }

        // ----- Wiring -----

        public void Initialize(Economy economy, EmployeeAssignmentModeController assignmentModeController)
        {
            // Detaches from the previous economy and assignment controller first, so calling
            // Initialize again swaps sources without doubling the handlers.
            if (_economy != null)
            {
                _economy.MoneyChanged -= OnMoneyChanged;
            }

            if (_assignmentModeController != null)
            {
                _assignmentModeController.EmployeeAssigned -= OnEmployeeAssigned;
            }

            _economy = economy;
            _assignmentModeController = assignmentModeController;

            if (_economy != null)
            {
                _economy.MoneyChanged += OnMoneyChanged;
            }

            if (_assignmentModeController != null)
            {
                _assignmentModeController.EmployeeAssigned += OnEmployeeAssigned;
            }

            // FillCatalog skips roles that already have a card, so a repeated call adds only new
            // roles. RefreshAvailability then sets each card's clickable state.
            FillCatalog();
            RefreshAvailability();
        }

        public void Toggle()
        {
            if (_isShown)
            {
                Hide();
                return;
            }

            Show();
        }

        // ----- Animated show / hide (slide in/out + fade) -----

        public void Show()
        {
            // Without a panel transform there is nothing to animate, so Show does nothing and
            // _isShown stays false.
            if (_panelRoot == null)
            {
                return;
            }

            // Закрыть другие эксклюзивные панели интерфейса.
            UiExclusiveHub.NotifyOpeningStatic(UiExclusiveKind.Employees);

            // Availability is recomputed on every open, so card states match the current money
            // even if no event arrived while the panel was closed.
            RefreshAvailability();
            // Captures only on the first call. Later calls keep the original rest position, even
            // if the panel was left mid-slide.
            CacheRestPosition();
            // Stops any running panel or card tween before new start values are set.
            KillTweens();

            _catalogPanel.SetActive(true);
            _isShown = true;

            Vector2 shown = _restPosition;
            Vector2 hidden = _restPosition + new Vector2(_hiddenOffsetX, 0f);

            // The panel always starts from the hidden offset and fully transparent, even when a
            // hide was interrupted halfway.
            SetPosition(hidden);
            SetAlpha(0f);
            SetInteraction(true);

            // Карточки стартуют скрытыми, пока панель выезжает; после этого они
            // по очереди появляются с анимацией (PlayCardsAppear).
            PrepareCardsHidden();

            // The tween value t is the interpolation factor for both position and alpha, and the
            // duration is never below 0.05 s. LerpUnclamped lets an overshooting ease carry the
            // panel past its rest position instead of clamping it.
            DOTween.To(
                t =>
                {
                    SetPosition(Vector2.LerpUnclamped(hidden, shown, t));
                    SetAlpha(t);
                },
                Mathf.Max(0.05f, _showDuration),
                _showEase,
                _panelRoot
            ).OnComplete(() =>
            {
                // Cards appear only after the panel has finished sliding in.
                PlayCardsAppear();
            });

            _dismissBackdrop?.Show();
        }

        public void Hide()
        {
            // Closing a panel that isn't shown still forces the fully hidden state, and this also
            // covers a missing panel transform.
            if (!_isShown || _panelRoot == null)
            {
                HideImmediate();
                return;
            }

            // На случай, если скрыться попросили до завершения анимации появления карточек.
            SnapCardsVisible();

            _dismissBackdrop?.Hide();
            KillTweens();
            // Cleared before the tween runs, so a Toggle during the slide-out opens the panel
            // again instead of hiding it twice.
            _isShown = false;
            // Input is blocked at once, so clicks during the slide-out can't select a card.
            SetInteraction(false);

            // Starts from the current position and alpha, not the rest values, so a hide that
            // interrupts a show continues from where the panel is. For example, at alpha 0.4 the
            // fade runs from 0.4 to 0.
            Vector2 shown = _panelRoot.anchoredPosition;
            Vector2 hidden = _restPosition + new Vector2(_hiddenOffsetX, 0f);
            float startAlpha = _canvasGroup != null ? _canvasGroup.alpha : 1f;

            // When the slide-out completes, HideImmediate deactivates the panel and sets the final
            // hidden state.
            DOTween.To(
                t =>
                {
                    SetPosition(Vector2.LerpUnclamped(shown, hidden, t));
                    SetAlpha(Mathf.Lerp(startAlpha, 0f, t));
                },
                Mathf.Max(0.05f, _hideDuration),
                _hideEase,
                _panelRoot
            ).OnComplete(HideImmediate);
        }

        public void HideImmediate()
        {
            KillTweens();
            _dismissBackdrop?.Hide();
            _isShown = false;

            // Without a cached rest position the panel keeps its current position, since the
            // offset would otherwise be applied to an unset zero vector.
            if (_restCached)
            {
                SetPosition(_restPosition + new Vector2(_hiddenOffsetX, 0f));
            }

            SetAlpha(0f);
            SetInteraction(false);

            if (_catalogPanel != null)
            {
                _catalogPanel.SetActive(false);
            }
        }

        // ----- Internals -----

        private void FillCatalog()
        {
            // Without the prefab, the container or the role list, no cards are built, and later
            // refreshes have nothing to update.
            if (_roleViewPrefab == null || _cardsContainer == null || _availableRoles == null)
            {
                return;
            }

            foreach (EmployeeRoleData roleData in _availableRoles)
            {
                if (roleData == null)
                {
                    continue;
                }

                if (_createdViews.ContainsKey(roleData))
                {
                    continue;
                }

                // The false argument parents the card under the container without keeping its
                // world position, so it takes its local layout values.
                EmployeeRoleView view = Instantiate(_roleViewPrefab, _cardsContainer, false);
                // Cards are named after their role, as the build shop names its item cards.
                view.name = "Role_" + roleData.name;
                // OnRoleSelected becomes the card's selection callback.
                view.Bind(roleData, OnRoleSelected);
                _createdViews.Add(roleData, view);
            }
        }

        private void RefreshAvailability()
        {
            // Without an assignment controller the cards keep their current clickable state, which
            // for a new card is clickable.
            if (_assignmentModeController == null)
            {
                return;
            }

            foreach (KeyValuePair<EmployeeRoleData, EmployeeRoleView> pair in _createdViews)
            {
                // Each card's availability comes from the assignment controller for its role. This
                // runs on Initialize, on every Show and on every money change.
                bool canStart = _assignmentModeController.CanStartAssignment(pair.Key);
                pair.Value.SetInteractable(canStart);
            }
        }

        private void OnRoleSelected(EmployeeRoleData roleData)
        {
            if (_assignmentModeController == null)
            {
                return;
            }

            // The catalog stays open when the assignment can't start, so another role can be
            // picked.
            if (!_assignmentModeController.StartAssignment(roleData))
            {
                return;
            }

            Hide();
        }

        private void OnMoneyChanged(double money)
        {
            RefreshAvailability();
        }

        private void OnEmployeeAssigned(Employee employee)
        {
            // An assigned employee reopens the catalog, and Show refreshes availability on the
            // way.
            Show();
        }

        private void PrepareCardsHidden()
        {
            foreach (EmployeeRoleView view in _createdViews.Values)
            {
                view?.PrepareHidden();
            }
        }

        private void PlayCardsAppear()
        {
            // Delays grow with the card's place in the dictionary's enumeration. Null views are
            // skipped without using up an index.
            int index = 0;
            foreach (EmployeeRoleView view in _createdViews.Values)
            {
                if (view != null)
                {
                    view.PlayAppear(index++ * _cardStagger);
                }
            }
        }

        private void SnapCardsVisible()
        {
            foreach (EmployeeRoleView view in _createdViews.Values)
            {
                view?.SnapVisible();
            }
        }

        private void EnsureCanvasGroup()
        {
            if (_panelRoot == null)
            {
                return;
            }

            // Reuses the panel's existing CanvasGroup or adds one, so alpha and input can be
            // controlled.
            _canvasGroup = _panelRoot.GetComponent<CanvasGroup>();

            if (_canvasGroup == null)
            {
                _canvasGroup = _panelRoot.gameObject.AddComponent<CanvasGroup>();
            }
        }

        private void CacheRestPosition()
        {
            // Once cached, the rest position is never overwritten.
            if (_panelRoot == null || _restCached)
            {
                return;
            }

            _restPosition = _panelRoot.anchoredPosition;
            _restCached = true;
        }

        private void SetPosition(Vector2 position)
        {
            if (_panelRoot != null)
            {
                _panelRoot.anchoredPosition = position;
            }
        }

        private void SetAlpha(float alpha)
        {
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = alpha;
            }
        }

        private void SetInteraction(bool enabled)
        {
            // With no CanvasGroup, panel input can't be toggled and stays as the scene set it.
            if (_canvasGroup == null)
            {
                return;
            }

            _canvasGroup.interactable = enabled;
            _canvasGroup.blocksRaycasts = enabled;
        }

        private void KillTweens()
        {
            if (_panelRoot != null)
            {
                // Both panel tweens are created with _panelRoot as their target, so killing by
                // that target stops a show or hide in progress.
                DOTween.Kill(_panelRoot, false);
            }

            // Card tweens target each card's own transform, so they must be killed one card at a
            // time.
            foreach (EmployeeRoleView view in _createdViews.Values)
            {
                view?.KillTweens();
            }
        }
    }
}
