using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Кнопка HUD «ПРОДАЖИ»: открывает и закрывает панель обычных заказов. Если кнопка не
    /// привязана на сцене, создаётся в левом нижнем углу (панель выезжает слева).
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BasicOrdersHud : MonoBehaviour
    {
        [SerializeField] private BasicOrdersPanel _panel;
        [SerializeField] private Button _openButton;

        private void Awake()
        {
            // The panel starts hidden and may sit on an inactive object, so inactive ones are
            // searched too.
            if (_panel == null)
            {
                _panel = FindFirstObjectByType<BasicOrdersPanel>(FindObjectsInactive.Include);
            }

            if (_openButton == null)
            {
                BuildButton();
            }

            HudUi.Wire(_openButton, OnOpenClicked);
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
            // Looked up again on click, in case the panel was created after Awake.
            if (_panel == null)
            {
                _panel = FindFirstObjectByType<BasicOrdersPanel>(FindObjectsInactive.Include);
            }

            _panel?.Toggle();
        }

        private void BuildButton()
        {
            RectTransform rt = HudUi.CreateChild("SalesButton", HudUi.EnsureRect(this));
            // Bottom-left corner, inside the 60 px HUD strip at the bottom of the screen.
            HudUi.Pin(rt, new Vector2(0f, 0f), new Vector2(24f, 10f), new Vector2(160f, 44f));
            _openButton = HudUi.AddButton(rt, UiChrome.SalesBlue, "ПРОДАЖИ", 15, UiChrome.OnAccent);
        }
    }
}
