// Game scene part: story events and the ending: cultist events and dialogues, the assistant's day hint, the Cthulhu laser ritual and the ending cutscene.
// The cultist dialogue and the recap panel build their windows themselves at runtime; the assistant's speech panel is laid out here.
// Both services switch themselves off on the tutorial scene.
using Landenia;
using RAID.Ralvelia;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.UI;
using static GameHost.SceneKit;

namespace GameHost
{
    internal static class GameStory
    {
        /// <summary>Where the ritual block stands in the ritual hall (its anchor cell; 2×2, unturned).</summary>
        static readonly Vector2Int CradleCell = new Vector2Int(3, 2);

        public static void Build(GameSceneContext ctx)
        {
            BuildCultist(ctx);
            BuildDayHint(ctx);
            BuildRitual(ctx);
            BuildEnding(ctx);
        }

        static void BuildCultist(GameSceneContext ctx)
        {
            var modal = Stretch(Rect("CultistDialogueModal", ctx.Hud)).gameObject.AddComponent<CultistDialogueModal>();
            var service = Go("CultistEventService", ctx.Systems).AddComponent<CultistEventService>();
            Set(service, "_config", Resources.Load<CultistEventConfig>("Config/CultistEventConfig"));
            Set(service, "_modal", modal);
            Set(service, "_gameManager", ctx.GameManager);
        }

        /// <summary>The day hint: the assistant's speech panel (banner, modal blocker, «Далее») and the recap cards.</summary>
        static void BuildDayHint(GameSceneContext ctx)
        {
            RectTransform panel = Stretch(Rect("AssistantSpeechPanel", ctx.Hud, typeof(CanvasGroup)));
            RectTransform blocker = Stretch(Rect("ModalBlocker", panel, typeof(Image)));
            RectTransform root = Rect("Root", panel);
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(1f, 0f);
            root.sizeDelta = new Vector2(620f, 220f);
            RectTransform bubble = Stretch(Rect("Bubble", root, typeof(Image), typeof(Button)));
            RectTransform portrait = Rect("Portrait", root, typeof(Image));
            portrait.sizeDelta = new Vector2(160f, 160f);
            Text speaker = Label("Name", root, "", 20);
            Text body = Label("Body", root, "", 20);
            Button next = Button("Btn_Continue", root, "Далее");

            var speech = panel.gameObject.AddComponent<AssistantSpeechPanel>();
            Set(speech, "_root", root);
            Set(speech, "_modalBlocker", blocker);
            Set(speech, "_canvasGroup", panel.GetComponent<CanvasGroup>());
            Set(speech, "_bubbleImage", bubble.GetComponent<Image>());
            Set(speech, "_portraitImage", portrait.GetComponent<Image>());
            Set(speech, "_nameText", speaker);
            Set(speech, "_bodyText", body);
            Set(speech, "_continueButton", next);

            var recap = Rect("TutorialRecapPanel", ctx.Hud).gameObject.AddComponent<TutorialRecapPanel>();

            var service = Go("AssistantDayHintService", ctx.Systems).AddComponent<AssistantDayHintService>();
            Set(service, "_config", Resources.Load<AssistantDayHintConfig>("Config/AssistantDayHintConfig"));
            Set(service, "_speech", speech);
            Set(service, "_recap", recap);
        }

        /// <summary>The ritual block stands in the ritual hall as a scene item of its grid; the lasers are bought for it.</summary>
        static void BuildRitual(GameSceneContext ctx)
        {
            RoomGrid hall = ctx.Rooms["RitualHall"];
            GameObject cradle = Object.Instantiate(EngineLoop.GetPrefab("Placeables/CthulhuCradle"), hall.transform);
            cradle.name = "CthulhuCradle";
            cradle.transform.SetPositionAndRotation(hall.GetCellCenterWorld(CradleCell),
                PlacementController.GetItemWorldRotation(hall, PlacementRotation.Degrees0));
            var item = cradle.GetComponent<PlacedItem>();
            Set(item, "_roomGrid", hall);
            Set(item, "_startCell", CradleCell);
            Set(item, "_footprintSize", new Vector2Int(2, 2));
            Set(item, "_saveInstanceId", "placed.cthulhucradle");
        }

        /// <summary>
        /// The ending: a director with the ending timeline, the letterbox and the end panel on a canvas of their own
        /// (the HUD's canvases are switched off while it plays), the target the cutscene camera looks at.
        /// </summary>
        static void BuildEnding(GameSceneContext ctx)
        {
            Transform ui = Canvas("CutsceneUI", 300).transform;
            RectTransform letterbox = Stretch(Rect("Letterbox", ui));
            RectTransform top = Bar("TopBar", letterbox, 1f);
            RectTransform bottom = Bar("BottomBar", letterbox, 0f);
            RectTransform panel = Stretch(Rect("EndingPanel", ui, typeof(CanvasGroup), typeof(Image)));
            var text = Tmp("EndingText", panel, "", 48);
            Button menu = Button("Btn_MainMenu", panel, "В главное меню");

            var timeline = ScriptableObject.CreateInstance<TimelineAsset>();
            timeline.name = "CthulhuEnding";
            timeline.durationMode = TimelineAsset.DurationMode.FixedLength;
            timeline.fixedDuration = 12d; // no tracks the stand-in plays; it runs to its end

            GameObject go = Go("CthulhuEndingCutscene", ctx.Systems, typeof(PlayableDirector));
            var director = go.GetComponent<PlayableDirector>();
            director.playableAsset = timeline;
            var ending = go.AddComponent<CthulhuEndingCutscene>();
            Set(ending, "_timeline", director);
            Set(ending, "_cutsceneTarget", Go("CutsceneTarget").transform);
            Set(ending, "_mainGameplayUi", ctx.Hud.gameObject);
            Set(ending, "_letterbox", letterbox.gameObject);
            Set(ending, "_topLetterboxBar", top);
            Set(ending, "_bottomLetterboxBar", bottom);
            Set(ending, "_endingPanel", panel.gameObject);
            Set(ending, "_endingCanvasGroup", panel.GetComponent<CanvasGroup>());
            Set(ending, "_endingText", text);
            Set(ending, "_mainMenuButton", menu);
        }

        static RectTransform Bar(string name, Transform parent, float edge)
        {
            RectTransform bar = Rect(name, parent, typeof(Image));
            bar.anchorMin = new Vector2(0f, edge);
            bar.anchorMax = new Vector2(1f, edge);
            bar.pivot = new Vector2(0.5f, edge);
            bar.sizeDelta = new Vector2(0f, 120f);
            bar.GetComponent<Image>().color = Color.black;
            return bar;
        }
    }
}
