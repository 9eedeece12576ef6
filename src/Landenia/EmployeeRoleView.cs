/*
 * Shows one hire role as a card and reports clicks back through the callback given in Bind. The
 * catalog calls it in this order: Bind once, SetInteractable whenever availability changes,
 * PrepareHidden before the panel slides in, then PlayAppear, which ends in SnapVisible.
 * _appearFinished stops hover scaling and the dimmed-alpha update from interfering with the appear
 * animation. All tweens target the card's transform, so KillTweens cancels them together,
 * including a pending appear delay.
 */
using System;
using RAID.Ralvelia.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Landenia
{
    /// <summary>
    /// Карточка одной роли сотрудника в каталоге наёма.
    /// Внешний вид полностью задаётся в префабе — скрипт только привязывает данные роли
    /// EmployeeRoleData к текстовым полям, портрету и кнопке.
    /// Клик — выбрать роль (EmployeeCatalogController запускает назначение). Недоступная карточка
    /// приглушается, и её кнопка выключается (SetInteractable от каталога).
    /// Появление (PlayAppear) — увеличение с OutBack и проявление через CanvasGroup.
    /// </summary>
    [DisallowMultipleComponent]
    public class EmployeeRoleView : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private TMP_Text _roleNameText;
        [SerializeField] private TMP_Text _hireCostText;
        [SerializeField] private TMP_Text _weekSalaryText;
        [SerializeField] private Image _portraitImage;
        [SerializeField] private Button _selectButton;

        private EmployeeRoleData _roleData;
        private Action<EmployeeRoleData> _onSelected;
        private CanvasGroup _canvasGroup;
        /// <summary>
        /// Last value from SetInteractable. It picks the 1 or 0.62 alpha and blocks hover growth
        /// and clicks while false.
        /// </summary>
        private bool _isInteractable = true;

        // Пока идёт анимация появления (_appearFinished=false), hover-обработчики и
        // RefreshAvailabilityVisual не трогают масштаб и прозрачность карточки.
        private bool _appearFinished = true;

        private void Awake()
        {
            CacheComponents();

            if (_selectButton != null)
            {
                // Removing before adding keeps exactly one click handler.
                _selectButton.onClick.RemoveListener(OnSelectClicked);
                _selectButton.onClick.AddListener(OnSelectClicked);
            }
        }

        private void OnDestroy()
        {
            if (_selectButton != null)
            {
                _selectButton.onClick.RemoveListener(OnSelectClicked);
            }

            KillTweens();
        }

        /// <summary>
        /// Привязка карточки к данным роли и обработчик «выбрана».
        /// </summary>
        public void Bind(EmployeeRoleData roleData, Action<EmployeeRoleData> onSelected)
        {
            // The CanvasGroup is fetched or added here as well, so Bind works even if Awake hasn't
            // run yet.
            CacheComponents();
            _roleData = roleData;
            _onSelected = onSelected;

            if (_roleNameText != null)
            {
                // A null role shows placeholder text and zero costs.
                _roleNameText.text = _roleData != null ? _roleData.DisplayName : "Сотрудник";
            }

            if (_hireCostText != null)
            {
                // The F0 format shows the value as a whole number with no decimals.
                _hireCostText.text = _roleData != null ? _roleData.HireCost.ToString("F0") : "0";
            }

            if (_weekSalaryText != null)
            {
                _weekSalaryText.text = _roleData != null ? _roleData.WeekSalary.ToString("F0") : "0";
            }

            if (_portraitImage != null)
            {
                _portraitImage.sprite = _roleData != null ? _roleData.Portrait : null;
                // The Image is disabled when there is no portrait, so an empty image isn't drawn.
                _portraitImage.enabled = _portraitImage.sprite != null;
            }
        }

        /// <summary>
        /// Доступность карточки: включает или выключает кнопку и приглушает прозрачность.
        /// </summary>
        public void SetInteractable(bool isInteractable)
        {
            _isInteractable = isInteractable;

            if (_selectButton != null)
            {
                // Disabling the button is what blocks clicks. OnSelectClicked also checks the same
                // flag.
                _selectButton.interactable = isInteractable;
            }

            // During the appear animation this only stores the flag, and SnapVisible applies the
            // alpha when the animation finishes.
            RefreshAvailabilityVisual();
        }

        /// <summary>
        /// Сбросить карточку в скрытое состояние перед анимированным появлением каталога.
        /// </summary>
        public void PrepareHidden()
        {
            CacheComponents();
            KillTweens();

            _appearFinished = false;
            // 0.82 is the appear tween's start scale, so PlayAppear continues from this state
            // without a jump.
            transform.localScale = Vector3.one * 0.82f;

            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
                _canvasGroup.interactable = false;
                // Raycasts are off, so a hidden card can't be hovered or clicked before it
                // appears.
                _canvasGroup.blocksRaycasts = false;
            }
        }

        /// <summary>
        /// Анимированное появление карточки после заданной задержки.
        /// </summary>
        public void PlayAppear(float delay)
        {
            void AnimateIn()
            {
                // On completion, SnapVisible sets the exact final values and dims a card that is
                // unavailable.
                DOTween
                    .To(
                        t =>
                        {
                            // With OutBack, t briefly goes above 1, so the scale overshoots 1
                            // before settling. The alpha is clamped so it never exceeds 1.
                            transform.localScale = Vector3.one * Mathf.LerpUnclamped(0.82f, 1f, t);
                            if (_canvasGroup != null)
                            {
                                _canvasGroup.alpha = Mathf.Clamp01(t);
                            }
                        },
                        0.28f,
                        Ease.OutBack,
                        transform
                    )
                    .OnComplete(SnapVisible);
            }

            CacheComponents();
            KillTweens();
            // Scale is reset here too, so a card that skipped PrepareHidden still starts from
            // 0.82.
            _appearFinished = false;
            transform.localScale = Vector3.one * 0.82f;

            // Delays up to 0.001 s start at once. For example, the catalog's first card, at index
            // 0, gets a delay of 0.
            if (delay <= 0.001f)
            {
                AnimateIn();
                return;
            }

            // The delay is an empty tween on the same transform, so KillTweens cancels a pending
            // appear before it starts.
            DOTween.To(_ => { }, delay, Ease.Linear, transform).OnComplete(AnimateIn);
        }

        /// <summary>
        /// Принудительно показать карточку сразу (без движения).
        /// </summary>
        public void SnapVisible()
        {
            CacheComponents();
            KillTweens();
            transform.localScale = Vector3.one;
            _appearFinished = true;

            if (_canvasGroup != null)
            {
                // An unavailable card settles at 0.62 alpha instead of full alpha.
                _canvasGroup.alpha = _isInteractable ? 1f : 0.62f;
                // Input is restored on the CanvasGroup even for unavailable cards. Clicks stay
                // blocked by the disabled button and by the _isInteractable check.
                _canvasGroup.interactable = true;
                _canvasGroup.blocksRaycasts = true;
            }

            RefreshAvailabilityVisual();
        }

        /// <summary>
        /// Прибить твины (на случай скрытия панели до конца анимации).
        /// </summary>
        public void KillTweens()
        {
            // Every tween of this card targets its transform, so this stops appear, delay and
            // hover tweens alike.
            DOTween.Kill(transform, false);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Unavailable cards, and cards still appearing, don't grow on hover.
            if (!_isInteractable || !_appearFinished)
            {
                return;
            }

            KillTweens();
            transform.DOScale(Vector3.one * 1.035f, 0.12f).SetEase(Ease.OutCubic);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // There is no availability check here, so a card that became unavailable while hovered
            // still shrinks back to normal size.
            if (!_appearFinished)
            {
                return;
            }

            KillTweens();
            transform.DOScale(Vector3.one, 0.12f).SetEase(Ease.OutCubic);
        }

        private void OnSelectClicked()
        {
            if (_roleData == null || !_isInteractable)
            {
                return;
            }

            _onSelected?.Invoke(_roleData);
        }

        private void CacheComponents()
        {
            if (_canvasGroup == null)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
            }

            // A CanvasGroup is added when the prefab has none, so alpha and raycast control have a
            // target.
            if (_canvasGroup == null)
            {
                _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }
        }

        private void RefreshAvailabilityVisual()
        {
            // Skipped while the card is appearing, so the dimmed alpha doesn't cut into the
            // fade-in.
            if (_canvasGroup != null && _appearFinished)
            {
                _canvasGroup.alpha = _isInteractable ? 1f : 0.62f;
            }
        }
    }
}
