/*
 * Plays a placement animation on an object: it grows from a fraction of its scale and drops from
 * above onto the pose it had when called, on unscaled time, and spawns an optional particle copy
 * there. PlayOn adds the component on first use, and PlayPlaced records the rest pose that
 * OnDisable puts back.
 */
using DG.Tweening;
using UnityEngine;

namespace Landenia
{
    // Лёгкий визуал установки объекта: плавный рост и опускание на место.
    [DisallowMultipleComponent]
    public sealed class PlacedItemPlacementFeedback : MonoBehaviour
    {
        [Header("Placement")]
        [SerializeField, Min(0.05f)]
        private float _duration = 0.35f;

        /// <summary>
        /// Fraction of the rest scale the animation starts from; 0.55 starts a unit-scale object at
        /// 0.55.
        /// </summary>
        [SerializeField, Range(0.1f, 1f)]
        private float _startScale = 0.55f;

        /// <summary>
        /// World units above the rest position where the drop begins.
        /// </summary>
        [SerializeField, Min(0f)]
        private float _dropHeight = 0.4f;

        [Header("Particle")]
        [SerializeField]
        private ParticleSystem _placeParticle;

        private Vector3 _restScale = Vector3.one;
        private Vector3 _restPosition;
        /// <summary>
        /// Stays false until the first PlayPlaced, so OnDisable leaves a never-animated object
        /// where it is.
        /// </summary>
        private bool _hasRest;

        public static void PlayOn(Component host)
        {
            if (host == null) return;
            var feedback = host.GetComponent<PlacedItemPlacementFeedback>();
            if (feedback == null)
                feedback = host.gameObject.AddComponent<PlacedItemPlacementFeedback>();
            feedback.PlayPlaced();
        }

        public void PlayPlaced()
        {
            var t = transform;
            // Kills any running tweens first, so a second call does not fight an unfinished
            // animation for scale and position; an interrupted one gives back its rest scale, so the
            // shrunken scale is not taken as the new rest.
            if (t.DOKill() > 0) t.localScale = _restScale;
            DOTween.Init(false, false, LogBehaviour.ErrorsOnly);

            _restScale = t.localScale;
            _restPosition = t.position;
            _hasRest = true;

            t.localScale = _restScale * _startScale;
            t.position = _restPosition + Vector3.up * _dropHeight;

            // SetUpdate(true) keeps the tween running even when Time.timeScale is zero, and
            // SetLink ties it to this GameObject's lifetime.
            t.DOScale(_restScale, _duration)
                .SetEase(Ease.OutBack)
                .SetUpdate(true)
                .SetLink(gameObject);

            t.DOMove(_restPosition, _duration)
                .SetEase(Ease.OutCubic)
                .SetUpdate(true)
                .SetLink(gameObject);

            PlayPlaceParticle();
        }

        private void PlayPlaceParticle()
        {
            if (_placeParticle == null) return;

            // The copy takes the prefab's own rotation, not the host's.
            var instance = Instantiate(
                _placeParticle,
                _restPosition,
                _placeParticle.transform.rotation);
            var instanceMain = instance.main;
            instanceMain.useUnscaledTime = true;
            instance.Play(true);

            // Looping systems are left alive.
            if (instanceMain.loop) return;

            // For example, a duration of 1 and a maximum start lifetime of 0.5 give destruction
            // after 1.75 seconds; the floor is 0.1.
            float life = instanceMain.duration + instanceMain.startLifetime.constantMax;
            Destroy(instance.gameObject, Mathf.Max(0.1f, life + 0.25f));
        }

        private void OnDisable()
        {
            transform.DOKill();
            if (!_hasRest) return;
            transform.localScale = _restScale;
            transform.position = _restPosition;
        }
    }
}
