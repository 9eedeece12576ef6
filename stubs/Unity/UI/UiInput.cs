// Stand-in only (no Unity counterpart): lets the host drive the UI pointer - hover and click through the handler interfaces.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public static class UiInput
    {
        static GameObject s_Hovered;

        /// <summary>The object the pointer is over; EventSystem.IsPointerOverGameObject() is true while it is alive and active.</summary>
        public static GameObject PointerOver { get; set; }

        /// <summary>The pointer's screen position given to event data (Hover and Click move it to the target's centre).</summary>
        public static Vector2 PointerPosition { get; set; }

        internal static bool IsPointerOverUi() => PointerOver != null && PointerOver.activeInHierarchy;

        /// <summary>
        /// Moves the pointer onto <paramref name="target"/> (null: off all UI): pointer exit on the objects left,
        /// pointer enter on the objects entered (the target and its parents up to the common ancestor), then
        /// pointer move on the hovered ones. Sets PointerOver to the target.
        /// </summary>
        public static void Hover(GameObject target)
        {
            if (target != null && !target.activeInHierarchy) target = null;
            if (target != null) PointerPosition = CenterOf(target, PointerPosition);
            PointerEventData data = NewData(target);

            List<GameObject> oldChain = Chain(s_Hovered), newChain = Chain(target);
            foreach (GameObject go in oldChain)
                if (!newChain.Contains(go)) ExecuteEvents.Execute(go, data, ExecuteEvents.pointerExitHandler);
            foreach (GameObject go in newChain)
                if (!oldChain.Contains(go)) ExecuteEvents.Execute(go, data, ExecuteEvents.pointerEnterHandler);
            foreach (GameObject go in newChain)
                if (go != null) ExecuteEvents.Execute(go, data, ExecuteEvents.pointerMoveHandler);

            s_Hovered = target;
            PointerOver = target;
        }

        /// <summary>
        /// A left click on <paramref name="target"/> as Unity's input module does it: hover (enter), pointer down through
        /// the hierarchy (ExecuteHierarchy), pointer up on the pressed object, then pointer click on the first object from
        /// the target up its parents with an active IPointerClickHandler (so a Button under a label receives it).
        /// Nothing happens when the target is inactive or a parent CanvasGroup has blocksRaycasts off.
        /// Returns true when a click handler received the click and it is not a non-interactable Selectable.
        /// </summary>
        public static bool Click(GameObject target)
        {
            if (target == null || !target.activeInHierarchy || !CanvasGroup.BlocksRaycastsAt(target)) return false;
            Hover(target);
            PointerEventData data = NewData(target);
            data.eligibleForClick = true;
            data.clickCount = 1;
            data.clickTime = Time.unscaledTime;
            data.pressPosition = data.position;
            data.pointerPressRaycast = data.pointerCurrentRaycast;

            EventSystem es = EventSystem.current;
            GameObject selectHandler = ExecuteEvents.GetEventHandler<ISelectHandler>(target);
            if (es != null && selectHandler != es.currentSelectedGameObject) es.SetSelectedGameObject(null, data);

            GameObject pressed = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler);
            GameObject clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            if (pressed == null) pressed = clickHandler;
            data.pointerPress = pressed;
            data.rawPointerPress = target;
            data.pointerClick = clickHandler;

            if (pressed != null) ExecuteEvents.Execute(pressed, data, ExecuteEvents.pointerUpHandler);
            bool handled = false;
            clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            if (clickHandler != null && clickHandler == data.pointerClick)
            {
                Selectable sel = clickHandler.GetComponent<Selectable>();
                bool interactable = sel == null || sel.IsInteractable();
                handled = ExecuteEvents.Execute(clickHandler, data, ExecuteEvents.pointerClickHandler) && interactable;
            }
            data.eligibleForClick = false;
            data.pointerPress = null;
            data.rawPointerPress = null;
            return handled;
        }

        static PointerEventData NewData(GameObject target)
        {
            var data = new PointerEventData(EventSystem.current)
            {
                pointerId = -1,
                position = PointerPosition,
                button = PointerEventData.InputButton.Left,
                pointerEnter = target,
                pointerCurrentRaycast = new RaycastResult { gameObject = target, screenPosition = PointerPosition },
            };
            data.hovered.AddRange(Chain(target));
            return data;
        }

        static List<GameObject> Chain(GameObject go)
        {
            var list = new List<GameObject>();
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
                if (t.gameObject != null) list.Add(t.gameObject);
            return list;
        }

        static Vector2 CenterOf(GameObject go, Vector2 fallback)
        {
            if (!(go.transform is RectTransform rt)) return fallback;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            Vector3 c = (corners[0] + corners[2]) * 0.5f;
            return new Vector2(c.x, c.y);
        }
    }
}
