// Stand-in for UnityEngine.Canvas, CanvasGroup and RenderMode: they hold what code sets; nothing is drawn.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
        public bool pixelPerfect { get; set; }
        public float scaleFactor { get; set; } = 1f;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Canvas p = ParentCanvas(); p != null; p = p.ParentCanvas()) root = p;
                return root;
            }
        }

        Canvas ParentCanvas()
        {
            for (Transform t = transform != null ? transform.parent : null; t != null; t = t.parent)
            {
                Canvas c = t.gameObject.GetComponent<Canvas>();
                if (c != null) return c;
            }
            return null;
        }

        public static event Action preWillRenderCanvases;
        public static event Action willRenderCanvases;
        /// <summary>No canvas is rebuilt by the stand-in; raises the Unity events for listeners that expect them.</summary>
        public static void ForceUpdateCanvases() { preWillRenderCanvases?.Invoke(); willRenderCanvases?.Invoke(); }
    }

    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] float m_Alpha = 1f;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] bool m_BlocksRaycasts = true;
        [SerializeField] bool m_IgnoreParentGroups;

        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set => m_BlocksRaycasts = value; }
        public bool ignoreParentGroups { get => m_IgnoreParentGroups; set => m_IgnoreParentGroups = value; }

        // Walks the enabled groups from the object up, stopping after a group that ignores its parents (as Unity does).
        static bool AllGroups(GameObject go, Func<CanvasGroup, bool> test)
        {
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (CanvasGroup g in t.gameObject.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!test(g)) return false;
                    if (g.ignoreParentGroups) stop = true;
                }
                if (stop) break;
            }
            return true;
        }

        internal static bool AllowsInteraction(GameObject go) => AllGroups(go, g => g.interactable);
        internal static bool BlocksRaycastsAt(GameObject go) => AllGroups(go, g => g.blocksRaycasts);
    }
}
