/*
 * Builds a full-screen overlay loading screen in code on first use, then shows it, moves its
 * progress bar and hides it. EnsureSetup creates the canvas, the dark root, the status text and
 * the bar once, and _root marks that it has run. Show and SetProgress call it themselves, so
 * callers need no setup order, while Hide does nothing before setup. The root starts inactive, so
 * nothing is visible until Show.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Экран загрузки поверх всего: затемнение, строка статуса и полоса прогресса.
    /// Строит свой Canvas сам, потому что живёт в DontDestroyOnLoad-объекте SceneLoadingService.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LoadingScreenView : MonoBehaviour
    {
        /// <summary>
        /// Overlay canvases with a higher sortingOrder draw on top, so this keeps the screen above
        /// overlay canvases with a lower order.
        /// </summary>
        [SerializeField] private int _sortingOrder = 5000;

        private GameObject _root;
        private Text _statusText;
        private RectTransform _progressFill;

        public void EnsureSetup()
        {
            // _root doubles as the "already built" flag; without it every call would stack another
            // Root hierarchy.
            if (_root != null)
                return;

            // An existing Canvas is reused, but its mode and order are overwritten below.
            var canvas = gameObject.GetComponent<Canvas>();
            if (canvas == null)
                canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = _sortingOrder;
            // A scaler that is already present keeps its own settings.
            if (GetComponent<CanvasScaler>() == null)
            {
                var scaler = gameObject.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
            }

            _root = CreateRect("Root", transform, Vector2.zero, Vector2.one).gameObject;
            _root.AddComponent<Image>().color = new Color(0.03f, 0.02f, 0.02f, 1f);

            RectTransform status = CreateRect("Status", _root.transform, new Vector2(0.2f, 0.16f), new Vector2(0.8f, 0.24f));
            _statusText = status.gameObject.AddComponent<Text>();
            UiFont.Apply(_statusText, 30, FontStyle.Normal, TextAnchor.MiddleCenter, MenuUiTheme.LabelWhite);

            RectTransform bar = CreateRect("ProgressBar", _root.transform, new Vector2(0.25f, 0.1f), new Vector2(0.75f, 0.12f));
            bar.gameObject.AddComponent<Image>().color = MenuUiTheme.BorderSubtle;
            // The fill starts with zero width: both x anchors are 0. SetProgress widens
            // anchorMax.x, so 0.4 fills the left 40% of the bar.
            _progressFill = CreateRect("Fill", bar, Vector2.zero, new Vector2(0f, 1f));
            _progressFill.gameObject.AddComponent<Image>().color = MenuUiTheme.AccentGold;

            // Built hidden, so setup alone never shows the screen.
            _root.SetActive(false);
        }

        public void Show(string status)
        {
            EnsureSetup();
            _statusText.text = status ?? string.Empty;
            // Resetting here stops the previous run's bar from showing for a frame.
            SetProgress(0f);
            _root.SetActive(true);
        }

        public void SetProgress(float progress)
        {
            EnsureSetup();
            // Out-of-range input is clamped: 1.3 gives a full bar and -0.2 an empty one.
            _progressFill.anchorMax = new Vector2(Mathf.Clamp01(progress), 1f);
        }

        public void Hide()
        {
            // Before any setup there is nothing to hide, and nothing gets built.
            if (_root != null)
                _root.SetActive(false);
        }

        private static RectTransform CreateRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax)
        {
            // Created with a RectTransform so the cast below is valid.
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = 5; // UI
            var rt = (RectTransform)go.transform;
            // Passing false keeps the local values, so the anchors set next are relative to the
            // parent.
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            // Zero offsets make the rect exactly fill its anchor area, so every size here is a
            // fraction of the parent.
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return rt;
        }
    }
}
