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

        [Header("Options")]
        [Tooltip("Если кнопка не привязана — создать её в коде.")]
        [SerializeField] private bool _buildIfMissing = true;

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

            if (_openButton == null && _buildIfMissing)
            {
                BuildButton();
            }

            if (_openButton != null)
            {
                // Removing before adding keeps a single listener if Awake runs again on the same
                // button, so one click never toggles twice.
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
            RectTransform root = GetComponent<RectTransform>();
            if (root == null)
            {
                root = gameObject.AddComponent<RectTransform>();
            }

            GameObject go = new GameObject("SpecialOrdersButton", typeof(RectTransform), typeof(Image), typeof(Button));
            go.layer = 5;
            go.transform.SetParent(root, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            // Bottom-right corner, inside the 60 px HUD strip at the bottom of the screen.
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 0f);
            rt.sizeDelta = new Vector2(200f, 44f);
            rt.anchoredPosition = new Vector2(-24f, 10f);

            Image bg = go.GetComponent<Image>();
            bg.color = UiChrome.AccentDark;
            _openButton = go.GetComponent<Button>();
            _openButton.targetGraphic = bg;

            GameObject labelGo = new GameObject("Label", typeof(RectTransform), typeof(Text));
            labelGo.layer = 5;
            labelGo.transform.SetParent(rt, false);
            RectTransform labelRt = labelGo.GetComponent<RectTransform>();
            labelRt.anchorMin = Vector2.zero;
            labelRt.anchorMax = Vector2.one;
            labelRt.offsetMin = Vector2.zero;
            labelRt.offsetMax = Vector2.zero;
            Text label = labelGo.GetComponent<Text>();
            UiFont.Apply(label, 15, FontStyle.Bold, TextAnchor.MiddleCenter, UiChrome.TitleGold);
            label.text = "ОСОБЫЕ ЗАКАЗЫ";
            label.raycastTarget = false;

            // Round badge on the top-right corner with the number of active orders.
            GameObject badgeGo = new GameObject("CountBadge", typeof(RectTransform), typeof(Image));
            badgeGo.layer = 5;
            badgeGo.transform.SetParent(rt, false);
            RectTransform badgeRt = badgeGo.GetComponent<RectTransform>();
            badgeRt.anchorMin = new Vector2(1f, 1f);
            badgeRt.anchorMax = new Vector2(1f, 1f);
            badgeRt.pivot = new Vector2(0.5f, 0.5f);
            badgeRt.sizeDelta = new Vector2(24f, 24f);
            badgeRt.anchoredPosition = new Vector2(-4f, -4f);
            Image badgeBg = badgeGo.GetComponent<Image>();
            badgeBg.color = UiChrome.Danger;
            badgeBg.raycastTarget = false;

            GameObject countGo = new GameObject("Count", typeof(RectTransform), typeof(Text));
            countGo.layer = 5;
            countGo.transform.SetParent(badgeRt, false);
            RectTransform countRt = countGo.GetComponent<RectTransform>();
            countRt.anchorMin = Vector2.zero;
            countRt.anchorMax = Vector2.one;
            countRt.offsetMin = Vector2.zero;
            countRt.offsetMax = Vector2.zero;
            _countText = countGo.GetComponent<Text>();
            UiFont.Apply(_countText, 13, FontStyle.Bold, TextAnchor.MiddleCenter, UiChrome.OnAccent);
            _countText.raycastTarget = false;
            _countBadge = badgeGo;
            _countBadge.SetActive(false);
        }
    }
}
