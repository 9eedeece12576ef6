using System.Collections;
using Landenia;
using Landenia.Saving;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Видит смену сцены → ждёт инициализации контроллеров → вызывает TryLoad.
    /// </summary>
    [DefaultExecutionOrder(80)]
    public sealed class PendingSaveLoadApplier : MonoBehaviour
    {
        /// <summary>
        /// Single persistent instance; duplicates destroy themselves in Awake.
        /// </summary>
        private static PendingSaveLoadApplier _instance;
        private bool _armed;

        public static void EnsureExists()
        {
            if (_instance != null)
            {
                return;
            }

            var go = new GameObject("PendingSaveLoadApplier");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<PendingSaveLoadApplier>();
        }

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            DontDestroyOnLoad(gameObject);
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!PendingSaveLoad.TryPeek(out _, out var pendingScene))
            {
                return;
            }

            // A request belongs to the very next scene load. Any other scene, the menu included,
            // means its load was dropped (SceneLoadingService ignores calls during a load), so the
            // stale request is discarded instead of being applied to a later new game.
            if (!string.IsNullOrWhiteSpace(pendingScene)
                && !string.Equals(scene.name, pendingScene.Trim(), System.StringComparison.OrdinalIgnoreCase))
            {
                PendingSaveLoad.Clear();
                return;
            }

            // Without a scene key, returning to the menu must not consume the pending request.
            if (string.Equals(scene.name, "MainMenu", System.StringComparison.Ordinal))
            {
                return;
            }

            // The flag is checked after the wait so the load runs only once per arming.
            _armed = true;
            StartCoroutine(ApplyNextFrame());
        }

        private IEnumerator ApplyNextFrame()
        {
            // GameManager.Awake / Start цепочка + SaveGameController
            yield return null;
            yield return null;

            if (!_armed)
            {
                yield break;
            }

            _armed = false;

            // Consumed before loading, so a failed load is never retried on the next scene.
            if (!PendingSaveLoad.TryConsume(out var slotId))
            {
                yield break;
            }

            var manager = FindFirstObjectByType<GameManager>();
            // Prefers the manager's controller, falling back to any controller in the scene.
            var save = manager != null ? manager.SaveGameController : FindFirstObjectByType<SaveGameController>();
            if (save == null)
            {
                Debug.LogWarning("[LoadGame] SaveGameController не найден — слот не применён.");
                yield break;
            }

            if (!save.TryLoad(slotId, out var message))
            {
                Debug.LogWarning($"[LoadGame] Не удалось загрузить «{slotId}»: {message}");
            }
            else
            {
                // После TryLoad Spawn — переопределяем камеру и позицию культиста из JSON.
                if (!SaveSlotCamera.TryRestoreToScene(slotId, out var cameraMessage))
                {
                    Debug.LogWarning($"[LoadGame] Камера не восстановлена: {cameraMessage}");
                }

                if (!SaveSlotCultist.TryRestoreToScene(slotId, out var cultistMessage))
                {
                    Debug.LogWarning($"[LoadGame] Культист не восстановлен: {cultistMessage}");
                }

                if (!SaveSlotAssistantHint.TryRestoreToScene(slotId, out var hintMessage))
                {
                    Debug.LogWarning($"[LoadGame] Подсказка помощника не восстановлена: {hintMessage}");
                }

                Debug.Log($"[LoadGame] Слот «{slotId}» загружен.");
            }
        }
    }
}
