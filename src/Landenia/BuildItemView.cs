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

        [SerializeField, Tooltip("Подсказка с причиной блокировки.")]
        private UiTooltipTrigger _tooltip;

        private PlaceableData _placeable;
        private Action<PlaceableData> _onSelected;

        public PlaceableData Placeable => _placeable;

        /// <summary>
        /// The shop checks availability again on selection, so a click on a locked card does
        /// nothing.
        /// </summary>
        private void Awake()
        {
            _selectButton.onClick.AddListener(() => _onSelected?.Invoke(_placeable));
        }

        /// <summary>
        /// Привязка карточки к предмету и обработчик «выбран».
        /// </summary>
        public void Bind(PlaceableData placeable, Action<PlaceableData> onSelected)
        {
            _placeable = placeable;
            _onSelected = onSelected;
            _nameText.text = placeable.DisplayName;
            // F0 shows the price rounded to a whole number.
            _priceText.text = placeable.Price.ToString("F0");
            _iconImage.sprite = placeable.ShopIcon;
            // The image is turned off when there is no sprite, so no empty white box is drawn.
            _iconImage.enabled = _iconImage.sprite != null;
        }

        /// <summary>
        /// Доступность карточки: кнопка, замок и текст подсказки. Доступная карточка подсказки не
        /// показывает.
        /// </summary>
        public void RefreshAvailability(bool available, string reason)
        {
            _selectButton.interactable = available;

            if (_lockedOverlay != null)
            {
                _lockedOverlay.SetActive(!available);
            }

            _tooltip.Text = available ? string.Empty : reason;
        }
    }
}
