// Game scene part: clock and speed, resource bar, reports, day and night, tooltips, exclusive panels, the strategy camera.
// The speed panel with the reports HUD (archive and weekly modal) beside it and the settings HUD are held on canvases
// of their own inside the gameplay UI, so the ending hides them with it; they build their layout themselves.
// PeriodStatsTracker comes with WorldClock.
using Landenia;
using RAID.Ralvelia;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using static GameHost.SceneKit;

namespace GameHost
{
    internal static class GameHud
    {
        public const string GainPopupPrefab = "UI/ResourceGainPopupView";

        public static void RegisterPrefabs()
        {
            EngineLoop.RegisterPrefab(GainPopupPrefab, () =>
            {
                RectTransform popup = Rect("ResourceGainPopupView", null, typeof(CanvasGroup));
                var view = popup.gameObject.AddComponent<ResourceGainPopupView>();
                Set(view, "_text", Tmp("Value", popup));
                Set(view, "_canvasGroup", popup.GetComponent<CanvasGroup>());
                return popup.gameObject;
            });
        }

        public static void Build(GameSceneContext ctx)
        {
            BuildStrategyCamera(ctx);
            BuildDayNight(ctx);
            BuildResourceBar(ctx);

            var hub = Go("UiExclusiveHub", ctx.Systems).AddComponent<UiExclusiveHub>();
            Set(hub, "_build", ctx.Hud.Find("BuildCatalog").GetComponent<BuildCatalogPanel>());

            // One shared tooltip on the HUD canvas; the build cards carry their own UiTooltipTrigger.
            RectTransform tooltip = Rect("Tooltip", ctx.Hud, typeof(CanvasGroup));
            tooltip.sizeDelta = new Vector2(360f, 80f);
            var tooltipLabel = Tmp("TooltipText", tooltip, "", 18);
            Set(tooltip.gameObject.AddComponent<UiTooltipView>(), "_label", tooltipLabel);

            Transform speed = Canvas("GameSpeedHud", 40, ctx.Hud).transform;
            speed.gameObject.AddComponent<GameSpeedHud>();
            Stretch(Rect("ReportsHud", speed)).gameObject.AddComponent<ReportsHud>();
            Canvas("SettingsHud", 60, ctx.Hud).gameObject.AddComponent<SettingsHud>();
        }

        /// <summary>
        /// The strategy camera: its target (CameraTarget) and the Cinemachine camera the main camera's brain follows.
        /// The start pose gives the main camera the pose GameScene gives it (looking down 55° at Lab_Gothic).
        /// </summary>
        static void BuildStrategyCamera(GameSceneContext ctx)
        {
            Transform cam = ctx.Camera.transform;
            Vector3 forward = cam.forward;
            float reach = -cam.position.y / forward.y;
            Vector3 target = cam.position + forward * reach;

            var vcam = Go("CinemachineCamera").AddComponent<CinemachineCamera>();
            vcam.transform.SetPositionAndRotation(cam.position, cam.rotation);
            var controller = ctx.StrategyCamera = Go("CameraTarget").AddComponent<StrategyCameraController>();
            Set(controller, "_virtualCamera", vcam);
            Set(controller, "_raycastCamera", ctx.Camera);
            Set(controller, "_clickableMask", (LayerMask)LayerMask.GetMask("Clickable"));
            Set(controller, "_placementController", ctx.Placement);
            Set(controller, "_placeItemMenu", ctx.PlaceItemMenu);
            Set(controller, "_startTargetWorldPosition", target);
            Set(controller, "_startYawDegrees", 0f);
            Set(controller, "_startFollowOffset", cam.position - target);
            Set(controller, "_followOffset", cam.position - target);
        }

        /// <summary>The sun, the lab's lamps with an emissive shade, the post-processing volume and the night stars.</summary>
        static void BuildDayNight(GameSceneContext ctx)
        {
            GameObject sunGo = Go("Directional Light");
            sunGo.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            var sun = sunGo.AddComponent<Light>();
            sun.type = LightType.Directional;

            Transform lab = ctx.Rooms["Lab_Gothic"].transform;
            var lamps = new Light[2];
            var shades = new Renderer[2];
            for (int i = 0; i < lamps.Length; i++)
            {
                GameObject lamp = Go("Lamp_" + (i + 1), lab);
                lamp.transform.localPosition = new Vector3(1.5f + 3f * i, 2f, -2.5f);
                lamps[i] = lamp.AddComponent<Light>();
                lamps[i].type = LightType.Point;
                lamps[i].enabled = false;
                GameObject shade = Go("Shade", lamp.transform, typeof(MeshFilter));
                shades[i] = shade.AddComponent<MeshRenderer>();
                shades[i].sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "LampShade" };
            }

            var volume = Go("Global Volume").AddComponent<Volume>();
            VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.Add<ColorAdjustments>();
            profile.Add<WhiteBalance>();
            profile.Add<Bloom>();
            profile.Add<Vignette>();
            volume.sharedProfile = profile;

            GameObject sky = Go("NightStarfield");
            var starfield = sky.AddComponent<NightStarfield>();
            GameObject stars = Go("Stars", sky.transform, typeof(MeshFilter));
            stars.AddComponent<MeshRenderer>();
            Set(starfield, "_stars", stars);

            var module = Go("DayNightModule", ctx.Systems).AddComponent<DayNightModule>();
            Set(module, "_sharedSettings", Resources.Load<DayNightSettings>("Config/DayNightSettings"));
            Set(module, "_directionalLight", sun);
            Set(module, "_volume", volume);
            Set(module, "_artificialLights", lamps);
            Set(module, "_emissiveRenderers", shades);
            Set(module, "_nightStarfield", starfield);
            Set(module, "_worldClock", ctx.Clock);
        }

        /// <summary>The top resource bar: it builds its chips itself; the scene gives it the clock, GameManager and the popup prefab.</summary>
        static void BuildResourceBar(GameSceneContext ctx)
        {
            RectTransform root = Stretch(Rect("ResourceStatsHud", ctx.Hud));
            var bar = root.gameObject.AddComponent<ResourceStatsHud>();
            Set(bar, "_clock", ctx.Clock);
            Set(bar, "_gameManager", ctx.GameManager);
            Set(bar, "_gainPopupPrefab", EngineLoop.GetPrefab(GainPopupPrefab).GetComponent<ResourceGainPopupView>());
        }
    }
}
