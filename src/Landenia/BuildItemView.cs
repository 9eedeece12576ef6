using System;
using RAID.Ralvelia;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Landenia
{
    /// <summary>
    /// Карточка одного предмета в магазине построек.
    /// Внешний вид задаётся в префабе — скрипт привязывает PlaceableData к иконке, названию, цене
    /// и кнопке. Клик по доступной карточке выбирает предмет (BuildCatalogController запускает
    /// установку). Недоступная карточка выключает кнопку, показывает замок и причину в подсказке.
    /// Прозрачность и анимацию появления не трогает — ими управляет BuildItemCardPresenter.
    /// </summary>
    [DisallowMultipleComponent]
    public class BuildItemView : MonoBehaviour
    {
        [SerializeField] private Image _iconImage;
        [SerializeField] private TMP_Text _nameText;
        [SerializeField] private TMP_Text _priceText;
        [SerializeField] private Button _selectButton;

        [SerializeField, Tooltip("Замок поверх карточки, пока предмет нельзя купить. Можно оставить пустым.")]
        private GameObject _lockedOverlay;

        [SerializeField, Tooltip("Подсказка с причиной блокировки. Если пусто, добавляется при первой причине.")]
        private UiTooltipTrigger _tooltip;

        private PlaceableData _placeable;
        private Action<PlaceableData> _onSelected;
        private bool _isAvailable = true;

        public PlaceableData Placeable => _placeable;
        public bool IsAvailable => _isAvailable;

        private void Awake()
        {
            if (_selectButton != null)
            {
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
        }

        /// <summary>
        /// Привязка карточки к предмету и обработчик «выбран».
        /// </summary>
        public void Bind(PlaceableData placeable, Action<PlaceableData> onSelected)
        {
            _placeable = placeable;
            _onSelected = onSelected;

            if (_nameText != null)
            {
                _nameText.text = _placeable != null ? _placeable.DisplayName : string.Empty;
            }

            if (_priceText != null)
            {
                // F0 shows the price rounded to a whole number.
                _priceText.text = _placeable != null ? _placeable.Price.ToString("F0") : "0";
            }

            if (_iconImage != null)
            {
                _iconImage.sprite = _placeable != null ? _placeable.ShopIcon : null;
                // The image is turned off when there is no sprite, so no empty white box is drawn.
                _iconImage.enabled = _iconImage.sprite != null;
            }
        }

        /// <summary>
        /// Доступность карточки: кнопка, замок и текст подсказки. Пустая причина убирает подсказку.
        /// </summary>
        public void RefreshAvailability(bool available, string reason)
        {
            _isAvailable = available;

            if (_selectButton != null)
            {
                _selectButton.interactable = available;
            }

            if (_lockedOverlay != null)
            {
                _lockedOverlay.SetActive(!available);
            }

            string tooltipText = available ? string.Empty : reason;

            if (_tooltip == null && !string.IsNullOrWhiteSpace(tooltipText))
            {
                _tooltip = GetComponent<UiTooltipTrigger>();
                if (_tooltip == null)
                {
                    _tooltip = gameObject.AddComponent<UiTooltipTrigger>();
                }
            }

            if (_tooltip != null)
            {
                _tooltip.Text = tooltipText;
            }
        }

        private void OnSelectClicked()
        {
            // Repeats the availability check in case the click lands while the card is locked.
            if (_placeable == null || !_isAvailable)
            {
                return;
            }

            _onSelected?.Invoke(_placeable);
        }
    }
}
