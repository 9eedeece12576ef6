using Landenia;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Холст внутриигровых настроек: держит AudioSettingsHud (кнопка и панель настроек) и диалог
    /// имени сохранения. Escape, не занятый другой панелью, размещением, назначением или
    /// лабораторией, открывает и закрывает настройки. FmodAudioService создаёт его в каждой сцене,
    /// кроме главного меню, если сцена его не держит.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-100)]
    public sealed class SettingsHud : MonoBehaviour
    {
        private const int CanvasSortingOrder = 60;

        [SerializeField] private AudioSettingsHud _audioHud;
        [SerializeField] private SaveNameDialog _saveDialog;

        private bool _escapeTakenByMode;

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
            // Runs before the placement, the assignment mode and the labs act on this frame's
            // press, so it sees whether one of them takes it.
            _escapeTakenByMode = IsEscapePressed() && IsEscapeTakenByMode();
        }

        private void LateUpdate()
        {
            if (!IsEscapePressed())
                return;
            // A press that a mode used, or that UiExclusiveHub used to close a panel, is left
            // alone here.
            if (_escapeTakenByMode || UiExclusiveHub.WasEscapeConsumedThisFrame)
                return;

            if (_saveDialog != null && _saveDialog.IsVisible)
            {
                _saveDialog.Hide(cancelled: true);
                return;
            }

            _audioHud?.TogglePanel();
        }

        private static bool IsEscapePressed() =>
            Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame;

        private static bool IsEscapeTakenByMode()
        {
            PlacementController placement = FindFirstObjectByType<PlacementController>();
            EmployeeAssignmentModeController assignment = FindFirstObjectByType<EmployeeAssignmentModeController>();
            LabSelectionController lab = FindFirstObjectByType<LabSelectionController>();
            LabMutationController mutationLab = FindFirstObjectByType<LabMutationController>();
            return (placement != null && placement.IsPlacementActive)
                || (assignment != null && assignment.IsActive)
                || (lab != null && lab.IsLabUiActive)
                || (mutationLab != null && mutationLab.IsLabUiActive);
        }
    }
}
