// Stand-in for UnityEngine.SceneManagement: scenes are built by builders that the host registered by name.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        internal static readonly Scene DontDestroyOnLoadScene = new Scene("DontDestroyOnLoad", -1);
        readonly int m_Handle;
        readonly string m_Name;

        internal Scene(string name, int handle) { m_Name = name; m_Handle = handle; }

        public string name => m_Name;
        public bool IsValid() => m_Name != null;
        public GameObject[] GetRootGameObjects()
        {
            string n = m_Name;
            return EngineLoop.RootObjects().Where(g => g.m_Scene.name == n).ToArray();
        }
        public bool Equals(Scene other) => m_Handle == other.m_Handle && m_Name == other.m_Name;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        static Scene s_Active = new Scene("", 0);
        static int s_NextHandle = 1;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => s_Active;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// The mode is dropped, so an Additive load is requested exactly like a Single one; Unity
        /// keeps the scenes already loaded when the mode is Additive.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) => EngineLoop.RequestScene(sceneName, null);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!EngineLoop.HasScene(sceneName)) { Debug.LogError("Scene '" + sceneName + "' couldn't be loaded"); return null; }
            var op = new AsyncOperation();
            EngineLoop.RequestScene(sceneName, op);
            return op;
        }

        internal static Scene SetActive(string name)
        {
            Scene old = s_Active;
            s_Active = new Scene(name, s_NextHandle++);
            activeSceneChanged?.Invoke(old, s_Active);
            return s_Active;
        }
        /// <summary>
        /// The mode reported is always Single, even when the caller asked for Additive.
        /// </summary>
        internal static void RaiseLoaded(Scene scene) => sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
        // Like Unity with domain reload off, static subscribers stay across play sessions (the game's own
        // static flags, such as FmodAudioService's hook, stay too).
        internal static void ResetState() { s_Active = new Scene("", 0); }
    }
}
