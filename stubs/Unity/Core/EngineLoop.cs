// The stand-in engine's player loop (no Unity counterpart as a public class): keeps the live objects,
// runs Awake/OnEnable/Start/Update/LateUpdate/OnDisable/OnDestroy in Unity's order with
// DefaultExecutionOrder, drives coroutines, delayed Destroy, scene loads and the
// RuntimeInitializeOnLoadMethod phases. The host and the tests call Boot, RegisterScene and Frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly List<GameObject> s_Objects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<ScriptableObject> s_Assets = new List<ScriptableObject>();
        static readonly List<(Object obj, float at)> s_TimedDestroys = new List<(Object, float)>();
        static readonly List<Object> s_EndOfFrameDestroys = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();
        static readonly Dictionary<string, Action> s_Scenes = new Dictionary<string, Action>();
        static readonly Dictionary<string, GameObject> s_Prefabs = new Dictionary<string, GameObject>();
        static int s_Deferred;
        static readonly List<GameObject> s_DeferredObjects = new List<GameObject>();
        static bool s_BuildingPrefab;
        static string s_PendingScene;
        static AsyncOperation s_PendingOperation;
        static Assembly s_GameAssembly;
        static bool s_AfterSceneLoadDone;

        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; internal set; }
        /// <summary>Raised after every frame (the input stand-in clears its one-frame flags here).</summary>
        public static event Action FrameEnded;
        public static event Action FrameStarting;

        // ---------------------------------------------------------------- boot and scenes
        public static void Reset()
        {
            // Objects that the teardown itself creates (a tween runner started from OnDisable...) go too, so
            // nothing of this session lives on in a static into the next one.
            for (int pass = 0; pass < 8; pass++)
                foreach (GameObject go in RootObjects()) DestroyNow(go);
            s_Objects.Clear(); s_Behaviours.Clear(); s_Assets.Clear(); s_TimedDestroys.Clear(); s_EndOfFrameDestroys.Clear();
            s_Scenes.Clear(); s_Prefabs.Clear(); s_PendingScene = null; s_PendingOperation = null; s_AfterSceneLoadDone = false;
            s_Deferred = 0; s_DeferredObjects.Clear();
            QuitRequested = false;
            FrameEnded = null; FrameStarting = null;
            Time.Reset();
            SceneManager.ResetState();
            Resources.ResetCache();
            PlayerPrefs.ResetCache();
        }

        public static void RegisterScene(string name, Action build) => s_Scenes[name] = build;
        public static bool HasScene(string name) => name != null && s_Scenes.ContainsKey(name);

        /// <summary>Builds a prefab asset: its objects are not live (no lifecycle, not found by Find) until instantiated.</summary>
        public static GameObject RegisterPrefab(string name, Func<GameObject> build)
        {
            s_BuildingPrefab = true;
            s_Deferred++;
            GameObject root;
            try { root = build(); }
            finally { s_Deferred--; s_BuildingPrefab = false; }
            foreach (GameObject go in s_DeferredObjects) s_Objects.Remove(go);
            foreach (GameObject go in s_DeferredObjects) foreach (Component c in go.m_Components) if (c is MonoBehaviour mb) s_Behaviours.Remove(mb);
            s_DeferredObjects.Clear();
            root.name = name;
            s_Prefabs[name] = root;
            return root;
        }
        public static GameObject GetPrefab(string name) => name != null && s_Prefabs.TryGetValue(name, out GameObject p) ? p : null;

        /// <summary>Boots like the player: SubsystemRegistration, BeforeSceneLoad, the first scene, AfterSceneLoad.</summary>
        public static void Boot(Assembly gameAssembly, string firstScene)
        {
            s_GameAssembly = gameAssembly;
            RunInitializeMethods(RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializeMethods(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitializeMethods(RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitializeMethods(RuntimeInitializeLoadType.BeforeSceneLoad);
            LoadSceneNow(firstScene);
        }

        static void RunInitializeMethods(RuntimeInitializeLoadType phase)
        {
            if (s_GameAssembly == null) return;
            // Only the assembly passed to Boot is searched, while Unity runs these methods from
            // every loaded script assembly.
            foreach (Type t in s_GameAssembly.GetTypes())
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a == null || a.loadType != phase) continue;
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                }
        }

        internal static void RequestScene(string name, AsyncOperation op)
        {
            s_PendingScene = name;
            s_PendingOperation = op;
        }

        internal static void LoadSceneNow(string name)
        {
            if (!s_Scenes.TryGetValue(name, out Action build)) { Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings"); return; }
            foreach (GameObject go in s_Objects.ToArray())
                if (go.transform.parent == null && !go.m_Destroyed && go.m_Scene.name != Scene.DontDestroyOnLoadScene.name) DestroyNow(go);
            Scene scene = SceneManager.SetActive(name);
            s_Deferred++;
            try { build(); }
            finally { s_Deferred--; }
            FlushDeferred();
            SceneManager.RaiseLoaded(scene);
            if (!s_AfterSceneLoadDone) { s_AfterSceneLoadDone = true; RunInitializeMethods(RuntimeInitializeLoadType.AfterSceneLoad); }
        }

        // ---------------------------------------------------------------- registry
        internal static void Register(GameObject go)
        {
            s_Objects.Add(go);
            if (s_Deferred > 0) s_DeferredObjects.Add(go);
        }
        internal static void RegisterAsset(ScriptableObject so) => s_Assets.Add(so);
        internal static IEnumerable<GameObject> AllGameObjects() => s_Objects.Where(g => !g.m_Destroyed).ToArray();
        internal static IEnumerable<Object> LiveAssets() => s_Assets.Where(a => !a.m_Destroyed).ToArray();
        internal static int RootIndex(GameObject go) => s_Objects.Where(g => g.transform.parent == null).ToList().IndexOf(go);
        public static IEnumerable<GameObject> RootObjects() => s_Objects.Where(g => !g.m_Destroyed && g.transform.parent == null).ToArray();

        internal static void BeginDeferred() => s_Deferred++;
        internal static void EndDeferred() { s_Deferred--; if (s_Deferred == 0) FlushDeferred(); }

        static void FlushDeferred()
        {
            if (s_BuildingPrefab) return;
            GameObject[] created = s_DeferredObjects.ToArray();
            s_DeferredObjects.Clear();
            foreach (GameObject go in created)
            {
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.m_Components.ToArray()) if (c is MonoBehaviour mb && !mb.m_Destroyed) Activate(mb);
            }
        }

        internal static void OnComponentAdded(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            s_Behaviours.Add(mb);
            if (s_Deferred > 0) return;
            if (c.gameObject.activeInHierarchy) Activate(mb);
        }

        static void Activate(MonoBehaviour mb)
        {
            if (!mb.m_Awoken) { mb.m_Awoken = true; InvokeMessage(mb, "Awake"); }
            if (mb.m_Enabled && !mb.m_OnEnableCalled && !mb.m_Destroyed && mb.gameObject.activeInHierarchy) { mb.m_OnEnableCalled = true; InvokeMessage(mb, "OnEnable"); }
        }

        static void Deactivate(MonoBehaviour mb)
        {
            if (mb.m_OnEnableCalled) { mb.m_OnEnableCalled = false; InvokeMessage(mb, "OnDisable"); }
        }

        internal static void EnableBehaviour(MonoBehaviour mb) { if (s_Deferred == 0 || mb.m_Awoken) Activate(mb); }
        internal static void DisableBehaviour(MonoBehaviour mb) => Deactivate(mb);

        internal static List<(MonoBehaviour mb, bool active)> ActivationSnapshot(GameObject go)
        {
            var list = new List<(MonoBehaviour, bool)>();
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true)) list.Add((mb, mb.gameObject.activeInHierarchy));
            return list;
        }

        internal static void ApplyActivationChanges(List<(MonoBehaviour mb, bool active)> before)
        {
            foreach (var (mb, wasActive) in before)
            {
                if (mb.m_Destroyed) continue;
                bool now = mb.gameObject.activeInHierarchy;
                if (now == wasActive) continue;
                if (now) { if (s_Deferred == 0 || mb.m_Awoken) Activate(mb); }
                else
                {
                    Deactivate(mb);
                    foreach (Coroutine c in mb.m_Coroutines.ToArray()) c.Stop();
                    mb.m_Coroutines.Clear();
                }
            }
        }

        // ---------------------------------------------------------------- destroy
        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (t > 0f) s_TimedDestroys.Add((obj, Time.time + t));
            else if (!s_EndOfFrameDestroys.Contains(obj)) s_EndOfFrameDestroys.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go:
                    var behaviours = go.GetComponentsInChildren<MonoBehaviour>(true);
                    foreach (MonoBehaviour mb in behaviours) if (!mb.m_Destroyed) Deactivate(mb);
                    foreach (MonoBehaviour mb in behaviours)
                        if (!mb.m_Destroyed && mb.m_Awoken) InvokeMessage(mb, "OnDestroy");
                    go.transform.m_Parent?.m_Children.Remove(go.transform);
                    MarkDestroyed(go.transform);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted.");
                    break;
                case Component c:
                    if (c is MonoBehaviour m)
                    {
                        Deactivate(m);
                        if (m.m_Awoken) InvokeMessage(m, "OnDestroy");
                        m.StopAllCoroutines();
                        s_Behaviours.Remove(m);
                    }
                    c.gameObject?.m_Components.Remove(c);
                    c.OnDestroyInternal();
                    break;
                default:
                    if (obj is ScriptableObject so) { InvokeMessage(so, "OnDisable"); InvokeMessage(so, "OnDestroy"); s_Assets.Remove(so); }
                    obj.OnDestroyInternal();
                    break;
            }
        }

        static void MarkDestroyed(Transform t)
        {
            foreach (Transform c in t.m_Children.ToArray()) MarkDestroyed(c);
            GameObject go = t.gameObject;
            foreach (Component c in go.m_Components)
            {
                if (c is MonoBehaviour mb) { mb.StopAllCoroutines(); s_Behaviours.Remove(mb); }
                c.OnDestroyInternal();
            }
            go.OnDestroyInternal();
            s_Objects.Remove(go);
        }

        // ---------------------------------------------------------------- messages
        internal static object InvokeMessage(object target, string message)
        {
            Type type = target.GetType();
            if (!s_Methods.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_Methods[(type, message)] = m;
            }
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        static int OrderOf(Type t)
        {
            if (!s_Order.TryGetValue(t, out int o))
                s_Order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        // ---------------------------------------------------------------- the frame
        /// <summary>Runs one frame of <paramref name="deltaTime"/> unscaled seconds.</summary>
        public static void Frame(float deltaTime)
        {
            FrameStarting?.Invoke();
            Time.Advance(deltaTime);
            for (int i = s_TimedDestroys.Count - 1; i >= 0; i--)
                if (s_TimedDestroys[i].at <= Time.time) { Object o = s_TimedDestroys[i].obj; s_TimedDestroys.RemoveAt(i); if (o) DestroyNow(o); }

            MonoBehaviour[] list = s_Behaviours.OrderBy(b => OrderOf(b.GetType())).ThenBy(b => b.m_InstanceID).ToArray();
            foreach (MonoBehaviour mb in list)
            {
                if (mb.m_Started || mb.m_Destroyed || !mb.isActiveAndEnabled) continue;
                mb.m_Started = true;
                if (InvokeMessage(mb, "Start") is System.Collections.IEnumerator routine) mb.StartCoroutine(routine);
            }
            // A frame here runs no FixedUpdate, physics step or OnGUI, all of which Unity's player
            // loop runs.
            foreach (MonoBehaviour mb in list) if (mb.m_Started && !mb.m_Destroyed && mb.isActiveAndEnabled) InvokeMessage(mb, "Update");
            foreach (MonoBehaviour mb in list)
            {
                if (mb.m_Destroyed || mb.m_Coroutines.Count == 0 || !mb.gameObject.activeInHierarchy) continue;
                foreach (Coroutine c in mb.m_Coroutines.ToArray()) c.Tick();
                mb.m_Coroutines.RemoveAll(c => c.IsDone);
            }
            foreach (MonoBehaviour mb in list) if (mb.m_Started && !mb.m_Destroyed && mb.isActiveAndEnabled) InvokeMessage(mb, "LateUpdate");

            foreach (Object o in s_EndOfFrameDestroys.ToArray()) if (o) DestroyNow(o);
            s_EndOfFrameDestroys.Clear();

            if (s_PendingScene != null && (s_PendingOperation == null || s_PendingOperation.ReadyToActivate()))
            {
                string scene = s_PendingScene; AsyncOperation op = s_PendingOperation;
                s_PendingScene = null; s_PendingOperation = null;
                LoadSceneNow(scene);
                op?.Complete();
            }
            else s_PendingOperation?.Advance();

            Time.EndFrame();
            FrameEnded?.Invoke();
        }

        /// <summary>Runs frames of <paramref name="step"/> seconds until <paramref name="seconds"/> have passed or Quit was called.</summary>
        public static void Run(float seconds, float step = 1f / 30f)
        {
            for (float t = 0f; t < seconds - 1e-5f && !QuitRequested; t += step) Frame(step);
        }
    }
}
