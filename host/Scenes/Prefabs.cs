// The prefabs the data names: placeables (PlaceableData._placeablePrefab = "Placeables/<Name>"), the
// monster figures (MonsterData._worldPrefab = "Monsters/<Name>") and the employee figures
// (EmployeeRoleData._worldPrefab = "Employees/<Name>"); what each prefab file would hold, no art.
using System;
using Landenia;
using RAID.Ralvelia;
using UnityEngine;
using static GameHost.SceneKit;
using OutlineHighlighter = Landenia.OutlineHighlighter;

namespace GameHost
{
    /// <summary>
    /// Registers prefab factories by resource path; each factory builds a new GameObject tree when
    /// it is called.
    /// </summary>
    public static class Prefabs
    {
        /// <summary>
        /// Each name here becomes a figure prefab at "Monsters/&lt;name&gt;".
        /// </summary>
        static readonly string[] Monsters =
        {
            "Zombie", "Skeleton", "Goblin", "Ghost", "Ghoul", "Werewolf", "GiantSpider", "Demon",
            "BurningCorpse", "ShockBones", "ToxicImp", "AtomicWolf", "FrostPhantom", "Cthulhu"
        };

        /// <summary>
        /// Each role becomes a figure prefab at "Employees/&lt;role&gt;", and Seat also loads
        /// "Data/Employees/&lt;role&gt;" for it.
        /// </summary>
        static readonly string[] Roles = { "LabTech", "Stockman", "Seller", "Butler" };

        /// <summary>
        /// This property looks the layer up by name on every read; it does not cache the value.
        /// </summary>
        static int Clickable => LayerMask.NameToLayer("Clickable");

        public static void RegisterAll()
        {
            // Figures first: the placeable builders load cradle and role data, which name these prefabs.
            foreach (string monster in Monsters)
                EngineLoop.RegisterPrefab("Monsters/" + monster, () => Figure(monster));
            foreach (string role in Roles)
                EngineLoop.RegisterPrefab("Employees/" + role, () => Figure(role));

            // The growth cradle gets CradleView with its data and the shared outline.
            // CradleGrowVisual anchors to an empty MonsterAnchor child at the root's origin.
            Placeable("Cradle", 1, 1, (go, outline) =>
            {
                var view = go.AddComponent<CradleView>();
                Set(view, "_data", Resources.Load<CradleData>("Data/Cradles/GrowthCradle"));
                Set(view, "_outliner", outline);
                Set(go.AddComponent<CradleGrowVisual>(), "_monsterAnchor", Go("MonsterAnchor", go.transform).transform);
            });
            Placeable("MutationCapsule", 1, 1, (go, outline) =>
            {
                var view = go.AddComponent<MutationCradleView>();
                Set(view, "_data", Resources.Load<MutationCradleData>("Data/MutationCradles/MutationCapsule"));
                Set(view, "_outliner", outline);
            });
            Placeable("Terminal", 1, 1, (go, outline) =>
            {
                Set(go.AddComponent<TerminalView>(), "_outliner", outline);
                Seat(go, "LabTech", "seat_labtech");
            });
            // The width and depth arguments are footprint cells. LabDesk, Shelf and SellerTable
            // take 2×1, Rug and Gargoyle take 2×2. Items with a role also get a seat child.
            Placeable("LabDesk", 2, 1, (go, outline) => { View(go, outline); Seat(go, "LabTech", "seat_labtech"); });
            Placeable("StorageTank", 1, 1, (go, outline) => { View(go, outline); Seat(go, "Stockman", "seat_stockman"); });
            Placeable("Shelf", 2, 1, View);
            Placeable("SellerTable", 2, 1, (go, outline) => { View(go, outline); Seat(go, "Seller", "seat_seller"); });
            Placeable("ButlerPost", 1, 1, (go, outline) => { View(go, outline); Seat(go, "Butler", "seat_butler"); });
            Placeable("Rug", 2, 2, View);
            Placeable("Candelabra", 1, 1, View);
            Placeable("Portrait", 1, 1, View);
            Placeable("Armor", 1, 1, View);
            Placeable("Gargoyle", 2, 2, View);
            // All four lasers share one builder and differ only in the color their emitter is
            // given.
            Laser("GreenLaser", CthulhuLaserColor.Green);
            Laser("BlueLaser", CthulhuLaserColor.Blue);
            Laser("VioletLaser", CthulhuLaserColor.Violet);
            Laser("RedLaser", CthulhuLaserColor.Red);

            // The ritual block: not sold (no PlaceableData); the game scene puts one in the ritual hall.
            Placeable("CthulhuCradle", 2, 2, (go, outline) =>
            {
                var view = go.AddComponent<CradleView>();
                Set(view, "_data", Resources.Load<CradleData>("Data/Cradles/CthulhuCradle"));
                Set(view, "_outliner", outline);
                // Places Target at (0.5, 1, 0.5). That is over the middle of the 2×2 footprint,
                // whose collider centre is (0.5, 0.5, 0.5), at the collider's top.
                // CradleGrowVisual and CthulhuLaserRitual both get this same transform.
                Transform target = Go("Target", go.transform).transform;
                target.localPosition = new Vector3(0.5f, 1f, 0.5f);
                Set(go.AddComponent<CradleGrowVisual>(), "_monsterAnchor", target);
                Set(go.AddComponent<CthulhuLaserRitual>(), "_targetPoint", target);
            });
        }

        /// <summary>A placeable root: PlacedItem, click collider over the footprint, a model and its outline.</summary>
        static void Placeable(string name, int width, int depth, Action<GameObject, OutlineHighlighter> kind)
        {
            // The lambda captures name, width, depth and kind, and builds a fresh root each time
            // the registered prefab is made.
            EngineLoop.RegisterPrefab("Placeables/" + name, () =>
            {
                var root = new GameObject(name) { layer = Clickable };
                root.AddComponent<PlacedItem>();
                // The pivot stands on the anchor cell (0,0); the footprint spreads along +X and +Z.
                var box = root.AddComponent<BoxCollider>();
                // Worked example: for a 2×1 item the size is (2, 1, 1) and the centre is (0.5,
                // 0.5, 0). The box then spans x from -0.5 to 1.5, covering cells 0 and 1, each one
                // unit wide around its index. A 1×1 item gets centre (0, 0.5, 0).
                box.size = new Vector3(width, 1f, depth);
                box.center = new Vector3((width - 1) * 0.5f, 0.5f, (depth - 1) * 0.5f);
                GameObject model = Go("Model", root.transform, typeof(MeshFilter), typeof(MeshRenderer));
                model.layer = Clickable;
                // Puts the model at the footprint's centre, matching the collider.
                model.transform.localPosition = box.center;
                var outline = root.AddComponent<OutlineHighlighter>();
                Set(outline, "_renderers", new Renderer[] { model.GetComponent<MeshRenderer>() });
                Set(outline, "_outlineMask", (RenderingLayerMask)2u);
                // kind runs last, so PlacedItem, the collider and the outline are already on the
                // root when it adds its own parts.
                kind(root, outline);
                return root;
            });
        }

        /// <summary>
        /// Wires PlacedItemView to the PlacedItem that Placeable added to the same root.
        /// </summary>
        static void View(GameObject go, OutlineHighlighter outline)
        {
            var view = go.AddComponent<PlacedItemView>();
            Set(view, "_placedItem", go.GetComponent<PlacedItem>());
            Set(view, "_outlineHighlighter", outline);
        }

        /// <summary>
        /// Adds a child named Seat_&lt;role&gt; with an EmployeeSpawnPoint. Its role data is loaded
        /// from Data/Employees/&lt;role&gt;, and its save id is passed in.
        /// </summary>
        static void Seat(GameObject go, string role, string localSaveId)
        {
            var seat = Go("Seat_" + role, go.transform).AddComponent<EmployeeSpawnPoint>();
            Set(seat, "_allowedRole", Resources.Load<EmployeeRoleData>("Data/Employees/" + role));
            Set(seat, "_localSaveId", localSaveId);
        }

        /// <summary>
        /// A 1×1 item with the plain view. BeamOrigin sits one unit above the pivot, and an empty
        /// BeamFx child hangs under it. The emitter gets the color and that origin.
        /// </summary>
        static void Laser(string name, CthulhuLaserColor color)
        {
            Placeable(name, 1, 1, (go, outline) =>
            {
                View(go, outline);
                Transform origin = Go("BeamOrigin", go.transform).transform;
                origin.localPosition = new Vector3(0f, 1f, 0f);
                Go("BeamFx", origin);
                var emitter = go.AddComponent<CthulhuLaserEmitter>();
                Set(emitter, "_color", color);
                Set(emitter, "_beamOrigin", origin);
            });
        }

        /// <summary>A monster or employee figure: a root with one rendered model.</summary>
        static GameObject Figure(string name)
        {
            // The model has a MeshFilter and MeshRenderer but no mesh assigned.
            var root = new GameObject(name);
            Go("Model", root.transform, typeof(MeshFilter), typeof(MeshRenderer));
            return root;
        }
    }
}
