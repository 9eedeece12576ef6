/*
 * Holds one flask's assigned monster and chosen gene, and drives its outline highlight. The
 * outline shows while the flask is hovered or selected. Deselecting or force-clearing also drops
 * the hover state, and assigning or clearing a monster resets the gene.
 */
using Landenia;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Объект, который реагирует на наведение и выбор (колба, коробка, зона результата).
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(OutlineHighlighter))]
    public sealed class ColbSelectable : MonoBehaviour
    {
        [SerializeField] private OutlineHighlighter _outline;
        [SerializeField] private string _displayName;
        [SerializeField] private MonsterData _assignedMonster;
        [SerializeField] private string _selectedGene;
        /// <summary>
        /// -1 means no gene has been chosen. ColbGenePicker compares this with its button slots to
        /// place the checkmark.
        /// </summary>
        [SerializeField] private int _selectedGeneIndex = -1;

        private bool _hovered;

        public string DisplayName => string.IsNullOrWhiteSpace(_displayName) ? gameObject.name : _displayName;
        /// <summary>Подсветка выбранного captor / результата.</summary>
        public bool IsSelected { get; private set; }
        public MonsterData AssignedMonster => _assignedMonster;
        public string SelectedGene => _selectedGene;
        public int SelectedGeneIndex => _selectedGeneIndex;
        /// <summary>
        /// True only when a monster is assigned and a non-blank gene has been stored.
        /// </summary>
        public bool IsReadyForSelection => _assignedMonster != null && !string.IsNullOrWhiteSpace(_selectedGene);

        private void OnValidate()
        {
            if (_outline == null)
                _outline = GetComponent<OutlineHighlighter>();
            if (string.IsNullOrWhiteSpace(_displayName))
                _displayName = gameObject.name;
            // Passes false to RebuildRenderersFromChildren, both in the editor and in Awake.
            _outline?.RebuildRenderersFromChildren(false);
        }

        private void Awake()
        {
            if (_outline == null)
                _outline = GetComponent<OutlineHighlighter>();
            _outline?.RebuildRenderersFromChildren(false);
            // Starts unhighlighted whatever the serialized state was, and resets IsSelected.
            ForceClearOutline();
        }

        private void OnDisable()
        {
            ForceClearOutline();
        }

        public void OnHoverEnter()
        {
            _hovered = true;
            RefreshOutline();
        }

        public void OnHoverExit()
        {
            _hovered = false;
            RefreshOutline();
        }

        /// <summary>
        /// Has the same effect as OnHoverExit, for callers that are not reacting to a pointer
        /// leaving.
        /// </summary>
        public void ClearHover()
        {
            _hovered = false;
            RefreshOutline();
        }

        public void SetSelected(bool selected)
        {
            IsSelected = selected;
            // Deselecting also clears the hover, so the outline turns off even while the pointer
            // is still over the object, until the next OnHoverEnter.
            if (!selected)
                _hovered = false;
            RefreshOutline();
        }

        public void ForceClearOutline()
        {
            _hovered = false;
            IsSelected = false;
            // Sets the highlight off directly instead of going through RefreshOutline.
            _outline?.SetHighlighted(false);
        }

        public void AssignMonster(MonsterData monster)
        {
            _assignedMonster = monster;
            ClearGene();
        }

        public void AssignGene(string gene, int index)
        {
            // The gene and index are stored as given, without a check against the assigned
            // monster.
            _selectedGene = gene;
            _selectedGeneIndex = index;
        }

        public void ClearMonster()
        {
            _assignedMonster = null;
            ClearGene();
        }

        public void ClearGene()
        {
            _selectedGene = null;
            _selectedGeneIndex = -1;
        }

        public void RefreshVisual()
        {
            RefreshOutline();
        }

        private void RefreshOutline()
        {
            _outline?.SetHighlighted(_hovered || IsSelected);
        }
    }
}
