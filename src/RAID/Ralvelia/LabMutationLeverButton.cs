/*
 * Shows a lever button in the lower-right overlay while the lab controller reports CanPullLever,
 * labelled with the assigned victim's role name. A click checks the controller again and refuses
 * when no mutagen is unlocked. It then asks the employee registry to dismiss the victim, and only
 * on success plays a swing, clears the victim and starts the spin. The _pulling flag keeps
 * ForceHide from hiding the lever mid-swing. The swing's completion clears the flag and calls
 * RefreshVisibility, which hides the lever once the spin has made pulling unavailable.
 */
using Landenia;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Ease = RAID.Ralvelia.Tweening.Ease;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Рычаг мутации: виден, пока рычаг можно дёрнуть. Рывок забирает жертву из штата и
    /// запускает барабаны.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LabMutationLeverButton : MonoBehaviour
    {
        private const int OverlaySortingOrder = 115;

        [SerializeField] private LabMutationController _mutation;
        [SerializeField] private LabMutagenUnlockRegistry _mutagenUnlock;
        [SerializeField] private GameManager _gameManager;
        [SerializeField] private EmployeeRegistry _registry;
        /// <summary>
        /// Optional; Notify does nothing when no toast is found.
        /// </summary>
        [SerializeField] private LabResearchToast _toast;

        [Header("Layout")]
        [SerializeField] private Vector2 _size = new Vector2(120f, 220f);
        /// <summary>
        /// Clamped to at least 0.05 seconds when the swing starts.
        /// </summary>
        [SerializeField] private float _pullDuration = 0.35f;

        private RectTransform _root;
        private RectTransform _handle;
        private Button _button;
        private Text _label;
        /// <summary>
        /// True from the start of a swing until its tween completes.
        /// </summary>
        private bool _pulling;

        private bool IsVisible => _root != null && _root.gameObject.activeSelf;

        private void Awake()
        {
            if (_mutation == null)
                _mutation = FindFirstObjectByType<LabMutationController>();
            ResolveData();
        }

        private void OnDestroy()
        {
            // Stops a swing still running on the handle.
            if (_handle != null)
                DOTween.Kill(_handle);
        }

        private void LateUpdate()
        {
            // Catches changes nobody reported, such as the victim leaving the roster.
            if (IsVisible && (_mutation == null || !_mutation.CanPullLever))
                ForceHide();
        }

        /// <summary>Shown only while the lab allows a pull: both flasks filled and nothing running.</summary>
        public void RefreshVisibility()
        {
            if (_mutation == null || !_mutation.CanPullLever)
            {
                ForceHide();
                return;
            }

            EnsureBuilt();
            Employee victim = _mutation.AssignedVictim;
            // Falls back to "жертва" when the victim, its RoleData or its display name is missing.
            string victimName = victim != null && victim.RoleData != null && !string.IsNullOrWhiteSpace(victim.RoleData.DisplayName)
                ? victim.RoleData.DisplayName
                : "жертва";
            _label.text = "ДЁРНУТЬ\n<size=13>(" + victimName + ")</size>";
            _button.interactable = true;
            // Rotation and sibling order are reset only when the lever first appears, so repeated
            // refreshes leave an open lever alone.
            if (!_root.gameObject.activeSelf)
            {
                _root.gameObject.SetActive(true);
                _root.SetAsLastSibling();
                _handle.localRotation = Quaternion.identity;
            }
        }

        public void ForceHide()
        {
            // A pull still swinging finishes first and then hides the lever itself.
            if (_root == null || _pulling)
                return;

            DOTween.Kill(_handle);
            _handle.localRotation = Quaternion.identity;
            _root.gameObject.SetActive(false);
        }

        private void OnPulled()
        {
            // The lab state may have changed since the lever appeared; RefreshVisibility then
            // hides it.
            if (_mutation == null || !_mutation.CanPullLever)
            {
                RefreshVisibility();
                return;
            }

            ResolveData();
            // Nothing is consumed when the reels would have no symbol to show.
            if (_mutagenUnlock != null && _mutagenUnlock.UnlockedCount == 0)
            {
                Notify("Нет открытых мутагенов");
                return;
            }

            Employee victim = _mutation.AssignedVictim;
            // A missing registry or a refused dismissal leaves the victim assigned and the lever
            // usable.
            if (_registry == null || !_registry.Dismiss(victim))
            {
                Notify("Жертву сейчас нельзя забрать");
                return;
            }

            // Disabled so clicks during the swing cannot pull twice.
            _button.interactable = false;
            FmodAudioService.Resolve()?.PlayMutationClick();
            PlayPullAnimation();
            // The victim is gone from the roster from here on, so the flask is emptied before the
            // spin locks editing.
            _mutation.ClearVictim();
            _mutation.BeginSpinAfterVictimConsumed();
        }

        private void PlayPullAnimation()
        {
            DOTween.Kill(_handle);
            _pulling = true;
            // Down and back up; the spin has locked the lab by then, so the lever hides at the end.
            DOTween.To(t =>
            {
                if (_handle != null)
                    _handle.localRotation = Quaternion.Euler(0f, 0f, -70f * Mathf.Sin(t * Mathf.PI));
            }, Mathf.Max(0.05f, _pullDuration), Ease.OutCubic, _handle).OnComplete(() =>
            {
                // _pulling must be cleared first, or the ForceHide reached through
                // RefreshVisibility would return without hiding.
                _pulling = false;
                RefreshVisibility();
            });
        }

        private void ResolveData()
        {
            if (_mutagenUnlock == null)
                _mutagenUnlock = FindFirstObjectByType<LabMutagenUnlockRegistry>();
            if (_gameManager == null)
                _gameManager = FindFirstObjectByType<GameManager>();
            // The GameManager's registry is preferred; a scene search is the fallback.
            if (_registry == null)
                _registry = _gameManager != null && _gameManager.EmployeeRegistry != null
                    ? _gameManager.EmployeeRegistry
                    : FindFirstObjectByType<EmployeeRegistry>();
            if (_toast == null)
                _toast = FindFirstObjectByType<LabResearchToast>();
        }

        private void Notify(string message)
        {
            _toast?.ShowMessage(message);
        }

        // --- UI ---

        private void EnsureBuilt()
        {
            if (_root != null)
                return;

            RectTransform host = LabPanelUi.ResolveHost(this, "MutationLeverCanvas", OverlaySortingOrder);
            _root = LabPanelUi.CreateChild("MutationLever", host);
            _root.anchorMin = new Vector2(1f, 0f);
            _root.anchorMax = new Vector2(1f, 0f);
            _root.pivot = new Vector2(1f, 0f);
            _root.sizeDelta = _size;
            _root.anchoredPosition = new Vector2(-40f, 40f);

            Image bg = _root.gameObject.AddComponent<Image>();
            bg.color = UiChrome.PanelBg;
            _button = _root.gameObject.AddComponent<Button>();
            _button.targetGraphic = bg;
            _button.onClick.AddListener(OnPulled);

            // The handle pivots at its base so the pull swings it like a lever.
            _handle = LabPanelUi.CreateChild("Handle", _root);
            _handle.anchorMin = new Vector2(0.5f, 0f);
            _handle.anchorMax = new Vector2(0.5f, 0f);
            _handle.pivot = new Vector2(0.5f, 0f);
            // The stick is 55% of the lever height; for example 220 gives 121.
            _handle.sizeDelta = new Vector2(14f, _size.y * 0.55f);
            _handle.anchoredPosition = new Vector2(0f, 64f);
            Image stick = _handle.gameObject.AddComponent<Image>();
            stick.color = UiChrome.Badge;
            stick.raycastTarget = false;

            RectTransform knob = LabPanelUi.CreateChild("Knob", _handle);
            knob.anchorMin = new Vector2(0.5f, 1f);
            knob.anchorMax = new Vector2(0.5f, 1f);
            knob.pivot = new Vector2(0.5f, 0.5f);
            knob.sizeDelta = new Vector2(34f, 34f);
            // The knob is centred on the top end of the stick, so it swings with it.
            knob.anchoredPosition = Vector2.zero;
            Image knobImage = knob.gameObject.AddComponent<Image>();
            knobImage.color = UiChrome.Danger;
            knobImage.raycastTarget = false;

            RectTransform labelRt = LabPanelUi.CreateChild("Label", _root);
            labelRt.anchorMin = new Vector2(0f, 0f);
            labelRt.anchorMax = new Vector2(1f, 0f);
            labelRt.pivot = new Vector2(0.5f, 0f);
            labelRt.sizeDelta = new Vector2(-8f, 58f);
            labelRt.anchoredPosition = new Vector2(0f, 4f);
            _label = labelRt.gameObject.AddComponent<Text>();
            UiFont.Apply(_label, 16, FontStyle.Bold, TextAnchor.MiddleCenter, UiChrome.TitleGold);
            _label.raycastTarget = false;

            // Built hidden; RefreshVisibility activates it.
            _root.gameObject.SetActive(false);
        }
    }
}
