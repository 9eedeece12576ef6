/*
 * Wires one UI button to the build catalog panel so that each click flips it between shown and
 * hidden. OpenButtonRect gives other code the button's RectTransform, or null when no button is
 * assigned.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Кнопка-вкладка «СТРОИТЕЛЬСТВО»: открывает и закрывает панель каталога построек.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BuildCatalogHud : MonoBehaviour
    {
        [SerializeField] private BuildCatalogPanel _panel;
        [SerializeField] private Button _openButton;

        public RectTransform OpenButtonRect
            => _openButton != null ? _openButton.transform as RectTransform : null;

        private void Awake()
        {
            if (_openButton != null)
            {
                // Removing the listener before adding it keeps a single subscription for this
                // method, so one click never toggles twice and cancels itself.
                _openButton.onClick.RemoveListener(OnOpenClicked);
                _openButton.onClick.AddListener(OnOpenClicked);
            }
        }

        private void OnDestroy()
        {
            if (_openButton != null)
            {
                _openButton.onClick.RemoveListener(OnOpenClicked);
            }
        }

        private void OnOpenClicked()
        {
            _panel?.Toggle();
        }
    }
}
