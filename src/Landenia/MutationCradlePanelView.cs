/*
 * Shows one mutation cradle and lets the player pick a mutant and a quantity, then start, stop or
 * cancel irradiation. Bind stores the cradle and the mutation system, shows the panel, fills the
 * mutant dropdown and loads the quantity from the cradle's request. Update then polls every frame:
 * it rebuilds the dropdown when GetMutants changes, enables each button from the system's checks,
 * and writes the averaged progress and a status line. Every serialized widget is null-checked
 * before use, so any of them can be left unassigned. The quantity is kept between 1 and the
 * MaxQuantity in the cradle's data.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Landenia
{
    public class MutationCradlePanelView : MonoBehaviour
    {
        [SerializeField] private TMP_Dropdown _mutantDropdown;
        [SerializeField] private TMP_Text _quantityText;
        [SerializeField] private Button _quantityMinusButton;
        [SerializeField] private Button _quantityPlusButton;
        [SerializeField] private Slider _progressSlider;
        [SerializeField] private TMP_Text _nameText;
        [SerializeField] private TMP_Text _statusText;
        [SerializeField] private Button _irradiateButton;
        [SerializeField] private Button _stopButton;
        [SerializeField] private Button _cancelButton;

        /// <summary>
        /// Non-null mutants in dropdown order, so a dropdown index maps straight to a MonsterData.
        /// </summary>
        private readonly List<MonsterData> _mutants = new List<MonsterData>();
        private MutationCradle _cradle;
        private MutationProductionSystem _system;
        /// <summary>
        /// Quantity chosen with the plus and minus buttons; RefreshQuantity and SetQuantity keep it
        /// within 1..MaxQuantity.
        /// </summary>
        private int _quantity = 1;

        /// <summary>
        /// Each button is wired only if it is assigned in the inspector.
        /// </summary>
        private void Awake()
        {
            if (_irradiateButton != null)
                _irradiateButton.onClick.AddListener(OnIrradiateClicked);

            if (_stopButton != null)
                _stopButton.onClick.AddListener(OnStopClicked);

            if (_cancelButton != null)
                _cancelButton.onClick.AddListener(OnCancelClicked);

            if (_quantityMinusButton != null)
                _quantityMinusButton.onClick.AddListener(OnQuantityMinusClicked);

            if (_quantityPlusButton != null)
                _quantityPlusButton.onClick.AddListener(OnQuantityPlusClicked);
        }

        private void Update()
        {
            if (_cradle == null || _system == null)
                return;

            // As in the growth panel, the dropdown is rebuilt whenever the list of mutants
            // differs from the shown options.
            if (!_system.GetMutants(_cradle).SequenceEqual(_mutants))
                RefreshMutants();

            // GetQuantity clamps again here, so a MaxQuantity that has dropped since the last
            // click is respected in the CanStart check.
            MonsterData selectedMutant = GetSelectedMutant();
            int quantity = GetQuantity();
            if (_irradiateButton != null)
                _irradiateButton.interactable = _system.CanStart(_cradle, selectedMutant, quantity);

            if (_stopButton != null)
                _stopButton.interactable = _system.CanStop(_cradle);

            if (_cancelButton != null)
                _cancelButton.interactable = _system.CanCancel(_cradle);

            // Mutant and quantity are editable only while idle; minus is disabled at 1 and plus at
            // GetMaxQuantity.
            bool isIdle = _cradle.IsIdle;
            if (_mutantDropdown != null)
                _mutantDropdown.interactable = isIdle;

            if (_quantityMinusButton != null)
                _quantityMinusButton.interactable = isIdle && _quantity > 1;

            if (_quantityPlusButton != null)
                _quantityPlusButton.interactable = isIdle && _quantity < GetMaxQuantity();

            // AverageProgress01 is used as the slider value directly; BuildStatus multiplies the
            // same value by 100 for the percent.
            if (_progressSlider != null)
                _progressSlider.value = (float)_cradle.AverageProgress01;

            if (_statusText != null)
                _statusText.text = BuildStatus();
        }

        public void Bind(MutationCradle cradle, MutationProductionSystem system)
        {
            _cradle = cradle;
            _system = system;
            gameObject.SetActive(true);

            if (_nameText != null)
                _nameText.text = cradle?.Data != null ? cradle.Data.DisplayName : string.Empty;

            RefreshMutants();
            // The quantity is taken from the cradle's RequestedCount, so a panel reopened on an
            // active request shows the amount that was asked for.
            RefreshQuantity();
        }

        public void Unbind()
        {
            if (_mutantDropdown != null)
            {
                _mutantDropdown.Hide();
                _mutantDropdown.ClearOptions();
            }

            _cradle = null;
            _system = null;
            _mutants.Clear();
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Rebuilds _mutants and the dropdown options together and skips null entries, so every
        /// dropdown index points at a real mutant.
        /// </summary>
        private void RefreshMutants()
        {
            _mutants.Clear();

            if (_mutantDropdown != null)
                _mutantDropdown.ClearOptions();

            if (_system == null || _cradle == null)
                return;

            List<MonsterData> availableMutants = _system.GetMutants(_cradle);
            List<string> options = new List<string>();
            for (int i = 0; i < availableMutants.Count; i++)
            {
                MonsterData mutant = availableMutants[i];
                if (mutant == null)
                    continue;

                _mutants.Add(mutant);
                // A blank DisplayName falls back to the object's name, so no option is shown
                // empty.
                options.Add(string.IsNullOrWhiteSpace(mutant.DisplayName) ? mutant.name : mutant.DisplayName);
            }

            // Without a dropdown _mutants is still filled, but GetSelectedMutant returns null.
            if (_mutantDropdown == null)
                return;

            _mutantDropdown.AddOptions(options);
            if (_cradle.SelectedMutant == null)
                return;

            // The cradle's current mutant is preselected only when it is still in the list.
            int selectedIndex = _mutants.IndexOf(_cradle.SelectedMutant);
            if (selectedIndex < 0)
                return;

            _mutantDropdown.value = selectedIndex;
            _mutantDropdown.RefreshShownValue();
        }

        /// <summary>
        /// Starts from RequestedCount, or from 1 when the count is zero or no cradle is bound, then
        /// clamps: RequestedCount 7 with MaxQuantity 5 shows 5.
        /// </summary>
        private void RefreshQuantity()
        {
            int selectedQuantity = _cradle != null && _cradle.RequestedCount > 0
                ? _cradle.RequestedCount
                : 1;
            _quantity = Mathf.Clamp(selectedQuantity, 1, GetMaxQuantity());

            if (_quantityText != null)
                _quantityText.text = _quantity.ToString();
        }

        private void OnQuantityMinusClicked()
        {
            SetQuantity(_quantity - 1);
        }

        private void OnQuantityPlusClicked()
        {
            SetQuantity(_quantity + 1);
        }

        /// <summary>
        /// Clamping makes repeated plus clicks stop at the maximum and minus clicks stop at 1, even
        /// if the button has not been disabled yet this frame.
        /// </summary>
        private void SetQuantity(int quantity)
        {
            _quantity = Mathf.Clamp(quantity, 1, GetMaxQuantity());
            if (_quantityText != null)
                _quantityText.text = _quantity.ToString();
        }

        private void OnIrradiateClicked()
        {
            if (_system == null)
                return;

            // Starting uses the same mutant and clamped quantity that Update checked with
            // CanStart.
            _system.TryStart(_cradle, GetSelectedMutant(), GetQuantity());
        }

        private void OnStopClicked()
        {
            _system?.TryStop(_cradle);
        }

        private void OnCancelClicked()
        {
            _system?.TryCancel(_cradle);
        }

        /// <summary>
        /// Returns null when there are no mutants, no dropdown, or a dropdown index out of range.
        /// </summary>
        private MonsterData GetSelectedMutant()
        {
            if (_mutants.Count <= 0 || _mutantDropdown == null)
                return null;

            int selectedIndex = _mutantDropdown.value;
            if (selectedIndex < 0 || selectedIndex >= _mutants.Count)
                return null;

            return _mutants[selectedIndex];
        }

        private int GetQuantity()
        {
            return Mathf.Clamp(_quantity, 1, GetMaxQuantity());
        }

        /// <summary>
        /// Without a bound cradle or its data the maximum is 1, which pins the quantity at 1.
        /// </summary>
        private int GetMaxQuantity()
        {
            return _cradle?.Data != null ? _cradle.Data.MaxQuantity : 1;
        }

        /// <summary>
        /// Builds the status from the first matching case: idle, stopped, ready and waiting for
        /// storage space, waiting for the first delivery, delivering, or plain irradiation.
        /// </summary>
        private string BuildStatus()
        {
            if (_cradle == null)
                return string.Empty;

            if (_cradle.IsIdle)
            {
                // While idle, a non-empty reason from the system explains why the current mutant
                // and quantity cannot start; otherwise the idle text is shown.
                string startBlockReason = _system.GetStartBlockReason(_cradle, GetSelectedMutant(), GetQuantity());
                return string.IsNullOrEmpty(startBlockReason) ? "Простаивает" : startBlockReason;
            }

            int delivered = _cradle.DeliveredCount;
            int requested = _cradle.RequestedCount;
            // An AverageProgress01 of 0.456 gives 46 after rounding.
            int progressPercent = Mathf.RoundToInt((float)_cradle.AverageProgress01 * 100f);

            if (_cradle.IsStopped)
                return requested > 0
                    ? $"Остановлено: {delivered}/{requested}, {progressPercent}%"
                    : "Остановлено";

            if (_cradle.HasReadyUnit && _cradle.RemainingToDeliver <= 0)
                return "Готов — ждёт место на складе";

            // Units are still owed but none has been delivered yet, so the cradle is waiting for
            // its first delivery from storage.
            if (_cradle.RemainingToDeliver > 0 && delivered <= 0)
                return "Ждём доставку со склада";

            if (_cradle.RemainingToDeliver > 0)
                return $"Доставка {delivered}/{requested}, облучение {progressPercent}%";

            return $"Облучение {progressPercent}%";
        }
    }
}
