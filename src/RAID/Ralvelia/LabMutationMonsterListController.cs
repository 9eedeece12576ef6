/*
 * Offers the base species a mutation flask can take. The catalog's base monsters are filtered to
 * those the unlock registry has opened, and each row shows how many of the catalog's mutagens for
 * that species are researched. Picking assigns the species to the target flask, hides the list and
 * passes the pick to the mutation controller; the clear row empties the flask and only notifies.
 * Catalog, research and unlock registries are looked up in the scene when unset. Without a catalog
 * the list is empty, without a research registry every species shows 0 researched and is
 * highlighted, and without an unlock registry every base species is offered.
 */
using System.Collections.Generic;
using Landenia;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Список базовых видов для колбы мутации: открытые виды из <see cref="LabMutationCatalog"/> и
    /// сколько мутаций у каждого уже изучено.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LabMutationMonsterListController : LabMutationListController
    {
        [SerializeField] private LabMutationCatalog _catalog;
        [SerializeField] private LabMutationResearchRegistry _research;
        [SerializeField] private LabMonsterUnlockRegistry _unlockRegistry;

        private readonly List<MonsterData> _monsters = new List<MonsterData>();
        /// <summary>
        /// Reused by DescribeResearch for every row; the catalog fills it per species.
        /// </summary>
        private readonly List<MutagenId> _mutagenBuffer = new List<MutagenId>(5);

        protected override string CanvasName => "MutationMonsterListCanvas";
        protected override string PanelName => "MutationMonsterListPanel";
        protected override string Title => "ВЫБЕРИ МОНСТРА ДЛЯ МУТАЦИИ";

        /// <summary>Left of the screen; the victim list opens on the right.</summary>
        protected override bool OpensOnRight => false;

        private void OnMonsterClicked(MonsterData monster)
        {
            // Copied to a local because ForceHide sets Target to null.
            ColbSelectable colb = Target;
            // The lock is checked before the flask changes, since OnMonsterPicked alone would
            // refuse only after the flask was already filled.
            if (colb == null || monster == null || (Mutation != null && Mutation.IsEditLocked))
                return;

            // The flask is filled before hiding, then the controller is told of the pick.
            colb.AssignMonster(monster);
            ForceHide();
            Interaction?.ClearCurrentSelection();
            Mutation?.OnMonsterPicked(monster);
        }

        private void OnClearClicked()
        {
            ColbSelectable colb = Target;
            if (colb == null || (Mutation != null && Mutation.IsEditLocked))
                return;

            colb.ClearMonster();
            ForceHide();
            Interaction?.ClearCurrentSelection();
            // Unlike a pick, clearing only tells the controller that assignments changed.
            Mutation?.NotifyAssignmentsChanged();
        }

        protected override int BuildRows()
        {
            CollectMonsters();
            int rows = 0;
            if (Target != null && Target.AssignedMonster != null)
                LabPanelUi.CreateRow(Content, "Clear", rows++, RowHeight, "Очистить колбу", "Note", string.Empty,
                    UiChrome.InkMuted, OnClearClicked, null);

            if (_monsters.Count == 0)
                LabPanelUi.CreateEmptyHint(Content, "Нет видов для мутации", rows++, RowHeight);

            for (int i = 0; i < _monsters.Count; i++)
            {
                MonsterData monster = _monsters[i];
                // Falls back to the asset name when the display name is blank.
                string displayName = string.IsNullOrWhiteSpace(monster.DisplayName) ? monster.name : monster.DisplayName;
                if (Target != null && Target.AssignedMonster == monster)
                    displayName = "✓ " + displayName;
                // Highlighted when some mutagen is still unresearched, or when there is no
                // research registry to ask.
                bool hasNew = _research == null || _research.HasUnresearchedMutagen(monster);
                // Row names use the asset name, which stays stable when the display name is blank
                // or repeated.
                LabPanelUi.CreateRow(Content, "Monster_" + monster.name, rows++, RowHeight, displayName, "Note",
                    DescribeResearch(monster), hasNew ? UiChrome.Success : UiChrome.InkMuted,
                    () => OnMonsterClicked(monster), monster.Icon);
            }

            return rows;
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
                // Without a research registry nothing counts as researched, giving "изучено
                // 0/total".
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

            // Walks backwards so RemoveAt does not shift entries that are still to be checked.
            for (int i = _monsters.Count - 1; i >= 0; i--)
            {
                if (!_unlockRegistry.IsUnlocked(_monsters[i]))
                    _monsters.RemoveAt(i);
            }
        }

        protected override void ResolveData()
        {
            base.ResolveData();
            if (_catalog == null)
                _catalog = FindFirstObjectByType<LabMutationCatalog>();
            if (_research == null)
                _research = FindFirstObjectByType<LabMutationResearchRegistry>();
            if (_unlockRegistry == null)
                _unlockRegistry = FindFirstObjectByType<LabMonsterUnlockRegistry>();
        }
    }
}
