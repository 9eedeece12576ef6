// The UI prefabs the scenes hand to list controllers: one card or row each, with the children their
// views are wired to (no art).
using Landenia;
using RAID.Ralvelia;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static GameHost.SceneKit;

namespace GameHost
{
    internal static class UiPrefabs
    {
        public static void RegisterAll()
        {
            EngineLoop.RegisterPrefab("UI/BuildItemView", () =>
            {
                RectTransform card = Rect("BuildItemView", null, typeof(RectTransform), typeof(Image));
                var view = card.gameObject.AddComponent<BuildItemView>();
                Set(view, "_iconImage", Rect("Icon", card, typeof(RectTransform), typeof(Image)).GetComponent<Image>());
                Set(view, "_nameText", Tmp("Name", card));
                Set(view, "_priceText", Tmp("Price", card));
                Set(view, "_selectButton", Button("Btn_Buy", card, null));
                GameObject locked = Rect("Locked", card, typeof(RectTransform), typeof(Image)).gameObject;
                locked.SetActive(false);
                Set(view, "_lockedOverlay", locked);
                Set(view, "_tooltip", card.gameObject.AddComponent<UiTooltipTrigger>());
                return card.gameObject;
            });
        }
    }
}
