// Stand-in for UnityEngine.EventSystems: UIBehaviour, EventSystem, event data, RaycastResult and input module shells.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        [NonSerialized] GameObject m_CurrentSelected;
        [NonSerialized] bool m_Selecting;

        public static EventSystem current
        {
            get
            {
                s_Systems.RemoveAll(s => s == null);
                return s_Systems.Count > 0 ? s_Systems[0] : null;
            }
            set
            {
                int i = s_Systems.IndexOf(value);
                // An unknown system is ignored silently here, while Unity logs an error when
                // current is set to a system it does not know.
                if (i < 0) return;
                s_Systems.RemoveAt(i);
                s_Systems.Insert(0, value);
            }
        }

        public GameObject currentSelectedGameObject => m_CurrentSelected;
        public bool alreadySelecting => m_Selecting;

        protected override void OnEnable() { if (!s_Systems.Contains(this)) s_Systems.Add(this); }
        protected override void OnDisable() { s_Systems.Remove(this); }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_Selecting) { Debug.LogError("Attempting to select " + selected + "while already selecting an object."); return; }
            m_Selecting = true;
            try
            {
                if (selected == m_CurrentSelected) return;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
                m_CurrentSelected = selected;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            }
            finally { m_Selecting = false; }
        }

        /// <summary>True when the host's pointer (UiInput.PointerOver) is over an active UI object.</summary>
        public bool IsPointerOverGameObject() => UiInput.IsPointerOverUi();

        /// <summary>The stand-in's raycast: the object the host's pointer is over (UiInput.PointerOver), if any.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            if (!UiInput.IsPointerOverUi()) return;
            GameObject go = UiInput.PointerOver;
            raycastResults.Add(new RaycastResult { gameObject = go, module = go.GetComponentInParent<BaseRaycaster>(), screenPosition = eventData != null ? eventData.position : UiInput.PointerPosition });
        }

        public override string ToString() => "EventSystem (selected: " + (m_CurrentSelected != null ? m_CurrentSelected.name : "none") + ")";
    }

    public abstract class BaseInputModule : UIBehaviour { }

    /// <summary>
    /// Unlike Unity's raycaster, this one has no Raycast method or event camera. RaycastAll only
    /// looks one up above the hovered object to fill the result's module.
    /// </summary>
    public abstract class BaseRaycaster : UIBehaviour
    {
    }

    public struct RaycastResult
    {
        GameObject m_GameObject;
        public GameObject gameObject { get => m_GameObject; set => m_GameObject = value; }
        public BaseRaycaster module;
        public Vector2 screenPosition;
        public override string ToString() => "Name: " + m_GameObject;
    }

    public abstract class AbstractEventData
    {
    }

    public class BaseEventData : AbstractEventData
    {
        readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public GameObject pointerEnter { get; set; }
        public GameObject lastPress { get; private set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerClick { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public List<GameObject> hovered = new List<GameObject>();
        public bool eligibleForClick { get; set; }
        public int pointerId { get; set; } = -1;
        public Vector2 position { get; set; }
        public Vector2 pressPosition { get; set; }
        public float clickTime { get; set; }
        public int clickCount { get; set; }
        public InputButton button { get; set; }

        GameObject m_PointerPress;
        public GameObject pointerPress
        {
            get => m_PointerPress;
            set { if (m_PointerPress == value) return; lastPress = m_PointerPress; m_PointerPress = value; }
        }

        public override string ToString() => "<b>Position</b>: " + position + "\n<b>button</b>: " + button + "\n<b>pointerEnter</b>: " + pointerEnter + "\n<b>pointerPress</b>: " + pointerPress;
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// This module is empty and EventSystem here has no Update, so no input becomes pointer or
    /// selection events. In Unity the EventSystem has its current input module process input each
    /// frame.
    /// </summary>
    public class InputSystemUIInputModule : UnityEngine.EventSystems.BaseInputModule { }
}
