using UnityEngine;
using UnityEngine.InputSystem;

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

            // Above the clock HUD and the reports archive, so the settings panel covers them.
            return HudUi.CreateOverlayCanvas("SettingsHud", CanvasSortingOrder).AddComponent<SettingsHud>();
        }

        private void Awake()
        {
            if (_audioHud == null)
                _audioHud = GetComponentInChildren<AudioSettingsHud>(true);
            if (_audioHud == null)
            {
                RectTransform rt = HudUi.CreateChild("AudioSettingsHud", transform);
                HudUi.StretchFull(rt);
                _audioHud = rt.gameObject.AddComponent<AudioSettingsHud>();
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
