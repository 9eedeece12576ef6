// Game scene part: contracts, basic sales orders and special orders with their panels.
// The contract lists pool the OfferView / ActiveContractView prefabs; the sales panel is laid out here;
// the special orders panel, its detail panel, the cards and both HUD buttons build themselves at runtime.
using Landenia;
using RAID.Ralvelia;
using UnityEngine;
using UnityEngine.UI;
using static GameHost.SceneKit;

namespace GameHost
{
    /// <summary>
    /// Builds contracts, sales orders and special orders. RegisterPrefabs must run before Build,
    /// because BuildContracts reads the offer and active-contract rows back by the same path
    /// constants.
    /// </summary>
    internal static class GameOrders
    {
        /// <summary>
        /// Registration and lookup both use these constants, so the two keys cannot drift apart.
        /// </summary>
        public const string OfferViewPrefab = "UI/OfferView";
        public const string ActiveContractViewPrefab = "UI/ActiveContractView";

        public static void RegisterPrefabs()
        {
            // The factory builds an unparented row with an Image and fills every text field of the
            // OfferView. The accept button carries its own caption.
            EngineLoop.RegisterPrefab(OfferViewPrefab, () =>
            {
                RectTransform row = Rect("OfferView", null, typeof(Image));
                var view = row.gameObject.AddComponent<OfferView>();
                Set(view, "_clientNameText", Tmp("ClientName", row));
                Set(view, "_monsterNameText", Tmp("MonsterName", row));
                Set(view, "_rewardText", Tmp("Reward", row));
                Set(view, "_penaltyText", Tmp("Penalty", row));
                Set(view, "_remainingTimeText", Tmp("RemainingTime", row));
                Set(view, "_acceptButton", Button("Btn_Accept", row, "Принять"));
                return row.gameObject;
            });
            // The same row as an offer, but without a penalty text and with a deliver button in
            // place of the accept button.
            EngineLoop.RegisterPrefab(ActiveContractViewPrefab, () =>
            {
                RectTransform row = Rect("ActiveContractView", null, typeof(Image));
                var view = row.gameObject.AddComponent<ActiveContractView>();
                Set(view, "_clientNameText", Tmp("ClientName", row));
                Set(view, "_monsterNameText", Tmp("MonsterName", row));
                Set(view, "_rewardText", Tmp("Reward", row));
                Set(view, "_remainingTimeText", Tmp("RemainingTime", row));
                Set(view, "_deliverButton", Button("Btn_Deliver", row, "Сдать"));
                return row.gameObject;
            });
        }

        public static void Build(GameSceneContext ctx)
        {
            // Each part builds its own service and panels from ctx and does not depend on the
            // other two.
            BuildContracts(ctx);
            BuildBasicOrders(ctx);
            BuildSpecialOrders(ctx);
        }

        /// <summary>The contract board: open offers and active contracts, each a pooled list.</summary>
        static void BuildContracts(GameSceneContext ctx)
        {
            RectTransform board = Rect("Contracts", ctx.Hud);
            Tmp("OffersTitle", Rect("OffersHeader", board), "Предложения");
            RectTransform offers = Rect("Offers", board, typeof(VerticalLayoutGroup));
            Tmp("ActiveTitle", Rect("ActiveHeader", board), "Активные контракты");
            RectTransform actives = Rect("ActiveContracts", board, typeof(VerticalLayoutGroup));

            // Both list controllers are children of the board. Each receives the component taken
            // from its registered row prefab and the layout container it fills.
            var offerList = Go("OfferListController", board).AddComponent<OfferListController>();
            Set(offerList, "_gameManager", ctx.GameManager);
            Set(offerList, "_prefab", EngineLoop.GetPrefab(OfferViewPrefab).GetComponent<OfferView>());
            Set(offerList, "_container", offers);
            var activeList = Go("ActiveContractListController", board).AddComponent<ActiveContractListController>();
            Set(activeList, "_gameManager", ctx.GameManager);
            Set(activeList, "_prefab", EngineLoop.GetPrefab(ActiveContractViewPrefab).GetComponent<ActiveContractView>());
            Set(activeList, "_container", actives);
        }

        /// <summary>The sales service with its customers and order sizes, the sales panel and its HUD button.</summary>
        static void BuildBasicOrders(GameSceneContext ctx)
        {
            var service = Data(Go("BasicOrdersService", ctx.Systems).AddComponent<BasicOrdersService>(), "BasicOrdersService");
            Set(service, "_warehouse", ctx.Warehouse);
            Set(service, "_gameManager", ctx.GameManager);
            // A direct child named "BuildCatalog" must already exist under the HUD when this runs.
            // Otherwise Find returns null and GetComponent throws.
            Set(service, "_buildCatalogController", ctx.Hud.Find("BuildCatalog").GetComponent<BuildCatalogController>());

            RectTransform root = Stretch(Rect("BasicOrdersPanel", ctx.Hud));
            RectTransform panel = Rect("Panel", root, typeof(Image), typeof(CanvasGroup));
            panel.sizeDelta = new Vector2(360f, 640f);
            RectTransform header = Rect("Header", panel);
            Text title = Label("Title", header, "ПРОДАЖИ", 20);
            Text count = Label("ActiveCount", header, "", 13);
            Button close = Button("CloseButton", header, "✕");
            // The resulting hierarchy is Panel/Scroll/Viewport/Content. The ScrollRect is on
            // Scroll, and the rows go into Content, whose layout group and size fitter let it
            // grow.
            RectTransform viewport = Rect("Viewport", Rect("Scroll", panel, typeof(ScrollRect)));
            RectTransform content = Rect("Content", viewport, typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));

            // BasicOrdersPanel sits on the stretched root, and _panelRoot points it at the inner
            // 360 × 640 panel.
            var orders = root.gameObject.AddComponent<BasicOrdersPanel>();
            Set(orders, "_service", service);
            Set(orders, "_panelRoot", panel);
            Set(orders, "_canvasGroup", panel.GetComponent<CanvasGroup>());
            Set(orders, "_titleText", title);
            Set(orders, "_activeCountText", count);
            Set(orders, "_closeButton", close);
            Set(orders, "_content", content);

            // The HUD button builds itself ("SalesButton").
            Set(Rect("BasicOrdersHud", ctx.Hud).gameObject.AddComponent<BasicOrdersHud>(), "_panel", orders);
        }

        /// <summary>The special orders service (built-in catalog), its panel with the detail panel, and the HUD button.</summary>
        static void BuildSpecialOrders(GameSceneContext ctx)
        {
            var service = Go("SpecialOrdersService", ctx.Systems).AddComponent<SpecialOrdersService>();
            // Both demo monsters come from Resources. A missing asset leaves the field null.
            Set(service, "_demoZombie", Resources.Load<MonsterData>("Data/Monsters/Zombie"));
            Set(service, "_demoSkeleton", Resources.Load<MonsterData>("Data/Monsters/Skeleton"));
            Set(service, "_unlockRegistry", ctx.Unlocks);
            Set(service, "_warehouse", ctx.Warehouse);
            Set(service, "_gameManager", ctx.GameManager);
            Set(service, "_worldClock", ctx.Clock);

            RectTransform root = Stretch(Rect("SpecialOrdersPanel", ctx.Hud));
            // The detail panel is a child of the special orders root and has its own CanvasGroup.
            // The list panel is given it directly.
            var detail = Rect("SpecialOrderDetailPanel", root, typeof(CanvasGroup))
                .gameObject.AddComponent<SpecialOrderDetailPanel>();
            var panel = root.gameObject.AddComponent<SpecialOrdersPanel>();
            Set(panel, "_service", service);
            Set(panel, "_detailPanel", detail);

            // The HUD button builds itself ("SpecialOrdersButton" with its count badge).
            var hud = Rect("SpecialOrdersHud", ctx.Hud).gameObject.AddComponent<SpecialOrdersHud>();
            Set(hud, "_panel", panel);
            Set(hud, "_service", service);
        }
    }
}
