using System.Collections.Generic;
using Landenia;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Ease = RAID.Ralvelia.Tweening.Ease;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Список базовых видов для колбы мутации: открытые виды из <see cref="LabMutationCatalog"/> и
    /// сколько мутаций у каждого уже изучено.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LabMutationMonsterListController : MonoBehaviour
    {
        private const int OverlaySortingOrder = 120;

        [SerializeField] private LabMutationController _mutation;
        [SerializeField] private LabInteractionController _interaction;
        [SerializeField] private LabMutationCatalog _catalog;
        [SerializeField] private LabMutationResearchRegistry _research;
        [SerializeField] private LabMonsterUnlockRegistry _unlockRegistry;

        [Header("Layout")]
        [SerializeField] private float _panelWidth = 380f;
        [SerializeField] private float _rowHeight = 48f;
        [SerializeField] private float _maxListHeight = 460f;
        [SerializeField] private float _fadeDuration = 0.18f;

        private RectTransform _panel;
        private RectTransform _content;
        private CanvasGroup _group;
        private Text _title;
        private ColbSelectable _target;
        private readonly List<MonsterData> _monsters = new List<MonsterData>();
        private readonly List<MutagenId> _mutagenBuffer = new List<MutagenId>(5);

        public bool IsVisible => _panel != null && _panel.gameObject.activeSelf;

        private void Awake()
        {
            if (_mutation is null)
                _mutation = FindFirstObjectByType<LabMutationController>();
            if (_interaction is null)
                _interaction = FindFirstObjectByType<LabInteractionController>();
            ResolveData();
        }

        private void OnDisable()
        {
            ForceHide();
        }

        private void OnDestroy()
        {
            if (_group != null)
                DOTween.Kill(_group);
        }

        private void LateUpdate()
        {
            if (IsVisible && (_mutation == null || !_mutation.IsLabUiActive || _mutation.IsEditLocked))
                ForceHide();
        }

        public void ShowFor(ColbSelectable colb)
        {
            if (colb == null)
                return;
            ResolveData();
            if (_mutation != null && (!_mutation.IsLabUiActive || _mutation.IsEditLocked))
                return;

            EnsureBuilt();
            _target = colb;
            _title.text = "ВЫБЕРИ МОНСТРА ДЛЯ МУТАЦИИ";
            Rebuild();

            DOTween.Kill(_group);
            _panel.gameObject.SetActive(true);
            _panel.SetAsLastSibling();
            _group.interactable = true;
            _group.blocksRaycasts = true;
            _group.alpha = 0f;
            DOTween.To(t => _group.alpha = t, Mathf.Max(0.01f, _fadeDuration), Ease.OutCubic, _group);
        }

        /// <summary>Мгновенно, без анимации.</summary>
        public void ForceHide()
        {
            _target = null;
            if (_panel == null || !_panel.gameObject.activeSelf)
                return;

            DOTween.Kill(_group);
            _group.alpha = 0f;
            _group.interactable = false;
            _group.blocksRaycasts = false;
            _panel.gameObject.SetActive(false);
        }

        public bool TryHandleBack()
        {
            if (!IsVisible)
                return false;

            ForceHide();
            _interaction?.ClearCurrentSelection();
            LabInteractionController.ForceClearAllColbOutlines();
            return true;
        }

        private void OnMonsterClicked(MonsterData monster)
        {
            ColbSelectable colb = _target;
            if (colb == null || monster == null)
                return;
            // The lock is checked before the flask changes, since OnMonsterPicked alone would
            // refuse only after the flask was already filled.
            if (_mutation != null && _mutation.IsEditLocked)
            {
                ForceHide();
                return;
            }

            colb.AssignMonster(monster);
            ForceHide();
            _interaction?.ClearCurrentSelection();
            _mutation?.OnMonsterPicked(monster);
        }

        private void OnClearClicked()
        {
            ColbSelectable colb = _target;
            if (colb == null || (_mutation != null && _mutation.IsEditLocked))
                return;

            colb.ClearMonster();
            ForceHide();
            _interaction?.ClearCurrentSelection();
            _mutation?.NotifyAssignmentsChanged();
        }

        private void Rebuild()
        {
            // Destroy is deferred to the end of the frame, so rows are placed by their own index
            // rather than by the child count.
            for (int i = _content.childCount - 1; i >= 0; i--)
                Destroy(_content.GetChild(i).gameObject);

            CollectMonsters();
            int rows = 0;
            if (_target != null && _target.AssignedMonster != null)
                CreateRow("Clear", "Очистить колбу", string.Empty, UiChrome.InkMuted, rows++, OnClearClicked);

            if (_monsters.Count == 0)
                CreateEmptyHint("Нет видов для мутации", rows++);

            for (int i = 0; i < _monsters.Count; i++)
            {
                MonsterData monster = _monsters[i];
                string displayName = string.IsNullOrWhiteSpace(monster.DisplayName) ? monster.name : monster.DisplayName;
                if (_target != null && _target.AssignedMonster == monster)
                    displayName = "✓ " + displayName;
                bool hasNew = _research == null || _research.HasUnresearchedMutagen(monster);
                CreateRow("Monster_" + monster.name, displayName, DescribeResearch(monster),
                    hasNew ? UiChrome.Success : UiChrome.InkMuted, rows++, () => OnMonsterClicked(monster), monster.Icon);
            }

            float contentHeight = rows * (_rowHeight + 4f) + 4f;
            _content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentHeight);
            _panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(_maxListHeight, contentHeight) + 104f);
        }

        /// <summary>
        /// "изучено 2/5": researched mutagens against the mutagens the catalog offers for the
        /// species.
        /// </summary>
        private string DescribeResearch(MonsterData monster)
        {
            if (_catalog == null)
                return string.Empty;

            _catalog.CollectAvailableMutagens(monster, _mutagenBuffer);
            int total = _mutagenBuffer.Count;
            int researched = 0;
            for (int i = 0; i < _mutagenBuffer.Count; i++)
            {
                if (_research != null && _research.IsResearched(monster, _mutagenBuffer[i]))
                    researched++;
            }

            return $"изучено {researched}/{total}";
        }

        private void CollectMonsters()
        {
            _monsters.Clear();
            if (_catalog == null)
                return;

            _catalog.CollectBaseMonsters(_monsters);
            // Without an unlock registry every base species of the catalog is offered.
            if (_unlockRegistry == null)
                return;

            for (int i = _monsters.Count - 1; i >= 0; i--)
            {
                if (!_unlockRegistry.IsUnlocked(_monsters[i]))
                    _monsters.RemoveAt(i);
            }
        }

        private void CreateRow(string name, string label, string note, Color noteColor, int index,
            UnityEngine.Events.UnityAction onClick, Sprite iconSprite = null)
        {
            RectTransform row = CreateRowRect(name, index);
            Image bg = row.gameObject.AddComponent<Image>();
            bg.color = UiChrome.CardBg;
            Button button = row.gameObject.AddComponent<Button>();
            button.targetGraphic = bg;
            button.onClick.AddListener(onClick);

            float textLeft = 10f;
            if (iconSprite != null)
            {
                RectTransform iconRt = LabPanelUi.CreateChild("Icon", row);
                iconRt.anchorMin = new Vector2(0f, 0.5f);
                iconRt.anchorMax = new Vector2(0f, 0.5f);
                iconRt.pivot = new Vector2(0f, 0.5f);
                iconRt.sizeDelta = new Vector2(_rowHeight - 8f, _rowHeight - 8f);
                iconRt.anchoredPosition = new Vector2(6f, 0f);
                Image icon = iconRt.gameObject.AddComponent<Image>();
                icon.sprite = iconSprite;
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                textLeft = _rowHeight + 4f;
            }

            Text nameText = LabPanelUi.CreateText(row, "Name", label, 17, FontStyle.Bold,
                TextAnchor.MiddleLeft, UiChrome.Ink);
            nameText.rectTransform.offsetMin = new Vector2(textLeft, 2f);
            nameText.rectTransform.offsetMax = new Vector2(-120f, -2f);

            if (string.IsNullOrEmpty(note))
                return;

            Text noteText = LabPanelUi.CreateText(row, "Note", note, 14, FontStyle.Normal,
                TextAnchor.MiddleRight, noteColor);
            noteText.rectTransform.anchorMin = new Vector2(1f, 0f);
            noteText.rectTransform.offsetMin = new Vector2(-120f, 2f);
            noteText.rectTransform.offsetMax = new Vector2(-10f, -2f);
        }

        private void CreateEmptyHint(string message, int index)
        {
            RectTransform row = CreateRowRect("EmptyHint", index);
            LabPanelUi.CreateText(row, "Label", message, 15, FontStyle.Italic, TextAnchor.MiddleCenter, UiChrome.OnAccent);
        }

        private RectTransform CreateRowRect(string name, int index)
        {
            RectTransform row = LabPanelUi.CreateChild(name, _content);
            row.anchorMin = new Vector2(0f, 1f);
            row.anchorMax = new Vector2(1f, 1f);
            row.pivot = new Vector2(0.5f, 1f);
            row.offsetMin = new Vector2(4f, 0f);
            row.offsetMax = new Vector2(-4f, 0f);
            row.anchoredPosition = new Vector2(0f, -4f - index * (_rowHeight + 4f));
            row.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _rowHeight);
            return row;
        }

        private void ResolveData()
        {
            // The lab controller may have been inactive when Awake searched for it.
            if (_mutation == null)
                _mutation = FindFirstObjectByType<LabMutationController>();
            if (_catalog == null)
                _catalog = FindFirstObjectByType<LabMutationCatalog>();
            if (_research == null)
                _research = FindFirstObjectByType<LabMutationResearchRegistry>();
            if (_unlockRegistry == null)
                _unlockRegistry = FindFirstObjectByType<LabMonsterUnlockRegistry>();
        }

        // --- UI ---

        private void EnsureBuilt()
        {
            if (_panel != null)
                return;

            LabPanelUi.ListPanel parts = LabPanelUi.BuildListPanel(
                LabPanelUi.ResolveHost(this, "MutationMonsterListCanvas", OverlaySortingOrder), "MutationMonsterListPanel",
                new Vector2(_panelWidth, _maxListHeight + 104f), () => TryHandleBack());
            _panel = parts.Panel;
            _group = parts.Group;
            _title = parts.Title;
            _content = parts.Content;
            // Left of the screen; the victim list opens on the right.
            _panel.anchorMin = new Vector2(0f, 0.5f);
            _panel.anchorMax = new Vector2(0f, 0.5f);
            _panel.pivot = new Vector2(0f, 0.5f);
            _panel.anchoredPosition = new Vector2(32f, 0f);
        }
    }
}
