/*
 * Keeps one persistent loader object that loads a scene asynchronously behind a loading screen
 * view. Callers use the static Load method, which trims the name, finds or creates the instance
 * through Resolve, and passes the request to BeginLoad. BeginLoad checks that the scene can be
 * loaded, notifies the splash sequence, and starts a coroutine that drives the view's Show,
 * SetProgress and Hide. The _loading flag rejects new requests while that coroutine runs, and
 * Awake destroys any second instance so the static field refers to one object.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Асинхронная загрузка сцен с экраном загрузки.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-95)]
    public sealed class SceneLoadingService : MonoBehaviour
    {
        /// <summary>
        /// Minimum time in seconds, counted with unscaled time, before the new scene may activate.
        /// </summary>
        const float MinVisibleSeconds = 0.45f;

        static SceneLoadingService _instance;

        [SerializeField] LoadingScreenView _view;
        [SerializeField] bool _buildViewIfMissing = true;
        [SerializeField] string _defaultStatus = "Загрузка…";

        bool _loading;

        public static SceneLoadingService Instance => _instance;

        public static SceneLoadingService Resolve()
        {
            if (_instance != null)
                return _instance;

            // Outside play mode no object is created, so this may return null, and Load's ?. call
            // then does nothing.
            _instance = FindFirstObjectByType<SceneLoadingService>();
            if (_instance != null || !Application.isPlaying)
                return _instance;

            _instance = new GameObject("SceneLoadingService").AddComponent<SceneLoadingService>();
            return _instance;
        }

        public static void Load(string sceneName, string status = null)
        {
            if (string.IsNullOrWhiteSpace(sceneName))
                return;

            Resolve()?.BeginLoad(sceneName.Trim(), status);
        }

        void Awake()
        {
            // A duplicate's whole GameObject is destroyed, not just this component.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            DontDestroyOnLoad(gameObject);
            EnsureView();
        }

        void OnDestroy()
        {
            if (_instance == this)
                _instance = null;
        }

        void EnsureView()
        {
            // The search includes inactive children.
            if (_view == null)
                _view = GetComponentInChildren<LoadingScreenView>(true);

            if (_view == null && _buildViewIfMissing)
            {
                var go = new GameObject("LoadingScreenView",
                    typeof(RectTransform),
                    typeof(LoadingScreenView));
                go.transform.SetParent(transform, false);
                _view = go.GetComponent<LoadingScreenView>();
            }

            _view?.EnsureSetup();
        }

        void BeginLoad(string sceneName, string status)
        {
            // A request that arrives during a load is dropped, not queued.
            if (_loading)
                return;

            if (!Application.CanStreamedLevelBeLoaded(sceneName))
            {
                Debug.LogWarning($"Сцена «{sceneName}» не в Build Settings.");
                return;
            }

            // The match ignores case, so any casing of the main menu scene's name takes the
            // SkipNextShow branch.
            if (string.Equals(sceneName, SceneMenuNavigator.MainMenuSceneName,
                    System.StringComparison.OrdinalIgnoreCase))
            {
                BootSplashSequence.SkipNextShow();
            }
            else
            {
                BootSplashSequence.MarkSessionPastBoot();
            }

            StartCoroutine(LoadRoutine(sceneName, string.IsNullOrWhiteSpace(status)
                ? _defaultStatus
                : status));
        }

        System.Collections.IEnumerator LoadRoutine(string sceneName, string status)
        {
            _loading = true;
            EnsureView();

            if (_view == null)
            {
                Debug.LogWarning("[SceneLoading] LoadingScreenView не найден на сцене.");
                // Without a view the scene loads and activates as soon as it is ready, with no
                // minimum display time.
                var fallback = SceneManager.LoadSceneAsync(sceneName);
                while (fallback != null && !fallback.isDone)
                    yield return null;
                _loading = false;
                yield break;
            }

            _view.Show(status);
            // Waits one frame after showing the screen before loading starts.
            yield return null;

            var operation = SceneManager.LoadSceneAsync(sceneName);
            if (operation == null)
            {
                _view.Hide();
                _loading = false;
                yield break;
            }

            // While activation is held, Unity stops progress at 0.9, and dividing by 0.9 maps that
            // to a full bar, so progress 0.45 shows as 0.5.
            operation.allowSceneActivation = false;
            float elapsed = 0f;

            while (!operation.isDone)
            {
                elapsed += Time.unscaledDeltaTime;
                _view.SetProgress(Mathf.Clamp01(operation.progress / 0.9f));

                // Both conditions must hold, so a scene that is ready at 0.2 s still waits until
                // 0.45 s have passed.
                if (operation.progress >= 0.9f && elapsed >= MinVisibleSeconds)
                    operation.allowSceneActivation = true;

                yield return null;
            }

            _view.Hide();
            _loading = false;
        }
    }
}
