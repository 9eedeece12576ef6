// Game scene part: employees, cradles, mutation cradles, the warehouse panel.
using Landenia;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using static GameHost.SceneKit;

namespace GameHost
{
    /// <summary>
    /// Builds the hiring catalog, assignment mode, cradle panels and warehouse panel.
    /// RegisterPrefabs must run first, because Build and BuildEmployees read three of these prefabs
    /// back by path.
    /// </summary>
    internal static class GameStaff
    {
        public static void RegisterPrefabs()
        {
            EngineLoop.RegisterPrefab("UI/EmployeeRoleView", () =>
            {
                RectTransform card = Rect("EmployeeRoleView", null, typeof(Image));
                var view = card.gameObject.AddComponent<EmployeeRoleView>();
                Set(view, "_portraitImage", Rect("Portrait", card, typeof(Image)).GetComponent<Image>());
                Set(view, "_roleNameText", Tmp("RoleName", card));
                Set(view, "_hireCostText", Tmp("HireCost", card));
                Set(view, "_weekSalaryText", Tmp("WeekSalary", card));
                // The hire button gets no caption of its own.
                Set(view, "_selectButton", Button("Btn_Hire", card, null));
                return card.gameObject;
            });
            EngineLoop.RegisterPrefab("UI/StorageStockRowView", () =>
            {
                RectTransform row = Rect("StorageStockRowView", null, typeof(Image));
                var view = row.gameObject.AddComponent<StorageStockRowView>();
                Set(view, "_icon", Rect("Icon", row, typeof(Image)).GetComponent<Image>());
                Set(view, "_nameTmpText", Tmp("Name", row));
                Set(view, "_countTmpText", Tmp("Count", row));
                Set(view, "_discardButton", Button("Btn_Discard", row, "Выбросить"));
                return row.gameObject;
            });
            EngineLoop.RegisterPrefab("UI/WarehouseQueueRowView", () =>
            {
                RectTransform row = Rect("WarehouseQueueRowView", null, typeof(Image));
                var view = row.gameObject.AddComponent<WarehouseQueueRowView>();
                // The row's own Image, added when the rect is created, serves as the kind marker.
                // No separate marker object is made.
                Set(view, "_kindMarker", row.GetComponent<Image>());
                Set(view, "_kindTmpText", Tmp("Kind", row));
                Set(view, "_titleTmpText", Tmp("Title", row));
                Set(view, "_progressTmpText", Tmp("Progress", row));
                Set(view, "_stockTmpText", Tmp("Stock", row));
                Set(view, "_workerTmpText", Tmp("Workers", row));
                Set(view, "_statusTmpText", Tmp("Status", row));
                // The stockman toggle drives both its Image and a "Label" text child, so the row
                // can restyle the assignment button.
                Button toggle = Button("Btn_Stockman", row, null);
                Set(view, "_selectButton", toggle);
                Set(view, "_assignmentButtonImage", toggle.GetComponent<Image>());
                Set(view, "_assignmentButtonTmpText", Tmp("Label", toggle.transform));
                return row.gameObject;
            });
        }

        public static void Build(GameSceneContext ctx)
        {
            BuildEmployees(ctx);
            BuildCradlePanels(ctx);

            // The panel builds its own window and «Склад» HUD button under this object.
            var warehouse = Stretch(Rect("WarehouseHud", ctx.Hud)).gameObject.AddComponent<WarehousePanelController>();
            Set(warehouse, "_stockRowPrefab", EngineLoop.GetPrefab("UI/StorageStockRowView").GetComponent<StorageStockRowView>());
            Set(warehouse, "_queueRowPrefab", EngineLoop.GetPrefab("UI/WarehouseQueueRowView").GetComponent<WarehouseQueueRowView>());
            Set(ctx.GameManager, "_warehousePanelController", warehouse);
        }

        /// <summary>The hiring catalog with its HUD button, the assignment mode and a target volume over each room.</summary>
        static void BuildEmployees(GameSceneContext ctx)
        {
            // The open button sits directly on the HUD, outside the catalog root. It is handed to
            // the catalog controller with the panel and close button.
            Button open = Button("EmployeeOpenButton", ctx.Hud, "Найм");
            RectTransform root = Stretch(Rect("EmployeeCatalog", ctx.Hud));
            RectTransform panel = Stretch(Rect("Panel", root, typeof(Image)));
            RectTransform cards = Rect("Cards", panel);
            Button close = Button("Btn_CloseEmployees", panel, "✕");

            var catalog = Data(root.gameObject.AddComponent<EmployeeCatalogController>(), "EmployeeCatalogController");
            Set(catalog, "_catalogPanel", panel.gameObject);
            Set(catalog, "_openButton", open);
            Set(catalog, "_closeButton", close);
            Set(catalog, "_roleViewPrefab", EngineLoop.GetPrefab("UI/EmployeeRoleView").GetComponent<EmployeeRoleView>());
            Set(catalog, "_cardsContainer", cards);

            var assignment = Go("EmployeeAssignmentMode", ctx.Systems).AddComponent<EmployeeAssignmentModeController>();
            Set(assignment, "_selectionController", ctx.Selection);
            Set(assignment, "_cameraController", ctx.CameraController);
            // Escape cancels assignment mode.
            Set(assignment, "_cancelAction", Action("CancelAssignment", InputActionType.Button, "<Keyboard>/escape"));

            // Two materials are created once and shared by every room's target view, not made per
            // room.
            var valid = new Material { name = "AssignmentValid" };
            var invalid = new Material { name = "AssignmentInvalid" };
            // Every room gets its own target object with a BoxCollider and a "Volume" child that
            // has a mesh filter and a renderer.
            foreach (RoomGrid room in ctx.Rooms.Values)
            {
                // Hidden until assignment mode shows it; the view sizes its box to the room.
                GameObject target = Go("AssignTarget", room.transform, typeof(BoxCollider));
                Go("Volume", target.transform, typeof(MeshFilter), typeof(MeshRenderer));
                var view = target.AddComponent<EmployeeAssignmentTargetView>();
                Set(view, "_validMaterial", valid);
                Set(view, "_invalidMaterial", invalid);
                target.SetActive(false);
            }

            Set(ctx.GameManager, "_employeeAssignmentModeController", assignment);
            Set(ctx.GameManager, "_employeeCatalogController", catalog);
        }

        /// <summary>The growth and mutation cradle panels, hidden until a placed cradle is selected.</summary>
        static void BuildCradlePanels(GameSceneContext ctx)
        {
            // The growth cradle panel has a title, a monster dropdown, a progress slider, a status
            // line, and grow and stop buttons. It starts hidden.
            RectTransform growth = Rect("CradlePanel", ctx.Hud, typeof(Image));
            var cradle = growth.gameObject.AddComponent<CradlePanelView>();
            Set(cradle, "_nameText", Tmp("CradleTitle", growth));
            Set(cradle, "_monsterDropdown", Dropdown("MonsterDropdown", "MonsterChoice", growth));
            Set(cradle, "_progressSlider", Rect("Progress", growth).gameObject.AddComponent<Slider>());
            Set(cradle, "_statusText", Tmp("CradleStatus", growth));
            Set(cradle, "_growButton", Button("Btn_Grow", growth, "Растить"));
            Set(cradle, "_stopButton", Button("Btn_StopGrowth", growth, "Стоп"));
            growth.gameObject.SetActive(false);

            RectTransform mutation = Rect("MutationCradlePanel", ctx.Hud, typeof(Image));
            var capsule = mutation.gameObject.AddComponent<MutationCradlePanelView>();
            Set(capsule, "_nameText", Tmp("CapsuleTitle", mutation));
            Set(capsule, "_mutantDropdown", Dropdown("MutantDropdown", "MutantChoice", mutation));
            // The minus button, the quantity text and the plus button are created in that order
            // under the panel.
            Set(capsule, "_quantityMinusButton", Button("Btn_QuantityMinus", mutation, "−"));
            Set(capsule, "_quantityText", Tmp("CapsuleQuantity", mutation));
            Set(capsule, "_quantityPlusButton", Button("Btn_QuantityPlus", mutation, "+"));
            Set(capsule, "_progressSlider", Rect("Progress", mutation).gameObject.AddComponent<Slider>());
            Set(capsule, "_statusText", Tmp("CapsuleStatus", mutation));
            Set(capsule, "_irradiateButton", Button("Btn_Irradiate", mutation, "Облучить"));
            Set(capsule, "_stopButton", Button("Btn_StopIrradiation", mutation, "Стоп"));
            Set(capsule, "_cancelButton", Button("Btn_CancelIrradiation", mutation, "Отменить"));
            mutation.gameObject.SetActive(false);

            Set(ctx.GameManager, "_cradlePanelView", cradle);
            Set(ctx.GameManager, "_mutationCradlePanelView", capsule);
        }

        /// <summary>
        /// Builds a rect with an Image and a TMP_Dropdown, and uses a TMP text child as the
        /// dropdown's caption.
        /// </summary>
        static TMP_Dropdown Dropdown(string name, string caption, Transform parent)
        {
            RectTransform rt = Rect(name, parent, typeof(Image));
            var dropdown = rt.gameObject.AddComponent<TMP_Dropdown>();
            dropdown.captionText = Tmp(caption, rt);
            return dropdown;
        }
    }
}
