/*
 * Lazily creates one persistent object that calls DOTween.Tick every frame with unscaled time, so
 * ticks continue while Time.timeScale is zero; the early execution order runs that tick before
 * most other scripts' Update.
 */
using UnityEngine;

namespace RAID.Ralvelia.Tweening
{
    [DefaultExecutionOrder(-10000)]
    internal sealed class TweenRunner : MonoBehaviour
    {
        private static TweenRunner _instance;

        internal static TweenRunner Get()
        {
            if (_instance != null)
            {
                return _instance;
            }

            GameObject go = new GameObject("[DOTweenMini]");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<TweenRunner>();
            return _instance;
        }

        private void Update()
        {
            DOTween.Tick(Time.unscaledDeltaTime);
        }

        private void OnDestroy()
        {
            // Only the registered runner clears the cache, so the next Get builds a fresh runner
            // once this one is gone.
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
