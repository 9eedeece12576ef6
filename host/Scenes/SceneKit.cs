// Small helpers the scene builders use to lay out the objects a scene file would hold.
using System;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GameHost
{
    internal static class SceneKit
    {
        /// <summary>
        /// Index 5 is Unity's built-in UI layer; Rect puts every UI object on it.
        /// </summary>
        public const int UiLayer = 5;

        public static GameObject Go(string name, Transform parent = null, params Type[] components)
        {
            var go = new GameObject(name, components);
            // Passing false to SetParent keeps the local position, rotation and scale, so a new
            // object sits at its parent's origin. With no parent it stays at the scene root.
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        public static RectTransform Rect(string name, Transform parent, params Type[] components)
        {
            // Prepending RectTransform makes the GameObject get a RectTransform in place of a
            // plain Transform; the cast on the next line depends on that. Canvas passes a null
            // parent, so the new object stays at the root.
            var go = new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray()) { layer = UiLayer };
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>
        /// Anchors at the parent's corners with zero offsets make the rect fill its parent. It
        /// returns the same rect so calls can be chained.
        /// </summary>
        public static RectTransform Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return rt;
        }

        /// <summary>A screen canvas; under a parent canvas, a nested one that draws at its own sorting order.</summary>
        public static Canvas Canvas(string name, int sortingOrder = 0, Transform parent = null)
        {
            RectTransform rt = Rect(name, parent);
            rt.sizeDelta = new Vector2(1920f, 1080f);
            var canvas = rt.gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            // Only a nested canvas needs overrideSorting for its own sortingOrder to count. A
            // top-level overlay canvas uses the order directly.
            canvas.overrideSorting = parent != null;
            rt.gameObject.AddComponent<CanvasScaler>();
            rt.gameObject.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        public static Text Label(string name, Transform parent, string text, int size = 24)
        {
            RectTransform rt = Stretch(Rect(name, parent));
            var label = rt.gameObject.AddComponent<Text>();
            label.text = text;
            label.fontSize = size;
            return label;
        }

        /// <summary>
        /// Every button is 320×64 and uses its Image as the target graphic. A null label adds no
        /// Text child, which the full-screen backdrops use.
        /// </summary>
        public static Button Button(string name, Transform parent, string label)
        {
            RectTransform rt = Rect(name, parent);
            rt.sizeDelta = new Vector2(320f, 64f);
            var image = rt.gameObject.AddComponent<Image>();
            var button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            if (label != null) Label("Text", rt, label);
            return button;
        }

        public static Camera MainCamera(Vector3 position, Vector3 euler)
        {
            GameObject go = Go("Main Camera");
            // The MainCamera tag is what lets Camera.main find this camera.
            go.tag = "MainCamera";
            go.transform.SetPositionAndRotation(position, Quaternion.Euler(euler));
            return go.AddComponent<Camera>();
        }

        public static EventSystem EventSystem() => Go("EventSystem").AddComponent<EventSystem>();

        public static TMP_Text Tmp(string name, Transform parent, string text = "", int size = 24)
        {
            RectTransform rt = Stretch(Rect(name, parent));
            var label = rt.gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            return label;
        }

        /// <summary>An enabled input action bound to one control path, as the project's action asset gives it.</summary>
        public static InputActionReference Action(string name, InputActionType type, string binding)
        {
            // The action is enabled here, before it is wrapped, so readers of the reference get a
            // live action.
            var action = new InputAction(name, type, binding);
            action.Enable();
            return InputActionReference.Create(action);
        }

        /// <summary>Applies a scene component's saved fields from src/Resources/SceneData/NAME.json.</summary>
        public static T Data<T>(T component, string name) where T : Component
        {
            // FromJsonOverwrite writes only the fields present in the JSON; every other field
            // keeps its current value.
            JsonUtility.FromJsonOverwrite(Resources.Load<TextAsset>("SceneData/" + name).text, component);
            return component;
        }

        /// <summary>Sets a serialized private field, as the scene or prefab file would.</summary>
        public static void Set(object target, string field, object value)
        {
            // The loop walks from the runtime type up through its base types. DeclaredOnly makes
            // each GetField call see only fields declared on that type, and a private field
            // declared on a base type is found only at that type. The first match wins; if no type
            // declares the field, MissingFieldException is thrown.
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (f == null) continue;
                f.SetValue(target, value);
                return;
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }
    }
}
