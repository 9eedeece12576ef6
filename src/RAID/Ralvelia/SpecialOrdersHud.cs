using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Кнопка HUD «ОСОБЫЕ ЗАКАЗЫ»: открывает и закрывает панель особых заказов и показывает число
    /// активных заказов. Если кнопка не привязана на сцене, создаётся в правом нижнем углу.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SpecialOrdersHud : MonoBehaviour
    {
        [SerializeField] private SpecialOrdersPanel _panel;
        [SerializeField] private SpecialOrdersService _service;
        [SerializeField] private Button _openButton;
        [SerializeField] private Text _countText;
        [SerializeField] private GameObject _countBadge;

        private int _lastCount = -1;

        /// <summary>
        /// The tutorial attaches its highlight here; null while no button exists.
        /// </summary>
        public RectTransform OpenButtonRect
            => _openButton != null ? _openButton.transform as RectTransform : null;

        private void Awake()
        {
            // The panel starts hidden and may sit on an inactive object, so inactive ones are
            // searched too.
            if (_panel == null)
            {
                _panel = FindFirstObjectByType<SpecialOrdersPanel>(FindObjectsInactive.Include);
            }

            if (_service == null)
            {
                _service = FindFirstObjectByType<SpecialOrdersService>();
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

        /// <summary>
        /// The badge is polled rather than subscribed, so a service created later is still shown;
        /// the text is only rewritten when the count changes.
        /// </summary>
        private void LateUpdate()
        {
            if (_countText == null)
            {
                return;
            }

            int count = _service != null ? _service.ActiveCount : 0;
            if (count == _lastCount)
            {
                return;
            }

            _lastCount = count;
            _countText.text = count > 0 ? count.ToString() : string.Empty;
            if (_countBadge != null)
            {
                _countBadge.SetActive(count > 0);
            }
        }

        private void OnOpenClicked()
        {
            // Looked up again on click, in case the panel was created after Awake.
            if (_panel == null)
            {
                _panel = FindFirstObjectByType<SpecialOrdersPanel>(FindObjectsInactive.Include);
            }

            _panel?.Toggle();
        }

        private void BuildButton()
        {
            RectTransform rt = HudUi.CreateChild("SpecialOrdersButton", HudUi.EnsureRect(this));
            // Bottom-right corner, inside the 60 px HUD strip at the bottom of the screen.
            HudUi.Pin(rt, new Vector2(1f, 0f), new Vector2(-24f, 10f), new Vector2(200f, 44f));
            _openButton = HudUi.AddButton(rt, UiChrome.AccentDark, "ОСОБЫЕ ЗАКАЗЫ", 15, UiChrome.TitleGold);

            // Round badge on the top-right corner with the number of active orders.
            Image badgeBg = HudUi.CreateImage("CountBadge", rt, UiChrome.Danger);
            RectTransform badgeRt = badgeBg.rectTransform;
            badgeRt.anchorMin = new Vector2(1f, 1f);
            badgeRt.anchorMax = new Vector2(1f, 1f);
            badgeRt.pivot = new Vector2(0.5f, 0.5f);
            badgeRt.sizeDelta = new Vector2(24f, 24f);
            badgeRt.anchoredPosition = new Vector2(-4f, -4f);

            _countText = HudUi.CreateText("Count", badgeRt, 13, FontStyle.Bold, TextAnchor.MiddleCenter,
                UiChrome.OnAccent);
            HudUi.StretchFull(_countText.rectTransform);
            _countBadge = badgeBg.gameObject;
            _countBadge.SetActive(false);
        }
    }
}
