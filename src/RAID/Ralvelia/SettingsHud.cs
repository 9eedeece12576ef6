using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Холст внутриигровых настроек: держит AudioSettingsHud (кнопка и панель настроек) и диалог
    /// имени сохранения. Escape, не занятый другой панелью, открывает и закрывает настройки.
    /// FmodAudioService создаёт его в каждой сцене, кроме главного меню.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SettingsHud : MonoBehaviour
    {
        private const int UiLayer = 5;
        private const int CanvasSortingOrder = 60;

        [SerializeField] private AudioSettingsHud _audioHud;
        [SerializeField] private SaveNameDialog _saveDialog;

        internal SaveNameDialog SaveDialog
        {
            get
            {
                // The dialog is created lazily as the last child, so it draws above the panel.
                if (_saveDialog == null)
                    _saveDialog = SaveNameDialog.EnsureOn(transform);
                return _saveDialog;
            }
        }

        public static SettingsHud EnsureOnScene()
        {
            SettingsHud existing = FindFirstObjectByType<SettingsHud>(FindObjectsInactive.Include);
            if (existing != null)
                return existing;

            var go = new GameObject("SettingsHud", typeof(RectTransform), typeof(Canvas),
                typeof(CanvasScaler), typeof(GraphicRaycaster)) { layer = UiLayer };
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Above the clock HUD and the reports archive, so the settings panel covers them.
            canvas.sortingOrder = CanvasSortingOrder;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            return go.AddComponent<SettingsHud>();
        }

        private void Awake()
        {
            if (_audioHud == null)
                _audioHud = GetComponentInChildren<AudioSettingsHud>(true);
            if (_audioHud == null)
            {
                var go = new GameObject("AudioSettingsHud", typeof(RectTransform)) { layer = UiLayer };
                go.transform.SetParent(transform, false);
                var rt = go.GetComponent<RectTransform>();
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                _audioHud = go.AddComponent<AudioSettingsHud>();
            }
        }

        private void Update()
        {
            if (Keyboard.current == null || !Keyboard.current.escapeKey.wasPressedThisFrame)
                return;
            // UiExclusiveHub runs earlier in the frame; a press it used to close a panel is
            // left alone here.
            if (UiExclusiveHub.WasEscapeConsumedThisFrame)
                return;

            if (_saveDialog != null && _saveDialog.IsVisible)
            {
                _saveDialog.Hide(cancelled: true);
                return;
            }

            _audioHud?.TogglePanel();
        }
    }
}
