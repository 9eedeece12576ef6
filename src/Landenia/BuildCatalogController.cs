using System;
using System.Collections.Generic;
using RAID.Ralvelia;
using UnityEngine;

namespace Landenia
{
    /// <summary>
    /// Магазин построек. Для каждого предмета каталога создаётся карточка BuildItemView из префаба;
    /// вкладки только показывают или прячут карточки, поэтому все карточки всегда существуют.
    /// Доступность карточки решает PlaceableShopAccess (прогресс, деньги, лимит покупок), а также
    /// туториальный фильтр TutorialBuildGate. Клик по доступной карточке запускает
    /// PlacementController.StartPlacement и сообщает ItemChosen.
    /// Анимации показа и скрытия делает BuildCatalogPanel.
    /// </summary>
    [DisallowMultipleComponent]
    public class BuildCatalogController : MonoBehaviour
    {
        /// <summary>
        /// Order matches the tab views in the hierarchy: All, Equipment, Decor, Prestige.
        /// </summary>
        public enum ShopTab
        {
            All = 0,
            Equipment = 1,
            Decor = 2,
            Prestige = 3
        }

        [Header("Catalog")]
        [SerializeField, Tooltip("Все предметы магазина в порядке показа.")]
        private List<PlaceableData> _availableItems = new List<PlaceableData>();

        [SerializeField, Tooltip("Открыты с начала игры, без условий по комнате и ОП.")]
        private List<PlaceableData> _startingShopItems = new List<PlaceableData>();

        // BuildCatalogPanel reads and fills this field by reflection under this exact name.
        [Header("Scene refs")]
        [SerializeField]
        private PlacementController _placementController;

        [SerializeField, Tooltip("Префаб одной карточки предмета. Внешний вид полностью задаётся в prefab.")]
        private BuildItemView _itemViewPrefab;

        [SerializeField]
        private RectTransform _itemsContainer;

        [Header("Tabs")]
        [SerializeField, Tooltip("Вкладки в порядке: Все, Оборудование, Декор, Понты. Пусто — берутся дочерние ShopTabView.")]
        private ShopTabView[] _tabViews;

        private Economy _economy;
        private PlaceableShopAccess _shopAccess;
        private ShopTab _currentTab = ShopTab.All;
        private bool _isShown;
        private bool _reopenAfterPurchase;

        private readonly Dictionary<PlaceableData, BuildItemView> _createdViews = new Dictionary<PlaceableData, BuildItemView>();

        public IReadOnlyList<PlaceableData> StartingShopItems => _startingShopItems;
        public IReadOnlyList<PlaceableData> AvailableItems => _availableItems;

        /// <summary>
        /// Raised after a chosen item has started placement.
        /// </summary>
        public event Action ItemChosen;

        /// <summary>
        /// Cards are built in Awake so BuildCatalogPanel finds them in its Start.
        /// </summary>
        private void Awake()
        {
            if (_tabViews == null || _tabViews.Length == 0)
            {
                _tabViews = GetComponentsInChildren<ShopTabView>(true);
            }

            // Tabs beyond the four known ones get no click handler. The tabs are children of the
            // shop, so their listeners go with it.
            for (int i = 0; i < _tabViews.Length && i <= (int)ShopTab.Prestige; i++)
            {
                ShopTab tab = (ShopTab)i;
                _tabViews[i].Button.onClick.AddListener(() => SetTab(tab));
            }

            RefreshShop();
        }

        private void OnDestroy()
        {
            if (_economy != null)
            {
                _economy.MoneyChanged -= OnMoneyChanged;
            }
        }

        // ----- Wiring -----

        public void Initialize(Economy economy, PlaceableShopAccess shopAccess)
        {
            _economy = economy;
            _shopAccess = shopAccess;
            _economy.MoneyChanged += OnMoneyChanged;
            RefreshShop();
        }

        /// <summary>
        /// Records newly met unlocks, adds cards for any item still without one and refreshes every
        /// card's availability. Before Initialize no card is available.
        /// </summary>
        public void RefreshShop()
        {
            _shopAccess?.RefreshUnlocks(_availableItems);
            FillCatalog();
            ApplyTab();
            RefreshAvailability();
        }

        /// <summary>
        /// Called by GameManager after a purchase; the panel opens again only when the placed item
        /// was chosen in this shop, so the next one can be picked.
        /// </summary>
        public void ReopenAfterPurchase()
        {
            if (!_reopenAfterPurchase)
            {
                return;
            }

            _reopenAfterPurchase = false;

            BuildCatalogPanel panel = GetComponent<BuildCatalogPanel>();
            if (panel != null)
            {
                panel.Show();
            }
        }

        /// <summary>
        /// BuildCatalogPanel reports its visibility here. While hidden, money changes do not
        /// refresh the cards; showing refreshes them at once.
        /// </summary>
        public void SetShown(bool shown)
        {
            _isShown = shown;

            if (_isShown)
            {
                RefreshAvailability();
            }
        }

        public void SetTab(ShopTab tab)
        {
            _currentTab = tab;
            ApplyTab();
        }

        // ----- Internals -----

        private void FillCatalog()
        {
            foreach (PlaceableData item in _availableItems)
            {
                // An item listed twice gets only one card, and null entries get none.
                if (item == null || _createdViews.ContainsKey(item))
                {
                    continue;
                }

                BuildItemView view = Instantiate(_itemViewPrefab, _itemsContainer, false);
                // Cards are named after their item, so each can be found in the hierarchy.
                view.name = "Item_" + item.name;
                view.Bind(item, OnItemSelected);
                _createdViews.Add(item, view);
            }
        }

        private void RefreshAvailability()
        {
            foreach (KeyValuePair<PlaceableData, BuildItemView> pair in _createdViews)
            {
                GetAvailability(pair.Key, out bool available, out string reason);
                pair.Value.RefreshAvailability(available, reason);
            }
        }

        /// <summary>
        /// The tutorial gate is checked here too, so a money change does not unlock a card the
        /// tutorial has locked.
        /// </summary>
        private void GetAvailability(PlaceableData item, out bool available, out string reason)
        {
            if (_shopAccess == null)
            {
                available = false;
                reason = string.Empty;
                return;
            }

            if (!TutorialBuildGate.IsAllowed(item))
            {
                available = false;
                reason = TutorialBuildGate.LockReason;
                return;
            }

            available = _shopAccess.CanBuy(item);
            reason = available ? string.Empty : _shopAccess.GetLockTooltip(item);
        }

        private void OnItemSelected(PlaceableData item)
        {
            GetAvailability(item, out bool available, out _);
            if (!available)
            {
                return;
            }

            _placementController.StartPlacement(item);

            // StartPlacement refuses items without a prefab or PlacedItem; the shop then stays
            // open.
            if (_placementController.CurrentPlaceable != item)
            {
                return;
            }

            _reopenAfterPurchase = true;
            ItemChosen?.Invoke();
        }

        private void OnMoneyChanged(double money)
        {
            if (_isShown)
            {
                RefreshAvailability();
            }
        }

        private void ApplyTab()
        {
            foreach (KeyValuePair<PlaceableData, BuildItemView> pair in _createdViews)
            {
                pair.Value.gameObject.SetActive(IsInTab(pair.Key, _currentTab));
            }

            for (int i = 0; i < _tabViews.Length; i++)
            {
                _tabViews[i].SetSelected(i == (int)_currentTab);
            }
        }

        /// <summary>
        /// Prestige items (with PrestigeEffectData) go only to the Prestige tab. The rest follow
        /// their shop group: Lab and Storage shelves are equipment, Decor is decor, and None is
        /// listed only under All.
        /// </summary>
        private static bool IsInTab(PlaceableData item, ShopTab tab)
        {
            if (tab == ShopTab.All)
            {
                return true;
            }

            bool isPrestige = item.TryGetEffect(out PrestigeEffectData _);

            switch (tab)
            {
                case ShopTab.Prestige:
                    return isPrestige;
                case ShopTab.Equipment:
                    return !isPrestige &&
                           (item.ShopGroup == PlaceableShopGroup.Lab || item.ShopGroup == PlaceableShopGroup.Storage);
                case ShopTab.Decor:
                    return !isPrestige && item.ShopGroup == PlaceableShopGroup.Decor;
            }

            return false;
        }
    }
}
