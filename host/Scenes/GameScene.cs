// Scenes "LabTutorial" and the game scene: the objects, components and references their scene files hold
// for the game's jobs to run (no art). GameScene.Build lays the shared core — camera, the lab's rooms,
// GameManager with its controllers and the HUD canvas — and each part of the game adds its own objects.
using System.Collections.Generic;
using Landenia;
using RAID.Ralvelia;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using static GameHost.SceneKit;

namespace GameHost
{
    /// <summary>What the scene's parts share while it is built.</summary>
    internal sealed class GameSceneContext
    {
        /// <summary>
        /// BuildCore fills these in order. Camera and Systems come first, then Rooms, then Clock,
        /// Unlocks, Warehouse, CameraController, Selection, Placement and GameManager, then Hud,
        /// then PlaceItemMenu, and StrategyCamera last in GameHud.Build. A part that reads a field
        /// before it is set gets null.
        /// </summary>
        public Camera Camera;
        public Transform Systems;
        public Transform Hud;
        public GameManager GameManager;
        public PlacementController Placement;
        public CameraController CameraController;
        public SelectionController Selection;
        public PlaceItemMenuController PlaceItemMenu;
        public WorldClock Clock;
        public LabMonsterUnlockRegistry Unlocks;
        public LabMonsterWarehouse Warehouse;
        public StrategyCameraController StrategyCamera;
        /// <summary>
        /// Keyed by each room's scene name, not its data asset, so "Lab_Modern_2" has its own
        /// entry. GameHud reads "Lab_Gothic" and GameStory reads "RitualHall".
        /// </summary>
        public readonly Dictionary<string, RoomGrid> Rooms = new Dictionary<string, RoomGrid>();
    }

    /// <summary>
    /// Both scenes come from one builder; the tutorial flag only changes the gothic lab's starting
    /// state and adds GameTutorial's objects.
    /// </summary>
    internal static class GameScene
    {
        /// <summary>
        /// Rooms: name, RoomData asset (rooms of one kind share it), size in cells and the state the scene
        /// starts them in.
        /// </summary>
        static readonly (string name, string data, int width, int depth, RoomAccessState state)[] RoomLayout =
        {
            ("Lab_Gothic", "Lab_Gothic", 6, 4, RoomAccessState.Open),
            ("Warehouse", "Warehouse", 6, 4, RoomAccessState.AvailableForRepair),
            ("Sales", "Sales", 6, 4, RoomAccessState.AvailableForRepair),
            ("Lab_Modern", "Lab_Modern", 6, 4, RoomAccessState.AvailableForRepair),
            ("Warehouse_2", "Warehouse_2", 6, 4, RoomAccessState.AvailableForRepair),
            ("Hall", "Hall", 6, 4, RoomAccessState.AvailableForRepair),
            ("Library", "Library", 6, 4, RoomAccessState.AvailableForRepair),
            ("Gallery", "Gallery", 6, 4, RoomAccessState.AvailableForRepair),
            ("ThroneRoom", "ThroneRoom", 6, 4, RoomAccessState.AvailableForRepair),
            ("RitualHall", "RitualHall", 8, 6, RoomAccessState.AvailableForRepair),
            ("Lab_Modern_2", "Lab_Modern", 6, 4, RoomAccessState.AvailableForRepair),
            ("Lab_Modern_3", "Lab_Modern", 6, 4, RoomAccessState.AvailableForRepair),
            ("Warehouse_3", "Warehouse_2", 6, 4, RoomAccessState.AvailableForRepair),
            ("Sales_2", "Sales", 6, 4, RoomAccessState.AvailableForRepair),
            ("Hall_2", "Hall", 6, 4, RoomAccessState.AvailableForRepair),
            ("Hall_3", "Hall", 6, 4, RoomAccessState.AvailableForRepair),
            ("Library_2", "Library", 6, 4, RoomAccessState.AvailableForRepair),
            ("Library_3", "Library", 6, 4, RoomAccessState.AvailableForRepair),
            ("Gallery_2", "Gallery", 6, 4, RoomAccessState.AvailableForRepair),
            ("Gallery_3", "Gallery", 6, 4, RoomAccessState.AvailableForRepair),
            ("ThroneRoom_2", "ThroneRoom", 6, 4, RoomAccessState.AvailableForRepair),
        };

        /// <summary>The shop's item card, with the children BuildItemView is wired to.</summary>
        public static void RegisterPrefabs()
        {
            // A factory is registered under the key "UI/BuildItemView"; BuildShop later reads it
            // back by the same key through EngineLoop.GetPrefab.
            EngineLoop.RegisterPrefab("UI/BuildItemView", () =>
            {
                RectTransform card = Rect("BuildItemView", null, typeof(Image));
                var view = card.gameObject.AddComponent<BuildItemView>();
                Set(view, "_iconImage", Rect("Icon", card, typeof(Image)).GetComponent<Image>());
                Set(view, "_nameText", Tmp("Name", card));
                Set(view, "_priceText", Tmp("Price", card));
                // Btn_Buy gets a null label; the card's Name and Price texts carry the words.
                Set(view, "_selectButton", Button("Btn_Buy", card, null));
                GameObject locked = Rect("Locked", card, typeof(Image)).gameObject;
                // The lock overlay starts hidden and is only wired here.
                locked.SetActive(false);
                Set(view, "_lockedOverlay", locked);
                Set(view, "_tooltip", card.gameObject.AddComponent<UiTooltipTrigger>());
                return card.gameObject;
            });
        }

        public static void Build() => BuildCore(false);

        public static void BuildTutorial() => BuildCore(true);

        /// <summary>
        /// The order of calls matters. BuildShop needs the GameManager from BuildControllers and
        /// the Hud. GameHud.Build needs the BuildCatalog panel, the clock, the placement controller
        /// and the item menu. GameStory needs the ritual hall from BuildRooms.
        /// </summary>
        static GameSceneContext BuildCore(bool tutorial)
        {
            var ctx = new GameSceneContext();
            // Camera at (3, 14, -9) pitched 55° looks along about (0, -0.819, 0.574). GameHud's
            // reach is then 14 / 0.819 ≈ 17.1, which puts the strategy target near (3, 0, 0.81),
            // inside Lab_Gothic (x 0 to 6, z 0 to 4).
            ctx.Camera = MainCamera(new Vector3(3f, 14f, -9f), new Vector3(55f, 0f, 0f));
            // The brain lets the main camera follow the CinemachineCamera that GameHud creates.
            ctx.Camera.gameObject.AddComponent<CinemachineBrain>();
            EventSystem();

            // Non-UI controllers and services are parented under this object; the HUD canvas holds
            // the UI.
            ctx.Systems = Go("Systems").transform;
            BuildRooms(ctx, tutorial);
            BuildControllers(ctx);
            // Everything visible in play goes under this canvas, which the ending switches off as
            // its main gameplay UI.
            ctx.Hud = Canvas("HUD").transform;
            BuildShop(ctx);
            BuildPlacedItemMenu(ctx);
            BuildRoomRepair(ctx);
            GameHud.Build(ctx);
            GameStaff.Build(ctx);
            GameOrders.Build(ctx);
            GameLabs.Build(ctx);
            GameStory.Build(ctx);
            if (tutorial) GameTutorial.Build(ctx);
            return ctx;
        }

        static void BuildRooms(GameSceneContext ctx, bool tutorial)
        {
            Transform rooms = Go("Rooms").transform;
            // Rooms sit in a row along world X, separated by a 2-unit gap. The nine 6-wide rooms
            // start at 0, 8, …, 64, RitualHall (8 wide) at 72 and Lab_Modern_2 at 82.
            float x = 0f;
            foreach (var (name, data, width, depth, state) in RoomLayout)
            {
                GameObject room = Go(name, rooms, typeof(Grid));
                // Grid cells run along local X and Y; turned 90° about X, local Y is the floor's depth (world Z).
                room.transform.SetPositionAndRotation(new Vector3(x, 0f, 0f), Quaternion.Euler(90f, 0f, 0f));
                x += width + 2f;

                var view = room.AddComponent<RoomView>();
                // Rooms sharing data load one asset: Lab_Modern_2 and Lab_Modern_3 both read
                // Data/Rooms/Lab_Modern.
                Set(view, "_roomData", Resources.Load<RoomData>("Data/Rooms/" + data));
                // The tutorial starts with the gothic lab still in ruins: the player repairs it in the OpenLab step.
                Set(view, "_initialAccessState", tutorial && name == "Lab_Gothic" ? RoomAccessState.AvailableForRepair : state);
                // The save key uses the scene name, so rooms sharing a data asset still save
                // apart, e.g. "room.Lab_Modern_2".
                Set(view, "_saveInstanceId", "room." + name);
                var grid = room.AddComponent<RoomGrid>();
                Set(grid, "_grid", room.GetComponent<Grid>());
                Set(grid, "_roomView", view);
                Set(grid, "_roomWidth", width);
                // RoomGrid gets the same width and depth that set the floor box and the spacing.
                Set(grid, "_roomDepth", depth);

                // The floor takes the placement ray (Default layer); the hitbox takes clicks on the room.
                var floor = Go("Floor", room.transform).AddComponent<BoxCollider>();
                // In local space a 6×4 room's floor box is centred at (3, 2, 0.05) and is 0.1
                // thick, covering the cells from the room's origin.
                floor.center = new Vector3(width * 0.5f, depth * 0.5f, 0.05f);
                floor.size = new Vector3(width, depth, 0.1f);
                // RoomAccessVisual fits the unit hitbox to the room and switches it off once the room is open.
                GameObject hitbox = Go("Hitbox", room.transform);
                // The Clickable layer is what StrategyCameraController's mask in GameHud hits; the
                // floor stays on Default for placement.
                hitbox.layer = LayerMask.NameToLayer("Clickable");
                var access = room.AddComponent<RoomAccessVisual>();
                Set(access, "_hoverCollider", hitbox.AddComponent<BoxCollider>());
                Set(view, "_accessVisual", access);
                // The grid is recorded under the room's scene name.
                ctx.Rooms[name] = grid;
            }
        }

        static void BuildControllers(GameSceneContext ctx)
        {
            Transform systems = ctx.Systems;
            // The clock is made first among the controllers; GameHud's day/night module and
            // resource bar and the day hint parts read ctx.Clock.
            ctx.Clock = Go("WorldClock", systems).AddComponent<WorldClock>();
            ctx.Unlocks = Data(Go("LabMonsterUnlockRegistry", systems).AddComponent<LabMonsterUnlockRegistry>(), "LabMonsterUnlockRegistry");
            ctx.Warehouse = Go("LabMonsterWarehouse", systems).AddComponent<LabMonsterWarehouse>();

            ctx.CameraController = Go("CameraController", systems).AddComponent<CameraController>();
            Set(ctx.CameraController, "_camera", ctx.Camera);
            // Click and right-click are bound to the mouse buttons that InputDriver presses for
            // lmb and rmb.
            Set(ctx.CameraController, "_leftMouseButton", Action("Click", InputActionType.Button, "<Mouse>/leftButton"));
            Set(ctx.CameraController, "_rightMouseButton", Action("RightClick", InputActionType.Button, "<Mouse>/rightButton"));

            ctx.Selection = Go("SelectionController", systems).AddComponent<SelectionController>();
            Set(ctx.Selection, "_cameraController", ctx.CameraController);

            GameObject placementGo = Go("PlacementController", systems);
            ctx.Placement = placementGo.AddComponent<PlacementController>();
            Set(ctx.Placement, "_camera", ctx.Camera);
            // Mask 1 sets only bit 0, the Default layer, so the placement ray meets the floors and
            // not the Clickable hitboxes.
            Set(ctx.Placement, "_buildSurfaceMask", (LayerMask)1);
            // Point reads the mouse position that GameSession.Point sets; place, cancel and rotate
            // are the left button, Escape and R.
            Set(ctx.Placement, "_pointAction", Action("Point", InputActionType.Value, "<Mouse>/position"));
            Set(ctx.Placement, "_placeAction", Action("Place", InputActionType.Button, "<Mouse>/leftButton"));
            Set(ctx.Placement, "_cancelAction", Action("Cancel", InputActionType.Button, "<Keyboard>/escape"));
            Set(ctx.Placement, "_rotateAction", Action("Rotate", InputActionType.Button, "<Keyboard>/r"));

            // GameManager gets its controller links here; BuildShop, BuildPlacedItemMenu and
            // BuildRoomRepair add the rest.
            ctx.GameManager = Data(Go("GameManager", systems).AddComponent<GameManager>(), "GameManager");
            Set(ctx.GameManager, "_placementController", ctx.Placement);
            Set(ctx.GameManager, "_cameraController", ctx.CameraController);
            Set(ctx.GameManager, "_selectionController", ctx.Selection);
        }

        /// <summary>The build shop: HUD button, the catalog panel with its tabs and item cards.</summary>
        static void BuildShop(GameSceneContext ctx)
        {
            Button open = Button("BuildOpenButton", ctx.Hud, "Строительство");
            // GameHud.Build looks this panel up by the name "BuildCatalog" under the HUD, so the
            // name must stay.
            RectTransform panelRoot = Stretch(Rect("BuildCatalog", ctx.Hud));
            Transform tabs = Rect("Tabs", panelRoot);
            // Four tabs; each button's own Image serves as its tab icon.
            foreach (var (tab, label) in new[] { ("Tab_All", "Все"), ("Tab_Equipment", "Оборудование"), ("Tab_Decor", "Декор"), ("Tab_Prestige", "Понты") })
            {
                Button b = Button(tab, tabs, label);
                var view = b.gameObject.AddComponent<ShopTabView>();
                Set(view, "_button", b);
                Set(view, "_icon", b.GetComponent<Image>());
            }
            RectTransform items = Rect("Items", panelRoot);
            // The close button sits on the panel root next to the tabs and item list.
            Button close = Button("Btn_CloseBuild", panelRoot, "✕");

            // Catalog, panel and HUD opener share the panel root, and the opener lives on the open
            // button itself.
            var catalog = Data(panelRoot.gameObject.AddComponent<BuildCatalogController>(), "BuildCatalogController");
            Set(catalog, "_placementController", ctx.Placement);
            Set(catalog, "_itemViewPrefab", EngineLoop.GetPrefab("UI/BuildItemView").GetComponent<BuildItemView>());
            Set(catalog, "_itemsContainer", items);
            var panel = panelRoot.gameObject.AddComponent<BuildCatalogPanel>();
            Set(panel, "_catalog", catalog);
            Set(panel, "_closeButton", close);
            var hud = open.gameObject.AddComponent<BuildCatalogHud>();
            Set(hud, "_panel", panel);
            Set(hud, "_openButton", open);
            Set(ctx.GameManager, "_buildCatalogController", catalog);
        }

        static void BuildPlacedItemMenu(GameSceneContext ctx)
        {
            RectTransform menu = Rect("PlacedItemMenu", ctx.Hud);
            Button sell = Button("Btn_Sell", menu, "Продать");
            Button move = Button("Btn_Move", menu, "Переместить");
            RectTransform confirm = Rect("SaleConfirmation", ctx.Hud);
            Tmp("Question", confirm, "Продать предмет?");
            Button yes = Button("Btn_ConfirmSale", confirm, "Да");
            Button no = Button("Btn_CancelSale", confirm, "Нет");

            ctx.PlaceItemMenu = Go("PlaceItemMenuController", ctx.Systems).AddComponent<PlaceItemMenuController>();
            Set(ctx.PlaceItemMenu, "_cameraController", ctx.CameraController);
            Set(ctx.PlaceItemMenu, "_selectionController", ctx.Selection);
            Set(ctx.PlaceItemMenu, "_placementController", ctx.Placement);
            Set(ctx.PlaceItemMenu, "_placedItemMenuPanel", menu.gameObject);
            Set(ctx.PlaceItemMenu, "_sellButton", sell);
            Set(ctx.PlaceItemMenu, "_moveButton", move);
            Set(ctx.PlaceItemMenu, "_saleConfirmationPanel", confirm.gameObject);
            Set(ctx.PlaceItemMenu, "_confirmButton", yes);
            Set(ctx.PlaceItemMenu, "_cancelButton", no);
            // Both panels are hidden only after their buttons are wired, so they start closed.
            menu.gameObject.SetActive(false);
            confirm.gameObject.SetActive(false);
            Set(ctx.GameManager, "_placeItemMenuController", ctx.PlaceItemMenu);
        }

        static void BuildRoomRepair(GameSceneContext ctx)
        {
            RectTransform panel = Rect("RoomRepairConfirm", ctx.Hud);
            TMP_Text roomName = Tmp("RoomName", panel);
            TMP_Text price = Tmp("RoomPrice", panel);
            Button yes = Button("Btn_ConfirmRepair", panel, "Отремонтировать");
            Button no = Button("Btn_CancelRepair", panel, "Отмена");
            // The confirm panel starts hidden; the repair view holds the reference to show it.
            panel.gameObject.SetActive(false);

            GameObject go = Go("RoomRepair", ctx.Systems);
            var view = go.AddComponent<RoomRepairView>();
            Set(view, "_repairConfirmPanel", panel.gameObject);
            Set(view, "_roomNameText", roomName);
            Set(view, "_roomPriceText", price);
            Set(view, "_confirmButton", yes);
            Set(view, "_cancelButton", no);
            // View and controller share the RoomRepair object; the controller reaches the view
            // through the field set next.
            var controller = go.AddComponent<RoomRepairController>();
            Set(controller, "_selectionController", ctx.Selection);
            Set(controller, "_roomRepairView", view);
            Set(ctx.GameManager, "_roomRepairController", controller);
        }
    }
}
