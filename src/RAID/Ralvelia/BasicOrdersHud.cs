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

        [Header("Options")]
        [Tooltip("Если кнопка не привязана — создать её в коде.")]
        [SerializeField] private bool _buildIfMissing = true;

        private void Awake()
        {
            // The panel starts hidden and may sit on an inactive object, so inactive ones are
            // searched too.
            if (_panel == null)
            {
                _panel = FindFirstObjectByType<BasicOrdersPanel>(FindObjectsInactive.Include);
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
            RectTransform root = GetComponent<RectTransform>();
            if (root == null)
            {
                root = gameObject.AddComponent<RectTransform>();
            }

            GameObject go = new GameObject("SalesButton", typeof(RectTransform), typeof(Image), typeof(Button));
            go.layer = 5;
            go.transform.SetParent(root, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            // Bottom-left corner, inside the 60 px HUD strip at the bottom of the screen.
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(0f, 0f);
            rt.pivot = new Vector2(0f, 0f);
            rt.sizeDelta = new Vector2(160f, 44f);
            rt.anchoredPosition = new Vector2(24f, 10f);

            Image bg = go.GetComponent<Image>();
            bg.color = UiChrome.SalesBlue;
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
            UiFont.Apply(label, 15, FontStyle.Bold, TextAnchor.MiddleCenter, UiChrome.OnAccent);
            label.text = "ПРОДАЖИ";
            label.raycastTarget = false;
        }
    }
}
