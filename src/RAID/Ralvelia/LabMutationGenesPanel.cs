/*
 * Builds and updates an overlay panel for one monster, with one text row per mutagen in the
 * config. Each row reads locked (with its prestige cost), no mutation, not researched, or
 * researched together with the resulting monster. Refresh is the entry point: it finds missing
 * scene references, subscribes to the research and unlock events, builds the panel once and grows
 * the row list as needed. While the panel is visible, those events run Refresh again for the
 * stored monster. LateUpdate hides the panel whenever the lab UI is not active.
 */
using System.Collections.Generic;
using Landenia;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Панель мутаций выбранного вида: по каждому мутагену конфига — изучено (и во что),
    /// не изучено, закрыт или у вида такой мутации нет.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LabMutationGenesPanel : MonoBehaviour
    {
        /// <summary>
        /// Sorting order for the canvas that LabPanelUi.ResolveHost returns; the slots machine uses
        /// the same value and the lever uses 115.
        /// </summary>
        private const int OverlaySortingOrder = 110;

        /// <summary>
        /// Any of these may be left unassigned. Awake and ResolveData fill them from the scene, and
        /// the config falls back to the unlock registry's Config.
        /// </summary>
        [SerializeField] private LabMutationController _mutation;
        [SerializeField] private LabMutationCatalog _catalog;
        [SerializeField] private LabMutationResearchRegistry _research;
        [SerializeField] private LabMutagenUnlockRegistry _mutagenUnlock;
        [SerializeField] private LabMutationConfig _config;

        [Header("Layout")]
        [SerializeField] private float _panelWidth = 360f;
        [SerializeField] private float _rowHeight = 30f;

        private RectTransform _panel;
        private Text _title;
        /// <summary>
        /// Rows are reused across refreshes and only grow in number; rows beyond the current
        /// mutagen count are deactivated, not destroyed.
        /// </summary>
        private readonly List<Text> _rows = new List<Text>();
        /// <summary>
        /// The monster last passed to Refresh, kept so the event handlers can redraw it.
        /// </summary>
        private MonsterData _monster;
        /// <summary>
        /// The registries the handlers are attached to. Subscribe compares them with the current
        /// fields, so a handler is never added twice and moves if a reference changes.
        /// </summary>
        private LabMutationResearchRegistry _subscribedResearch;
        private LabMutagenUnlockRegistry _subscribedUnlock;

        private bool IsShown => _panel != null && _panel.gameObject.activeSelf;

        private void Awake()
        {
            if (_mutation == null)
                _mutation = FindFirstObjectByType<LabMutationController>();
        }

        private void OnEnable()
        {
            ResolveData();
            Subscribe();
        }

        private void OnDisable()
        {
            Unsubscribe();
        }

        private void LateUpdate()
        {
            // A missing controller counts as a closed lab. This covers the case where Refresh
            // skipped its lab check because _mutation was null. _monster is kept, but only a new
            // Refresh shows the panel again.
            if (IsShown && (_mutation == null || !_mutation.IsLabUiActive))
                _panel.gameObject.SetActive(false);
        }

        /// <summary>Null hides the panel; it also stays hidden while the lab screen is closed.</summary>
        public void Refresh(MonsterData monster)
        {
            _monster = monster;
            // A null monster or a closed lab hides the panel. The stored monster is still updated,
            // so the event handlers redraw the latest request.
            if (monster == null || (_mutation != null && !_mutation.IsLabUiActive))
            {
                if (_panel != null)
                    _panel.gameObject.SetActive(false);
                return;
            }

            // Repeated here so references and subscriptions exist even if Refresh runs before
            // OnEnable has found them; Subscribe does nothing when it is already attached to the
            // same registries.
            ResolveData();
            Subscribe();
            EnsureBuilt();

            string monsterName = string.IsNullOrWhiteSpace(monster.DisplayName) ? monster.name : monster.DisplayName;
            _title.text = "МУТАЦИИ: " + monsterName;

            LabMutationConfig.MutagenDef[] defs = _config != null ? _config.Mutagens : null;
            int count = defs != null ? defs.Length : 0;
            // Example: 7 rows left from an earlier, larger config and 5 mutagens now gives rows
            // 0–4 filled and rows 5–6 hidden.
            EnsureRowCount(count);
            for (int i = 0; i < _rows.Count; i++)
            {
                bool used = i < count;
                _rows[i].gameObject.SetActive(used);
                if (used)
                    _rows[i].text = DescribeMutagen(monster, defs[i]);
            }

            // The height is 52 for the title band, one row height per mutagen, and 10 of bottom
            // padding. Example: 5 mutagens at 30 gives 52 + 150 + 10 = 212.
            _panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 52f + count * _rowHeight + 10f);
            _panel.gameObject.SetActive(true);
        }

        private string DescribeMutagen(MonsterData monster, LabMutationConfig.MutagenDef def)
        {
            string name = _config.GetDisplayName(def.Id);
            // Without an unlock registry, the config's UnlockedAtStart flag decides.
            bool unlocked = _mutagenUnlock != null ? _mutagenUnlock.IsUnlocked(def.Id) : def.UnlockedAtStart;
            if (!unlocked)
            {
                // A negative cost is clamped to 0 and shown without a price.
                int cost = Mathf.Max(0, def.UnlockPrestigeCost);
                return cost > 0 ? $"{name}: закрыт ({cost} ОП)" : $"{name}: закрыт";
            }

            // The lock check comes first. A missing catalog makes every unlocked mutagen read as
            // having no mutation.
            if (_catalog == null || !_catalog.TryGetResult(monster, def.Id, out MonsterData result))
                return $"{name}: нет мутации";

            // Without a research registry, every existing mutation reads as not researched.
            if (_research != null && _research.IsResearched(monster, def.Id))
            {
                string resultName = string.IsNullOrWhiteSpace(result.DisplayName) ? result.name : result.DisplayName;
                return $"<color=#3A6B42>✓</color> {name} → {resultName}";
            }

            return $"{name}: не изучено";
        }

        private void OnResearched(MonsterData baseMonster, MutagenId mutagen)
        {
            // Research on some other monster does not change this panel, so it is ignored.
            if (IsShown && baseMonster == _monster)
                Refresh(_monster);
        }

        private void OnMutagenUnlocked(MutagenId mutagen)
        {
            // Any unlock can change a row, so the panel is redrawn whatever the mutagen.
            if (IsShown)
                Refresh(_monster);
        }

        private void Subscribe()
        {
            if (_research != null && _subscribedResearch != _research)
            {
                if (_subscribedResearch != null)
                    _subscribedResearch.Researched -= OnResearched;
                _research.Researched += OnResearched;
                _subscribedResearch = _research;
            }

            if (_mutagenUnlock != null && _subscribedUnlock != _mutagenUnlock)
            {
                if (_subscribedUnlock != null)
                    _subscribedUnlock.Unlocked -= OnMutagenUnlocked;
                _mutagenUnlock.Unlocked += OnMutagenUnlocked;
                _subscribedUnlock = _mutagenUnlock;
            }
        }

        private void Unsubscribe()
        {
            if (_subscribedResearch != null)
                _subscribedResearch.Researched -= OnResearched;
            if (_subscribedUnlock != null)
                _subscribedUnlock.Unlocked -= OnMutagenUnlocked;
            // Clearing these lets the next Subscribe attach again after the component is
            // re-enabled.
            _subscribedResearch = null;
            _subscribedUnlock = null;
        }

        private void ResolveData()
        {
            if (_catalog == null)
                _catalog = FindFirstObjectByType<LabMutationCatalog>();
            if (_research == null)
                _research = FindFirstObjectByType<LabMutationResearchRegistry>();
            if (_mutagenUnlock == null)
                _mutagenUnlock = FindFirstObjectByType<LabMutagenUnlockRegistry>();
            // The config is taken from the unlock registry only when none is assigned.
            if (_config == null && _mutagenUnlock != null)
                _config = _mutagenUnlock.Config;
        }

        // --- UI ---

        private void EnsureBuilt()
        {
            if (_panel != null)
                return;

            RectTransform host = LabPanelUi.ResolveHost(this, "MutationGenesCanvas", OverlaySortingOrder);
            _panel = LabPanelUi.CreateChild("MutationGenesPanel", host);
            _panel.anchorMin = new Vector2(0.5f, 1f);
            _panel.anchorMax = new Vector2(0.5f, 1f);
            _panel.pivot = new Vector2(0.5f, 1f);
            // The starting height of 200 is replaced by the computed height on every Refresh.
            _panel.sizeDelta = new Vector2(_panelWidth, 200f);
            _panel.anchoredPosition = new Vector2(0f, -24f);
            Image bg = _panel.gameObject.AddComponent<Image>();
            bg.color = UiChrome.PanelBg;
            // Information only: clicks pass through to the flasks and the lab.
            bg.raycastTarget = false;

            _title = LabPanelUi.CreateText(_panel, "Title", string.Empty, 17, FontStyle.Bold,
                TextAnchor.MiddleCenter, UiChrome.TitleGold);
            RectTransform titleRt = _title.rectTransform;
            titleRt.anchorMin = new Vector2(0f, 1f);
            titleRt.anchorMax = new Vector2(1f, 1f);
            titleRt.pivot = new Vector2(0.5f, 1f);
            titleRt.sizeDelta = new Vector2(-24f, 44f);
            titleRt.anchoredPosition = new Vector2(0f, -4f);
            // Built hidden; Refresh activates the panel once rows are filled.
            _panel.gameObject.SetActive(false);
        }

        private void EnsureRowCount(int count)
        {
            while (_rows.Count < count)
            {
                int index = _rows.Count;
                Text row = LabPanelUi.CreateText(_panel, "Mutagen" + (index + 1), string.Empty, 15, FontStyle.Normal,
                    TextAnchor.MiddleLeft, UiChrome.OnAccent);
                RectTransform rt = row.rectTransform;
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.sizeDelta = new Vector2(-32f, _rowHeight);
                // Row i sits just below the title band. Example: with a row height of 30, index 2
                // is placed at -52 - 60 = -112. The row height is read when each row is created.
                rt.anchoredPosition = new Vector2(0f, -52f - index * _rowHeight);
                _rows.Add(row);
            }
        }
    }
}
