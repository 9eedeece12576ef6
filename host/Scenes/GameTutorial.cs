// Game scene part: the lab tutorial (scene LabTutorial: LabTutorialDirector and what it needs).
// The director sits on its own canvas above the HUD with the assistant's speech panel, the checklist, the
// recap (hidden in the scene until shown) and the HUD highlight as children; its timeline holds one step
// marker per tutorial step. The checklist and the recap build their own layout.
using Landenia;
using RAID.Ralvelia;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.UI;
using static GameHost.SceneKit;

namespace GameHost
{
    internal static class GameTutorial
    {
        public static void Build(GameSceneContext ctx)
        {
            Canvas canvas = Canvas("TutorialCanvas", 200);
            RectTransform root = Stretch(Rect("LabTutorial", canvas.transform));
            AssistantSpeechPanel speech = SpeechPanel(root);
            var todo = Stretch(Rect("TutorialTodoList", root)).gameObject.AddComponent<TutorialTodoList>();
            RectTransform recapRoot = Stretch(Rect("TutorialRecapPanel", root));
            recapRoot.gameObject.SetActive(false);
            var recap = recapRoot.gameObject.AddComponent<TutorialRecapPanel>();
            var highlight = Rect("TutorialHudHighlight", root).gameObject.AddComponent<TutorialHudHighlight>();

            var director = root.gameObject.AddComponent<LabTutorialDirector>();
            PlayableDirector timeline = root.GetComponent<PlayableDirector>();
            timeline.playOnAwake = false;
            timeline.playableAsset = Timeline();
            Set(director, "_config", Resources.Load<LabTutorialConfig>("Config/LabTutorialConfig"));
            Set(director, "_speech", speech);
            Set(director, "_todo", todo);
            Set(director, "_recap", recap);
            Set(director, "_hudHighlight", highlight);
            Set(director, "_timeline", timeline);
            Set(director, "_camera", ctx.StrategyCamera);
            Set(director, "_labRoom", ctx.Rooms["Lab_Gothic"]);
            Set(director, "_warehouseRoom", ctx.Rooms["Warehouse"]);
            Set(director, "_salesRoom", ctx.Rooms["Sales"]);
            Set(director, "_storageTank", Resources.Load<PlaceableData>("Data/Placeables/StorageTank"));
            Set(director, "_sellerTable", Resources.Load<PlaceableData>("Data/Placeables/SellerTable"));
            Set(director, "_gameManager", ctx.GameManager);
            Set(director, "_placement", ctx.Placement);
            Set(director, "_buildHud", ctx.Hud.Find("BuildOpenButton").GetComponent<BuildCatalogHud>());
            Set(director, "_buildPanel", ctx.Hud.Find("BuildCatalog").GetComponent<BuildCatalogPanel>());
        }

        /// <summary>
        /// The assistant's banner: a modal blocker behind it, the bubble with portrait, name and line, and the
        /// «Далее» button. Built inactive so the panel wakes with its references set and hides itself.
        /// </summary>
        static AssistantSpeechPanel SpeechPanel(Transform parent)
        {
            RectTransform panel = Stretch(Rect("AssistantSpeechPanel", parent, typeof(CanvasGroup)));
            panel.gameObject.SetActive(false);
            RectTransform blocker = Stretch(Rect("ModalBlocker", panel, typeof(Image)));
            RectTransform bubbleRoot = Rect("SpeechRoot", panel);
            bubbleRoot.sizeDelta = new Vector2(760f, 220f);
            RectTransform bubble = Stretch(Rect("Bubble", bubbleRoot, typeof(Image)));
            RectTransform portrait = Rect("Portrait", bubble, typeof(Image));
            portrait.sizeDelta = new Vector2(160f, 160f);

            var view = panel.gameObject.AddComponent<AssistantSpeechPanel>();
            Set(view, "_root", bubbleRoot);
            Set(view, "_modalBlocker", blocker);
            Set(view, "_canvasGroup", panel.GetComponent<CanvasGroup>());
            Set(view, "_bubbleImage", bubble.GetComponent<Image>());
            Set(view, "_portraitImage", portrait.GetComponent<Image>());
            Set(view, "_nameText", Label("SpeakerName", bubble, "", 22));
            Set(view, "_bodyText", Label("SpeechText", bubble, "", 20));
            Set(view, "_continueButton", Button("Btn_Continue", bubble, "Далее"));
            panel.gameObject.SetActive(true);
            return view;
        }

        /// <summary>The tutorial timeline: a marker track with one step marker a second, in the steps' order.</summary>
        static TimelineAsset Timeline()
        {
            var asset = ScriptableObject.CreateInstance<TimelineAsset>();
            asset.name = "LabTutorialTimeline";
            asset.CreateMarkerTrack();
            foreach (TutorialStepId step in System.Enum.GetValues(typeof(TutorialStepId)))
                asset.markerTrack.CreateMarker<TutorialStepMarker>((int)step).SetStep(step);
            return asset;
        }
    }
}
