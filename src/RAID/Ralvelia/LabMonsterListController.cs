/*
 * Shows a fading list of unlocked monster kinds beside a selection-lab flask; clicking a row
 * assigns that monster to the flask and notifies LabSelectionController. ShowFor resolves missing
 * references, builds the panel once through LabPanelUi, places it on the flask's side, fills the
 * rows and subscribes to warehouse stock changes. Hide drops the target, unsubscribes and either
 * fades the panel out or deactivates it at once. Each row compares free stock with the donor cost,
 * and rows are rebuilt on every stock change while the list is open. LateUpdate closes the list
 * once the lab screen is inactive or gene editing is locked.
 */
using System.Collections.Generic;
using Landenia;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Ease = RAID.Ralvelia.Tweening.Ease;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Список открытых видов для колбы селекции: строится в коде, показывает свободный запас на
    /// складе и сколько доноров нужно.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LabMonsterListController : MonoBehaviour
    {
        /// <summary>
        /// The sort order for the host canvas that LabPanelUi.ResolveHost is given.
        /// </summary>
        private const int OverlaySortingOrder = 120;

        [SerializeField] private LabSelectionController _selection;
        [SerializeField] private LabInteractionController _interaction;
        [SerializeField] private LabMonsterUnlockRegistry _unlockRegistry;
        [SerializeField] private LabMonsterWarehouse _warehouse;
        [SerializeField] private LabMonsterGeneCatalog _geneCatalog;

        [Header("Layout")]
        [SerializeField] private float _panelWidth = 380f;
        [SerializeField] private float _rowHeight = 48f;
        [SerializeField] private float _maxListHeight = 460f;
        [SerializeField] private float _fadeDuration = 0.18f;

        /// <summary>
        /// These fields are null until the first ShowFor runs EnsureBuilt. Hide and IsVisible check
        /// _panel for that reason.
        /// </summary>
        private RectTransform _panel;
        private RectTransform _content;
        private CanvasGroup _group;
        private Text _title;
        private ColbSelectable _target;
        /// <summary>
        /// This flag keeps ShowFor from adding the handler twice when the list is shown again
        /// without a Hide in between.
        /// </summary>
        private bool _warehouseSubscribed;
        private readonly List<MonsterData> _monsters = new List<MonsterData>();

        /// <summary>
        /// A panel fading out still counts as visible until the fade ends and deactivates it.
        /// </summary>
        public bool IsVisible => _panel != null && _panel.gameObject.activeSelf;

        private void Awake()
        {
            if (_interaction == null)
                _interaction = FindFirstObjectByType<LabInteractionController>();
            ResolveData();
        }

        /// <summary>
        /// Hides at once, without a tween, and also drops the warehouse subscription.
        /// </summary>
        private void OnDisable()
        {
            Hide(false);
        }

        private void OnDestroy()
        {
            // Killing the tweens on _group stops a running fade, and its OnComplete, from touching
            // the panel after the component is gone.
            if (_group != null)
                DOTween.Kill(_group);
            UnsubscribeWarehouse();
        }

        private void LateUpdate()
        {
            // The list never outlives the lab screen or survives the gene lock, whoever closed it.
            if (IsVisible && (_selection == null || !_selection.IsLabUiActive || _selection.IsGeneEditLocked))
                Hide(false);
        }

        /// <summary>
        /// Does nothing when the lab screen is closed or genes are locked. With no selection
        /// controller found at all, the list still opens. Calling it again for another flask only
        /// moves the target, retitles the list and rebuilds it.
        /// </summary>
        public void ShowFor(ColbSelectable colb)
        {
            if (colb == null)
                return;
            ResolveData();
            if (_selection != null && (!_selection.IsLabUiActive || _selection.IsGeneEditLocked))
                return;

            EnsureBuilt();
            _target = colb;
            _title.text = "ВЫБЕРИ МОНСТРА: " + colb.DisplayName;
            PlaceBesideColb(colb);
            Rebuild();
            SubscribeWarehouse();

            // Kills a running fade-out first. Otherwise its OnComplete would deactivate the panel
            // that was just shown.
            DOTween.Kill(_group);
            _panel.gameObject.SetActive(true);
            _panel.SetAsLastSibling();
            _group.interactable = true;
            _group.blocksRaycasts = true;
            _group.alpha = 0f;
            // The callback's t goes from 0 to 1 and is used as the alpha directly. The duration is
            // at least 0.01 s, even when _fadeDuration is zero.
            DOTween.To(t => _group.alpha = t, Mathf.Max(0.01f, _fadeDuration), Ease.OutCubic, _group);
        }

        /// <summary>
        /// With animate the panel fades out and deactivates at the end; clicks are refused at once
        /// either way.
        /// </summary>
        public void Hide(bool animate)
        {
            // The target and the subscription are cleared even when the panel is already hidden,
            // so a late row click or stock event does nothing.
            _target = null;
            UnsubscribeWarehouse();
            if (_panel == null || !_panel.gameObject.activeSelf)
                return;

            DOTween.Kill(_group);
            _group.interactable = false;
            _group.blocksRaycasts = false;
            // When the component is inactive, for example when Hide is called from OnDisable, the
            // panel is hidden at once without a tween.
            if (!animate || !isActiveAndEnabled)
            {
                _group.alpha = 0f;
                _panel.gameObject.SetActive(false);
                return;
            }

            // The fade starts from the current alpha. A panel at 0.6 in the middle of its fade-in
            // goes Lerp(0.6, 0, t) rather than jumping to 1.
            float from = _group.alpha;
            DOTween.To(t => _group.alpha = Mathf.Lerp(from, 0f, t), Mathf.Max(0.01f, _fadeDuration), Ease.InOutSine, _group)
                .OnComplete(() =>
                {
                    if (_panel != null)
                        _panel.gameObject.SetActive(false);
                });
        }

        /// <summary>Escape: закрыть список, не закрывая лабораторию.</summary>
        public bool TryHandleBack()
        {
            // Returns true only when the list was open, so the caller can leave the lab screen
            // itself alone.
            if (!IsVisible)
                return false;

            Hide(true);
            _interaction?.ClearCurrentSelection();
            LabInteractionController.ForceClearAllColbOutlines();
            return true;
        }

        private void OnMonsterClicked(MonsterData monster)
        {
            ColbSelectable colb = _target;
            if (colb == null || monster == null)
                return;
            // The lock is checked again at click time, because it may have been set after the list
            // opened.
            if (_selection != null && _selection.IsGeneEditLocked)
            {
                Hide(false);
                return;
            }

            // The flask takes the monster first; both notifications read it back from the flask.
            colb.AssignMonster(monster);
            Hide(true);
            if (_selection == null)
                return;

            _selection.NotifyMonsterAssigned(colb);
            _selection.OnMonsterPickedForColb(colb, monster);
        }

        private void Rebuild()
        {
            // Old rows are removed and the unlocked list is fetched again, so every rebuild
            // reflects the current unlocks.
            LabPanelUi.ClearRows(_content);
            _monsters.Clear();
            if (_unlockRegistry != null)
                _monsters.AddRange(_unlockRegistry.GetUnlocked());

            if (_monsters.Count == 0)
                LabPanelUi.CreateEmptyHint(_content, "Нет открытых видов", 0, _rowHeight);
            for (int i = 0; i < _monsters.Count; i++)
                CreateRow(_monsters[i], i);

            // Rows are laid out by hand, so the list height follows the row count up to the limit.
            float contentHeight = Mathf.Max(1, _monsters.Count) * (_rowHeight + 4f) + 4f;
            _content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentHeight);
            _panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(_maxListHeight, contentHeight) + 104f);
        }

        private void CreateRow(MonsterData monster, int index)
        {
            // A blank DisplayName falls back to the asset's name.
            string displayName = string.IsNullOrWhiteSpace(monster.DisplayName) ? monster.name : monster.DisplayName;
            // Stock is what the warehouse can hand out now; a shortage is only flagged here, the
            // start button explains it.
            string stockNote = null;
            Color stockColor = UiChrome.Success;
            if (_warehouse != null)
            {
                int stock = _warehouse.GetFreeStock(monster);
                // Without a gene catalog one donor is needed. With stock 2 and a cost of 3, the
                // note reads 2/3 in the danger color. Without a warehouse there is no note and the
                // color stays Success.
                int needed = _geneCatalog != null ? _geneCatalog.GetDonorMaterialCost(monster) : 1;
                stockNote = $"склад: {stock}/{needed}";
                stockColor = stock >= needed ? UiChrome.Success : UiChrome.Danger;
            }

            LabPanelUi.CreateRow(_content, "Monster_" + monster.name, index, _rowHeight, displayName, "Stock",
                stockNote, stockColor, () => OnMonsterClicked(monster), monster.Icon);
        }

        private void PlaceBesideColb(ColbSelectable colb)
        {
            // The list opens on the flask's side of the screen: the right flask gets a right-hand
            // list, every other flask a left-hand one.
            bool right = colb.gameObject.name.IndexOf("Right", System.StringComparison.OrdinalIgnoreCase) >= 0;
            float x = right ? 1f : 0f;
            _panel.anchorMin = new Vector2(x, 0.5f);
            _panel.anchorMax = new Vector2(x, 0.5f);
            _panel.pivot = new Vector2(x, 0.5f);
            _panel.anchoredPosition = new Vector2(right ? -32f : 32f, 0f);
        }

        private void ResolveData()
        {
            // The lab controller may have been inactive when Awake searched for it.
            if (_selection == null)
                _selection = FindFirstObjectByType<LabSelectionController>();
            if (_unlockRegistry == null)
                _unlockRegistry = FindFirstObjectByType<LabMonsterUnlockRegistry>();
            if (_warehouse == null)
                _warehouse = FindFirstObjectByType<LabMonsterWarehouse>();
            if (_geneCatalog == null)
                _geneCatalog = FindFirstObjectByType<LabMonsterGeneCatalog>();
        }

        private void SubscribeWarehouse()
        {
            if (_warehouseSubscribed || _warehouse == null)
                return;
            _warehouse.StockChanged += OnWarehouseStockChanged;
            _warehouseSubscribed = true;
        }

        private void UnsubscribeWarehouse()
        {
            if (_warehouseSubscribed && _warehouse != null)
                _warehouse.StockChanged -= OnWarehouseStockChanged;
            // The flag is reset even when the warehouse is already gone, so a later show can
            // subscribe again.
            _warehouseSubscribed = false;
        }

        private void OnWarehouseStockChanged()
        {
            // A stock event is ignored while the list is closed, including during a fade-out,
            // because _target is already null then.
            if (IsVisible && _target != null)
                Rebuild();
        }

        // --- UI ---

        private void EnsureBuilt()
        {
            // The panel is built only once. Its back action is TryHandleBack, the same path that
            // Escape uses.
            if (_panel != null)
                return;

            LabPanelUi.ListPanel parts = LabPanelUi.BuildListPanel(
                LabPanelUi.ResolveHost(this, "MonsterListCanvas", OverlaySortingOrder), "MonsterListPanel",
                new Vector2(_panelWidth, _maxListHeight + 104f), () => TryHandleBack());
            _panel = parts.Panel;
            _group = parts.Group;
            _title = parts.Title;
            _content = parts.Content;
        }
    }
}
