// Game scene part: the selection and mutation labs.
using Landenia;
using RAID.Ralvelia;
using UnityEngine;
using UnityEngine.UI;
using static GameHost.SceneKit;

namespace GameHost
{
    internal static class GameLabs
    {
        /// <summary>
        /// Creates the lab objects under a "Labs" root in a fixed order. The data registries and
        /// shared objects come first, because later Set calls hand them out. Next come both lab
        /// rooms with their flasks, then all five controllers, and only then both canvases and the
        /// wiring. The controllers point at each other both ways, so all of them must exist before
        /// any Set call links them. The field names given to Set match the serialized fields of the
        /// components, as LabMonsterListController's _selection, _interaction, _unlockRegistry,
        /// _warehouse and _geneCatalog show.
        /// </summary>
        public static void Build(GameSceneContext ctx)
        {
            Transform systems = Go("Labs", ctx.Systems).transform;
            var genes = Data(Go("LabMonsterGeneCatalog", systems).AddComponent<LabMonsterGeneCatalog>(), "LabMonsterGeneCatalog");
            var mutagens = Go("LabMutagenUnlockRegistry", systems).AddComponent<LabMutagenUnlockRegistry>();
            // The config is loaded once and shared by four components: the mutagen registry, the
            // genes panel, the slots and mutation production. Resources.Load returns null when no
            // asset sits at that path, and that null would reach all four.
            var config = Resources.Load<LabMutationConfig>("Config/LabMutationConfig");
            Set(mutagens, "_config", config);
            Set(mutagens, "_gameManager", ctx.GameManager);
            var catalog = Data(Go("LabMutationCatalog", systems).AddComponent<LabMutationCatalog>(), "LabMutationCatalog");
            var research = Go("LabMutationResearchRegistry", systems).AddComponent<LabMutationResearchRegistry>();
            Set(research, "_catalog", catalog);
            Set(research, "_mutagenUnlock", mutagens);
            var capsules = Go("LabCapsuleUnlockRegistry", systems).AddComponent<LabCapsuleUnlockRegistry>();
            Set(capsules, "_gameManager", ctx.GameManager);
            LabMonsterUnlockRegistry unlocked = ctx.Unlocks;
            LabMonsterWarehouse warehouse = ctx.Warehouse;
            StrategyCameraController camera = ctx.StrategyCamera;
            // One toast serves both labs. Selection production, the lever, the slots and mutation
            // production all receive this same instance.
            LabResearchToast toast = Toast(ctx);

            // The labs stand in their rooms (points from the room's corner): mutation in the modern lab against its side
            // wall, selection in the gothic lab facing the entrance. The flasks are the labs' children, so a click on one
            // also hits its lab. The controllers find their lab by its kind.
            Transform mutationLab = Lab("Lab_Mutation", ctx.Rooms["Lab_Modern"].transform, LabKind.Mutation, new Vector3(5.2f, 0f, 2f), -90f);
            // A flask offset is also counted from the room, because Colb adds it to lab.parent,
            // not to the lab. The two mutation flasks stand 1.6 apart along Z, at 1.2 and 2.8,
            // both 0.9 short of the lab's X of 5.2.
            ColbSelectable monsterColb = Colb("Colb_Monster", mutationLab, "Колба монстра", new Vector3(4.3f, 0.6f, 1.2f));
            ColbSelectable victimColb = Colb("Colb_Victim", mutationLab, "Колба жертвы", new Vector3(4.3f, 0.6f, 2.8f));
            // Each mutation flask carries its role, so that one flask component type can act as
            // either monster or victim. The mutation controller also receives both flasks directly
            // further down.
            Set(monsterColb.gameObject.AddComponent<LabMutationColb>(), "_role", LabMutationColbRole.Monster);
            Set(victimColb.gameObject.AddComponent<LabMutationColb>(), "_role", LabMutationColbRole.Victim);
            Transform selectionLab = Lab("Lab_Selection", ctx.Rooms["Lab_Gothic"].transform, LabKind.Selection, new Vector3(3f, 0f, 3.2f), 180f);
            // These object names decide which side the monster list opens on.
            // LabMonsterListController.PlaceBesideColb looks for "Right" in the name: "Colb_Right"
            // gets a right-hand list and "Colb_Left" a left-hand one.
            ColbSelectable left = Colb("Colb_Left", selectionLab, "Колба 1", new Vector3(2.2f, 0.6f, 2.3f));
            ColbSelectable right = Colb("Colb_Right", selectionLab, "Колба 2", new Vector3(3.8f, 0.6f, 2.3f));

            // All controllers are created before any wiring. The interaction controller takes the
            // selection and mutation controllers, and both take the interaction controller back.
            var interaction = Go("LabInteractionController", systems).AddComponent<LabInteractionController>();
            var selection = Go("LabSelectionController", systems).AddComponent<LabSelectionController>();
            var production = Go("LabProductionController", systems).AddComponent<LabProductionController>();
            var mutation = Go("LabMutationController", systems).AddComponent<LabMutationController>();
            var mutationProduction = Go("LabMutationProductionController", systems).AddComponent<LabMutationProductionController>();
            Set(interaction, "_camera", ctx.Camera);
            Set(interaction, "_cameraController", camera);
            Set(interaction, "_selectionController", selection);
            Set(interaction, "_mutationController", mutation);
            Set(interaction, "_worldCameraController", ctx.CameraController);
            Set(interaction, "_worldSelection", ctx.Selection);
            Set(interaction, "_placementController", ctx.Placement);
            // The cast makes the value a LayerMask rather than the int that GetMask returns.
            // "Clickable" is the same layer that Lab and Colb put the labs and flasks on.
            Set(interaction, "_layerMask", (LayerMask)LayerMask.GetMask("Clickable"));

            // The selection lab's screen: exit, gene pickers, start button with its status line, delivery and progress.
            RectTransform labCanvas = (RectTransform)Canvas("Canvas-Lab", 10).transform;
            Button exitLab = Button("ExitButtonLab", labCanvas, "Выйти");
            // Each selection flask gets its own hidden picker panel, made of a title and three
            // gene buttons that each carry a label. The ColbGenePicker component goes on the flask
            // object and is given the panel to show.
            foreach (var (panel, colb) in new[] { ("GenePicker_Left_Colb", left), ("GenePicker_Right_Colb", right) })
            {
                RectTransform picker = Rect(panel, labCanvas);
                Label("Title", picker, "");
                for (int i = 1; i <= 3; i++)
                    Label("Label", Button("Gene" + i, picker, null).transform, "");
                picker.gameObject.SetActive(false);
                var genePicker = colb.gameObject.AddComponent<ColbGenePicker>();
                Set(genePicker, "_geneCatalog", genes);
                Set(genePicker, "_selection", selection);
                Set(genePicker, "_panel", picker.gameObject);
            }
            // The button is made with no text of its own. Its Label child is kept so that
            // LabSelectionStartButton can change the caption.
            Button start = Button("StartSelectionButton", labCanvas, null);
            Text startLabel = Label("Label", start.transform, "Запустить селекцию");
            RectTransform status = Rect("SelectionStatus", labCanvas, typeof(CanvasGroup));
            Label("Label", status, "");
            status.gameObject.AddComponent<LabAlreadyOpenedPanel>();
            // The start button component sits on the canvas object. _root and _button point it at
            // the actual button.
            var startButton = labCanvas.gameObject.AddComponent<LabSelectionStartButton>();
            Set(startButton, "_leftColb", left);
            Set(startButton, "_rightColb", right);
            Set(startButton, "_selection", selection);
            Set(startButton, "_root", (RectTransform)start.transform);
            Set(startButton, "_button", start);
            Set(startButton, "_label", startLabel);
            Set(startButton, "_warehouse", warehouse);
            Set(startButton, "_production", production);
            // Only an empty rect is made here. LabMonsterListController builds its own panel
            // through EnsureBuilt on the first ShowFor, and it also looks up any reference left
            // unset.
            var monsterList = Rect("MonsterList", labCanvas).gameObject.AddComponent<LabMonsterListController>();
            Set(monsterList, "_selection", selection);
            Set(monsterList, "_interaction", interaction);
            Set(monsterList, "_unlockRegistry", unlocked);
            Set(monsterList, "_warehouse", warehouse);
            Set(monsterList, "_geneCatalog", genes);

            Set(selection, "_interaction", interaction);
            Set(selection, "_cameraController", camera);
            Set(selection, "_monsterList", monsterList);
            Set(selection, "_startButton", startButton);
            Set(selection, "_canvasLab", labCanvas.gameObject);
            Set(selection, "_exitButtonLab", exitLab);
            Set(selection, "_productionController", production);
            Set(selection, "_unlockRegistry", unlocked);

            Set(production, "_warehouse", warehouse);
            Set(production, "_unlockRegistry", unlocked);
            Set(production, "_geneCatalog", genes);
            // Both delivery labels and the progress slider are created directly on the lab canvas
            // at the moment production is wired.
            Set(production, "_sourceDeliveredText", Label("SourceDelivered", labCanvas, ""));
            Set(production, "_antipodeDeliveredText", Label("AntipodeDelivered", labCanvas, ""));
            Set(production, "_progressSlider", Rect("SelectionProgress", labCanvas).gameObject.AddComponent<Slider>());
            Set(production, "_researchToast", toast);

            // The mutation lab's screen: exit and the parts that build their own UI (lists, genes, lever, slots).
            RectTransform mutationCanvas = (RectTransform)Canvas("Canvas-Mutation", 10).transform;
            Button exitMutation = Button("ExitButtonMutation", mutationCanvas, "Выйти");
            var mutationMonsters = Rect("MonsterList", mutationCanvas).gameObject.AddComponent<LabMutationMonsterListController>();
            Set(mutationMonsters, "_mutation", mutation);
            Set(mutationMonsters, "_interaction", interaction);
            Set(mutationMonsters, "_catalog", catalog);
            Set(mutationMonsters, "_research", research);
            Set(mutationMonsters, "_unlockRegistry", unlocked);
            var employees = Rect("EmployeeList", mutationCanvas).gameObject.AddComponent<LabMutationEmployeeListController>();
            Set(employees, "_mutation", mutation);
            Set(employees, "_interaction", interaction);
            Set(employees, "_gameManager", ctx.GameManager);
            Set(employees, "_geneticistRole", Resources.Load<EmployeeRoleData>("Data/Employees/LabTech"));
            var genesPanel = Rect("GenesPanel", mutationCanvas).gameObject.AddComponent<LabMutationGenesPanel>();
            Set(genesPanel, "_mutation", mutation);
            Set(genesPanel, "_catalog", catalog);
            Set(genesPanel, "_research", research);
            Set(genesPanel, "_mutagenUnlock", mutagens);
            Set(genesPanel, "_config", config);
            var lever = Rect("Lever", mutationCanvas).gameObject.AddComponent<LabMutationLeverButton>();
            Set(lever, "_mutation", mutation);
            Set(lever, "_mutagenUnlock", mutagens);
            Set(lever, "_gameManager", ctx.GameManager);
            Set(lever, "_toast", toast);
            var slots = Rect("Slots", mutationCanvas).gameObject.AddComponent<LabMutationSlotsMachine>();
            Set(slots, "_mutation", mutation);
            Set(slots, "_mutagenUnlock", mutagens);
            Set(slots, "_config", config);
            Set(slots, "_toast", toast);

            // The mutation controller holds every part of its screen plus both flasks. This is the
            // same two-way wiring as the selection controller, since each list and the lever also
            // hold the controller.
            Set(mutation, "_interaction", interaction);
            Set(mutation, "_cameraController", camera);
            Set(mutation, "_monsterList", mutationMonsters);
            Set(mutation, "_employeeList", employees);
            Set(mutation, "_leverButton", lever);
            Set(mutation, "_slots", slots);
            Set(mutation, "_genesPanel", genesPanel);
            Set(mutation, "_production", mutationProduction);
            Set(mutation, "_canvasMutation", mutationCanvas.gameObject);
            Set(mutation, "_exitButton", exitMutation);
            Set(mutation, "_monsterColb", monsterColb);
            Set(mutation, "_victimColb", victimColb);
            Set(mutation, "_catalog", catalog);
            Set(mutation, "_research", research);
            Set(mutation, "_mutagenUnlock", mutagens);

            // Mutation production and the mutation controller point at each other. Production is
            // also the only part here that gets the capsule unlock registry and the warehouse.
            Set(mutationProduction, "_mutation", mutation);
            Set(mutationProduction, "_catalog", catalog);
            Set(mutationProduction, "_config", config);
            Set(mutationProduction, "_research", research);
            Set(mutationProduction, "_unlockRegistry", unlocked);
            Set(mutationProduction, "_capsuleUnlock", capsules);
            Set(mutationProduction, "_mutagenUnlock", mutagens);
            Set(mutationProduction, "_warehouse", warehouse);
            Set(mutationProduction, "_toast", toast);
            Set(mutationProduction, "_progressSlider", Rect("MutationProgress", mutationCanvas).gameObject.AddComponent<Slider>());
            Set(mutationProduction, "_gameManager", ctx.GameManager);
        }

        /// <summary>A lab on the Clickable layer, standing at a point of its room and facing along its yaw.</summary>
        static Transform Lab(string name, Transform room, LabKind kind, Vector3 at, float yaw)
        {
            GameObject go = Go(name, room);
            go.layer = LayerMask.NameToLayer("Clickable");
            go.transform.SetPositionAndRotation(room.position + at, Quaternion.Euler(0f, yaw, 0f));
            var lab = go.AddComponent<LabInteractable>();
            Set(lab, "_labKind", kind);
            // This is the offset in the lab's local space that its LabInteractable is given as the
            // look offset.
            Set(lab, "_lookOffset", new Vector3(0f, 1.2f, 0.6f));
            var box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 1f, 0f);
            box.size = new Vector3(2.4f, 2f, 0.8f);
            return go.transform;
        }

        /// <summary>A flask of a lab, at a point of the lab's room.</summary>
        static ColbSelectable Colb(string name, Transform lab, string displayName, Vector3 at)
        {
            // Parents the flask to the lab, but places it from the lab's parent, which is the
            // room. The offset is therefore room-relative and ignores the lab's yaw. The flask
            // also keeps an identity rotation.
            GameObject go = Go(name, lab);
            go.layer = LayerMask.NameToLayer("Clickable");
            go.transform.SetPositionAndRotation(lab.parent.position + at, Quaternion.identity);
            var box = go.AddComponent<BoxCollider>();
            // The box is centred on the flask's pivot. A flask at Y = 0.6 is therefore covered
            // from 0 to 1.2.
            box.size = new Vector3(0.5f, 1.2f, 0.5f);
            var colb = go.AddComponent<ColbSelectable>();
            Set(colb, "_displayName", displayName);
            return colb;
        }

        /// <summary>The research toast (also used by special orders): a HUD panel with its label, faded by a group.</summary>
        static LabResearchToast Toast(GameSceneContext ctx)
        {
            // The CanvasGroup on the root is what the toast fades. The panel is a fixed 420 × 64
            // with a size-18 label.
            RectTransform root = Rect("ResearchToast", ctx.Hud, typeof(CanvasGroup));
            root.sizeDelta = new Vector2(420f, 64f);
            Label("Label", root, "", 18);
            return root.gameObject.AddComponent<LabResearchToast>();
        }
    }
}
