/*
 * Runs a three-button gene chooser panel for one flask (ColbSelectable). The flask's or this
 * object's name picks the side: "Right" selects the antigene panel and "Left" the source panel.
 * EnsureUiRefs runs on every show call; it finds the matching panel by exact name, picks up its
 * Title, Gene1..Gene3 and their labels, and rewires the button clicks. ShowForMonster loads the
 * monster's gene strings from the catalog into _currentGenes, fills in the labels and shows the
 * panel, but hides it when the lab selection controller is missing, inactive or gene-edit-locked.
 * A click stores the gene and its slot on the flask, redraws the labels, then notifies the
 * selection controller, or refreshes the start button when there is no controller.
 */
using Landenia;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Равноправный UI выбора гена на Колбе 1 / Колбе 2.
    /// Левая и правая колбы используют один и тот же компонент.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ColbGenePicker : MonoBehaviour
    {
        /// <summary>
        /// Panel names are compared ordinally and case-sensitively. The left panel serves the
        /// source side and the right panel the antigene side.
        /// </summary>
        private const string LeftPanelName = "GenePicker_Left_Colb";
        private const string RightPanelName = "GenePicker_Right_Colb";

        [SerializeField] private ColbSelectable _colb;
        [SerializeField] private LabMonsterGeneCatalog _geneCatalog;
        [SerializeField] private LabSelectionStartButton _startButton;
        [SerializeField] private LabSelectionController _selection;

        [SerializeField] private GameObject _panel;
        [SerializeField] private Text _titleText;
        /// <summary>
        /// Always three slots. EnsureArrays rebuilds either array at length 3 if its size changes,
        /// and EnsureUiRefs fills slot i from the panel child "Gene{i+1}".
        /// </summary>
        [SerializeField] private Button[] _buttons = new Button[3];
        [SerializeField] private Text[] _labels = new Text[3];
        /// <summary>
        /// ResolveSideFromNames overwrites this whenever a name contains "Left" or "Right". The
        /// inspector value is kept only when neither word matches.
        /// </summary>
        [SerializeField] private bool _isSourceSide = true;

        /// <summary>
        /// Genes of the monster last shown. Index i matches button slot i and is the index passed
        /// to AssignGene on click.
        /// </summary>
        private string[] _currentGenes;
        /// <summary>
        /// Last value given to SetInteractable. ApplyGeneLabels and OnGeneClicked both read it, so
        /// a disabled picker ignores clicks even if a button was left clickable.
        /// </summary>
        private bool _interactable = true;
        /// <summary>
        /// Set by WireButtons, so UnwireButtons only strips listeners after wiring has happened at
        /// least once.
        /// </summary>
        private bool _wired;

        /// <summary>
        /// Chip tint priority in ApplyGeneLabels is disabled, then selected, then idle.
        /// </summary>
        private static readonly Color ChipIdle = Color.white;
        private static readonly Color ChipSelected = new Color(0.78f, 0.95f, 0.82f, 1f);
        private static readonly Color ChipDisabled = new Color(0.45f, 0.45f, 0.48f, 0.55f);

        public bool IsVisible
        {
            get
            {
                // SetPanelVisible keeps the panel object active when it has a CanvasGroup and
                // hides it through alpha. The panel therefore counts as hidden when it is either
                // inactive or nearly transparent.
                if (!TryGetLivePanel(out var panel) || !panel.activeSelf)
                    return false;
                var cg = panel.GetComponent<CanvasGroup>();
                return cg == null || cg.alpha > 0.01f;
            }
        }

        private void OnValidate()
        {
            if (_colb == null)
                _colb = GetComponent<ColbSelectable>();
            EnsureArrays();
        }

        private void Awake()
        {
            if (_colb == null)
                _colb = GetComponent<ColbSelectable>();
            if (_geneCatalog == null)
                _geneCatalog = FindFirstObjectByType<LabMonsterGeneCatalog>();
            if (_startButton == null)
                _startButton = FindFirstObjectByType<LabSelectionStartButton>();
            if (_selection == null)
                _selection = FindFirstObjectByType<LabSelectionController>();

            // The side must be resolved before EnsureUiRefs, because the panel lookup uses the
            // side's panel name.
            ResolveSideFromNames();
            EnsureUiRefs();
        }

        private void OnDestroy()
        {
            // Removes the click listeners this component added, so buttons that outlive it do not
            // call back into a destroyed picker.
            UnwireButtons();
        }

        /// <summary>Показать пикер, если монстр уже в колбе и выбор открыт.</summary>
        public void RefreshPersistent()
        {
            EnsureUiRefs();
            if (_colb == null || _colb.AssignedMonster == null)
            {
                Hide();
                return;
            }

            // The panel stays up only while the lab UI is active and gene editing is not locked.
            // Otherwise it is hidden, even though a monster is assigned.
            if (_selection == null || !_selection.IsLabUiActive || _selection.IsGeneEditLocked)
            {
                Hide();
                return;
            }

            ShowForMonster(_colb.AssignedMonster);
        }

        public void ShowForMonster(MonsterData monster, bool keepSelectionOutline = false)
        {
            EnsureUiRefs();
            // With no panel found, no catalog or no monster, this returns without hiding. Whatever
            // the panel showed before stays as it was.
            if (_colb == null || monster == null || _geneCatalog == null || !TryGetLivePanel(out _))
                return;

            if (_selection == null || !_selection.IsLabUiActive || _selection.IsGeneEditLocked)
            {
                Hide();
                return;
            }

            // When the catalog has no genes for this monster, the panel is left as it was.
            if (!_geneCatalog.TryGetGenes(monster, out _currentGenes) || _currentGenes == null)
                return;

            if (IsAlive(_titleText))
                _titleText.text = _isSourceSide ? "ВЫБЕРИ ГЕН ИСТОЧНИКА:" : "ВЫБЕРИ АНТИГЕН:";

            ApplyGeneLabels();
            SetInteractable(true);
            // With a CanvasGroup this also restores interactable and raycast blocking, which Hide
            // turned off.
            SetPanelVisible(true);

            // Optionally re-applies the flask's selection outline while the picker opens.
            if (keepSelectionOutline)
                _colb.SetSelected(true);
        }

        public void Hide()
        {
            SetPanelVisible(false);
        }

        private void SetPanelVisible(bool visible)
        {
            if (!TryGetLivePanel(out var panel))
                return;

            // With a CanvasGroup the object is kept active and only alpha, interactivity and
            // raycasts change. Without one, the whole object is toggled.
            var cg = panel.GetComponent<CanvasGroup>();
            if (cg != null)
            {
                if (!panel.activeSelf)
                    panel.SetActive(true);
                cg.alpha = visible ? 1f : 0f;
                cg.interactable = visible;
                cg.blocksRaycasts = visible;
                return;
            }

            panel.SetActive(visible);
        }

        private void EnsureUiRefs()
        {
            ResolveSideFromNames();
            EnsureArrays();

            // The cached panel is replaced when it was destroyed or belongs to the other side, for
            // example after a rename flips _isSourceSide. If no panel is found in the scene, the
            // old references stay.
            if (!TryGetLivePanel(out var panel) || !IsPanelForThisSide(panel))
            {
                if (!TryFindPanelOnScene(out panel))
                    return;
                _panel = panel;
            }

            // The title comes only from a direct child named "Title". If there is none, the
            // previous _titleText is kept.
            var title = panel.transform.Find("Title");
            if (title != null)
                _titleText = title.GetComponent<Text>();

            for (var i = 0; i < 3; i++)
            {
                // A missing GeneN child leaves that slot's previous button and label references
                // untouched.
                var gene = panel.transform.Find($"Gene{i + 1}");
                if (gene == null)
                    continue;
                _buttons[i] = gene.GetComponent<Button>();
                var label = gene.Find("Label");
                // The label is taken from a child named "Label". Otherwise the first Text anywhere
                // under the button is used, inactive ones included.
                if (label != null)
                    _labels[i] = label.GetComponent<Text>();
                else if (IsAlive(_buttons[i]))
                    _labels[i] = _buttons[i].GetComponentInChildren<Text>(true);
            }

            // Wired on every call. WireButtons removes old listeners first, so repeated show calls
            // do not stack handlers.
            WireButtons();
        }

        private void ResolveSideFromNames()
        {
            var colbName = _colb != null ? _colb.gameObject.name : gameObject.name;
            // "Right" is checked first, so a name containing both words counts as the antigene
            // side. Matching ignores case, so "colb_RIGHT" sets _isSourceSide to false.
            if (ContainsSide(colbName, "Right") || ContainsSide(name, "Right"))
            {
                _isSourceSide = false;
                return;
            }

            if (ContainsSide(colbName, "Left") || ContainsSide(name, "Left"))
                _isSourceSide = true;
        }

        private bool IsPanelForThisSide(GameObject panel)
        {
            if (panel == null)
                return false;
            var expected = _isSourceSide ? LeftPanelName : RightPanelName;
            return string.Equals(panel.name, expected, System.StringComparison.Ordinal);
        }

        private bool TryFindPanelOnScene(out GameObject panel)
        {
            panel = null;
            var expectedName = _isSourceSide ? LeftPanelName : RightPanelName;

            // The panel is first searched depth-first under this object's scene roots. The
            // fallback scans every loaded Transform, including inactive ones. The scene-validity
            // check skips prefab and asset objects, which have no valid scene.
            var scene = gameObject.scene;
            var roots = scene.IsValid() ? scene.GetRootGameObjects() : null;
            if (roots != null)
            {
                for (var r = 0; r < roots.Length; r++)
                {
                    var found = FindDeepChild(roots[r].transform, expectedName);
                    if (found != null)
                    {
                        panel = found.gameObject;
                        return true;
                    }
                }
            }

            var all = Resources.FindObjectsOfTypeAll<Transform>();
            for (var i = 0; i < all.Length; i++)
            {
                var t = all[i];
                if (t == null || t.name != expectedName)
                    continue;
                var objectScene = t.gameObject.scene;
                if (!objectScene.IsValid())
                    continue;
                panel = t.gameObject;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pre-order depth-first search that checks the root itself first and returns the first
        /// exact name match.
        /// </summary>
        private static Transform FindDeepChild(Transform root, string childName)
        {
            if (root == null)
                return null;
            if (root.name == childName)
                return root;
            for (var i = 0; i < root.childCount; i++)
            {
                var found = FindDeepChild(root.GetChild(i), childName);
                if (found != null)
                    return found;
            }

            return null;
        }

        private bool TryGetLivePanel(out GameObject panel)
        {
            panel = null;
            // "is null" tests the plain C# reference and skips Unity's overloaded equality. The
            // bool conversion below then catches a destroyed panel, and the cache is cleared so
            // later calls return early.
            if (_panel is null)
                return false;

            try
            {
                if (!_panel)
                {
                    _panel = null;
                    return false;
                }

                // Touching transform throws MissingReferenceException on a destroyed object. The
                // catch turns that into false and drops the stale reference.
                _ = _panel.transform;
                panel = _panel;
                return true;
            }
            catch (MissingReferenceException)
            {
                _panel = null;
                return false;
            }
        }

        private static bool IsAlive(Object obj)
        {
            if (obj is null)
                return false;

            try
            {
                // The implicit bool conversion of UnityEngine.Object is false for a destroyed
                // object, so this returns false for both null and destroyed references.
                return obj;
            }
            catch (MissingReferenceException)
            {
                return false;
            }
        }

        private static bool ContainsSide(string value, string side)
        {
            return !string.IsNullOrEmpty(value)
                   && value.IndexOf(side, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void EnsureArrays()
        {
            if (_buttons == null || _buttons.Length != 3)
                _buttons = new Button[3];
            if (_labels == null || _labels.Length != 3)
                _labels = new Text[3];
        }

        public void SetInteractable(bool interactable)
        {
            // The flag is stored even when the buttons are missing, so later ApplyGeneLabels and
            // OnGeneClicked calls still respect it.
            _interactable = interactable;
            if (_buttons == null)
                return;
            for (var i = 0; i < _buttons.Length; i++)
            {
                if (IsAlive(_buttons[i]))
                    _buttons[i].interactable = interactable;
            }
        }

        private void WireButtons()
        {
            if (_buttons == null)
                return;

            for (var i = 0; i < _buttons.Length; i++)
            {
                if (!IsAlive(_buttons[i]))
                    continue;
                // The loop index is copied into a local so that each listener closure keeps its
                // own slot number (0, 1 or 2).
                var geneIndex = i;
                _buttons[i].onClick.RemoveAllListeners();
                _buttons[i].onClick.AddListener(() => OnGeneClicked(geneIndex));
            }

            _wired = true;
        }

        private void UnwireButtons()
        {
            if (!_wired || _buttons == null)
                return;
            for (var i = 0; i < _buttons.Length; i++)
            {
                if (IsAlive(_buttons[i]))
                    _buttons[i].onClick.RemoveAllListeners();
            }

            _wired = false;
        }

        private void OnGeneClicked(int index)
        {
            // Every guard fails quietly. Nothing is stored unless the picker is interactable,
            // editing is unlocked, the index fits _currentGenes, the gene is non-blank, a monster
            // is assigned and the controller does not disable this gene.
            if (!_interactable)
                return;
            if (_selection != null && _selection.IsGeneEditLocked)
                return;
            if (_colb == null || _currentGenes == null || index < 0 || index >= _currentGenes.Length)
                return;

            var gene = _currentGenes[index];
            if (string.IsNullOrWhiteSpace(gene))
                return;

            if (_colb.AssignedMonster == null)
                return;

            if (_selection != null && _selection.IsGeneDisabled(_colb, gene))
                return;

            // The label redraw comes after AssignGene, so the checkmark and highlight move to the
            // newly chosen slot.
            _colb.AssignGene(gene, index);
            ApplyGeneLabels();
            if (_selection != null)
                _selection.NotifyGeneChanged(_colb);
            else
                _startButton?.RefreshVisibility();
        }

        private void ApplyGeneLabels()
        {
            // For example, with SelectedGeneIndex 1 and genes ["A","B",""], the labels read "A",
            // "✓ B" and "", and the third button is non-interactable because its gene is blank.
            var selectedIndex = _colb != null ? _colb.SelectedGeneIndex : -1;

            for (var i = 0; i < 3; i++)
            {
                var gene = _currentGenes != null && i < _currentGenes.Length ? _currentGenes[i] : string.Empty;
                var isChosen = i == selectedIndex && !string.IsNullOrWhiteSpace(gene);
                var disabled = !string.IsNullOrWhiteSpace(gene)
                               && _selection != null
                               && _selection.IsGeneDisabled(_colb, gene);

                if (IsAlive(_labels[i]))
                {
                    var prefix = isChosen ? "✓ " : string.Empty;
                    var text = string.IsNullOrWhiteSpace(gene) ? string.Empty : gene;
                    _labels[i].text = isChosen && text.Length > 0 ? prefix + text : text;
                }

                if (!IsAlive(_buttons[i]))
                    continue;

                // A button is clickable only if the picker is interactable, its gene is non-blank
                // and the selection controller does not disable that gene for this flask.
                _buttons[i].interactable = _interactable && !disabled && !string.IsNullOrWhiteSpace(gene);
                var image = _buttons[i].targetGraphic as Image;
                if (image == null)
                    continue;

                if (disabled)
                    image.color = ChipDisabled;
                else if (isChosen)
                    image.color = ChipSelected;
                else
                    image.color = ChipIdle;
            }
        }
    }
}
