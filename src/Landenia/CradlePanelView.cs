/*
 * Shows one production cradle in a panel and lets the player start or stop growing a monster in
 * it. Bind stores the cradle and the production system, shows the panel and fills the dropdown.
 * Update then polls both every frame: it rebuilds the dropdown when the growable list changes,
 * enables the buttons from the system's CanStart and CanStop checks, and writes progress and
 * status. The button handlers pass the cradle and the chosen monster to TryStart or TryStop.
 * Unbind clears both references and hides the panel, so Update does nothing until the next Bind.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Landenia
{
    public class CradlePanelView : MonoBehaviour
    {
        [SerializeField] private TMP_Dropdown _monsterDropdown;
        [SerializeField] private Slider _progressSlider;
        [SerializeField] private TMP_Text _nameText;
        [SerializeField] private TMP_Text _statusText;
        [SerializeField] private Button _growButton;
        [SerializeField] private Button _stopButton;

        /// <summary>
        /// Mirrors the dropdown entries index for index, so the dropdown value maps back to a
        /// MonsterData; Update also compares it with the system's list to detect changes.
        /// </summary>
        private readonly List<MonsterData> _growOptions = new List<MonsterData>();
        /// <summary>
        /// Reused buffer of dropdown entries, cleared and refilled on each rebuild.
        /// </summary>
        private readonly List<TMP_Dropdown.OptionData> _dropdownOptions = new List<TMP_Dropdown.OptionData>();
        private Cradle _currentCradle;
        private ProductionSystem _productionSystem;

        /// <summary>
        /// Listeners are added once here; Bind and Unbind only change which cradle the handlers act
        /// on.
        /// </summary>
        private void Awake()
        {
            _growButton.onClick.AddListener(OnGrowClicked);
            _stopButton.onClick.AddListener(OnStopClicked);
        }

        private void Update()
        {
            // Unbind nulls both references, so an unbound panel skips all per-frame work.
            if (_currentCradle == null || _productionSystem == null)
                return;

            // Rebuilds the dropdown whenever the growable monsters differ from the shown options.
            if (!_productionSystem.GetGrowableMonsters(_currentCradle).SequenceEqual(_growOptions))
                RefreshGrowOptions();

            MonsterData selectedMonster = GetSelectedMonster();
            // Grow is enabled only when the system accepts this cradle with the current choice,
            // which is null when no valid option is selected.
            _growButton.interactable = _productionSystem.CanStart(_currentCradle, selectedMonster);
            _stopButton.interactable = _productionSystem.CanStop(_currentCradle);
            // The monster choice is locked whenever Stop is available.
            _monsterDropdown.interactable = !_productionSystem.CanStop(_currentCradle);

            // Progress is shown as a fraction of the selected monster's GrowthDuration: Progress
            // 30 with GrowthDuration 120 gives 0.25. An idle cradle shows 0 without reading
            // SelectedMonster.
            _progressSlider.value = _currentCradle.IsIdle
                ? 0f
                : (float)(_currentCradle.Progress / _currentCradle.SelectedMonster.GrowthDuration);

            // The state checks run in a fixed order (idle, stopped, ready, growing) and the first
            // match wins; if none matches, the previous text stays.
            if (_currentCradle.IsIdle)
            {
                _statusText.text = "Простаивает";
                return;
            }

            if (_currentCradle.IsStopped)
            {
                // The percent reuses the slider value just set, so 0.25 prints as 25 with F0
                // formatting.
                _statusText.text = $"{_currentCradle.SelectedMonster.DisplayName} - остановлено: {_progressSlider.value * 100f:F0}%";
                return;
            }

            if (_currentCradle.IsReady)
            {
                _statusText.text = "Готов - ждет место на складе";
                return;
            }

            if (_currentCradle.IsGrowing)
                _statusText.text = $"{_currentCradle.SelectedMonster.DisplayName} растет: {_progressSlider.value * 100f:F0}%";
        }

        public void Bind(Cradle cradle, ProductionSystem productionSystem)
        {
            _currentCradle = cradle;
            _productionSystem = productionSystem;
            gameObject.SetActive(true);
            // The dropdown is filled here so the cradle's current monster is selected before the
            // first Update runs.
            RefreshGrowOptions();

            _nameText.text = cradle.Data.DisplayName;
        }

        public void Unbind()
        {
            // Hide closes an open dropdown list so it does not stay on screen after the panel is
            // deactivated.
            if (_monsterDropdown != null)
            {
                _monsterDropdown.Hide();
                _monsterDropdown.ClearOptions();
            }
            _currentCradle = null;
            _productionSystem = null;
            _growOptions.Clear();
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Rebuilds _growOptions and the dropdown together so their indices stay aligned, then
        /// selects the cradle's current monster if it is in the new list.
        /// </summary>
        private void RefreshGrowOptions()
        {
            _growOptions.Clear();
            _dropdownOptions.Clear();
            // Everything is cleared first, so an unbound panel ends up with an empty dropdown.
            _monsterDropdown.ClearOptions();

            if (_productionSystem == null || _currentCradle == null)
                return;

            List<MonsterData> monsters = _productionSystem.GetGrowableMonsters(_currentCradle);
            for (int i = 0; i < monsters.Count; i++)
            {
                MonsterData monster = monsters[i];
                _growOptions.Add(monster);
                _dropdownOptions.Add(new TMP_Dropdown.OptionData(monster.DisplayName, monster.Icon, Color.white));
            }
            _monsterDropdown.AddOptions(_dropdownOptions);

            // With no selected monster, or one that is no longer growable, the dropdown index is
            // left as it stands.
            if (_currentCradle.SelectedMonster == null)
                return;

            int selectedIndex = _growOptions.IndexOf(_currentCradle.SelectedMonster);
            if (selectedIndex < 0)
                return;

            _monsterDropdown.value = selectedIndex;
            // Updates the caption to match the value that was set from code.
            _monsterDropdown.RefreshShownValue();
        }

        private void OnGrowClicked()
        {
            if (_productionSystem == null)
                return;

            // The result is not used here; the next Update reads the cradle again and shows its
            // new state.
            _productionSystem.TryStart(_currentCradle, GetSelectedMonster());
        }

        private void OnStopClicked()
        {
            if (_productionSystem == null)
                return;

            _productionSystem.TryStop(_currentCradle);
        }

        /// <summary>
        /// Returns null when the list is empty or the dropdown index is outside it, for example
        /// value 3 with only 2 options.
        /// </summary>
        private MonsterData GetSelectedMonster()
        {
            if (_growOptions.Count <= 0)
                return null;

            if (_monsterDropdown.value < 0 || _monsterDropdown.value >= _growOptions.Count)
                return null;

            return _growOptions[_monsterDropdown.value];
        }
    }
}
