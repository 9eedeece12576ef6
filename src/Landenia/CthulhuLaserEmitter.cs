/*
 * Turns a placeable PlacedItem into a colored ritual laser. Enabled instances join a static set
 * that the ritual scans each frame. IsAimedAt passes the beam origin's position and forward axis
 * to the ritual's hit test. The ritual calls the lock, unlock and StopBeamFx methods when it
 * starts, restores its state or reaches the finale.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Landenia
{
    /// <summary>
    /// Сам лазер является обычным размещаемым объектом с PlacedItem.
    /// Включённые экземпляры регистрируются в общем списке активных лазеров.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlacedItem))]
    public sealed class CthulhuLaserEmitter : MonoBehaviour
    {
        /// <summary>
        /// Static, so every ritual sees one shared registry. Entries are added and removed as
        /// instances are enabled and disabled.
        /// </summary>
        private static readonly HashSet<CthulhuLaserEmitter> ActiveEmitters = new HashSet<CthulhuLaserEmitter>();

        [SerializeField] private CthulhuLaserColor _color;

        [Tooltip("Точка начала луча. Синяя ось Transform должна смотреть вдоль луча.")]
        [SerializeField] private Transform _beamOrigin;
        /// <summary>
        /// The beam reaches only this far along its forward axis. A target any further away is a
        /// miss.
        /// </summary>
        [SerializeField, Min(0.1f)] private float _maximumDistance = 30f;

        [Tooltip("Объекты FX луча. Если список пуст, выключаются дочерние объекты Beam Origin.")]
        [SerializeField] private GameObject[] _beamFxObjects;

        private PlacedItem _placedItem;

        /// <summary>
        /// Exposes the live set directly, without making a copy.
        /// </summary>
        public static IEnumerable<CthulhuLaserEmitter> AllActive => ActiveEmitters;

        public CthulhuLaserColor Color => _color;

        public PlacedItem PlacedItem => _placedItem;

        private void Awake()
        {
            _placedItem = GetComponent<PlacedItem>();
        }

        private void OnEnable()
        {
            ActiveEmitters.Add(this);
        }

        private void OnDisable()
        {
            ActiveEmitters.Remove(this);
        }

        public bool IsAimedAt(CthulhuLaserRitual ritual)
        {
            // A disabled emitter never counts as aimed, even if it is still registered.
            if (ritual == null || !isActiveAndEnabled)
            {
                return false;
            }

            Transform origin = _beamOrigin != null ? _beamOrigin : transform;
            return ritual.IsHitByRay(origin.position, origin.forward, _maximumDistance);
        }

        /// <summary>
        /// Re-fetches the PlacedItem because the ritual's restore can reach inactive emitters whose
        /// Awake has not run yet.
        /// </summary>
        public void LockForRitual()
        {
            if (_placedItem == null)
            {
                _placedItem = GetComponent<PlacedItem>();
            }

            _placedItem?.LockInteractions();
        }


        public void UnlockAfterRestore()
        {
            if (_placedItem == null)
            {
                _placedItem = GetComponent<PlacedItem>();
            }

            _placedItem?.UnlockInteractions();
        }

        public void StopBeamFx()
        {
            // A filled _beamFxObjects list takes priority. Only when the list is empty or
            // unassigned are the direct children of the beam origin disabled instead, and deeper
            // descendants are left untouched.
            if (_beamFxObjects != null && _beamFxObjects.Length > 0)
            {
                for (int i = 0; i < _beamFxObjects.Length; i++)
                {
                    if (_beamFxObjects[i] != null)
                    {
                        _beamFxObjects[i].SetActive(false);
                    }
                }

                return;
            }

            if (_beamOrigin == null)
            {
                return;
            }

            for (int i = 0; i < _beamOrigin.childCount; i++)
            {
                _beamOrigin.GetChild(i).gameObject.SetActive(false);
            }
        }

        private void OnDrawGizmosSelected()
        {
            Transform origin = _beamOrigin != null ? _beamOrigin : transform;
            Gizmos.color = ColorForGizmo();
            // Draws the beam's full reach so the editor shows whether the ritual target falls
            // inside it.
            Gizmos.DrawRay(origin.position, origin.forward * _maximumDistance);
        }

        private UnityEngine.Color ColorForGizmo()
        {
            switch (_color)
            {
                case CthulhuLaserColor.Green: return UnityEngine.Color.green;
                case CthulhuLaserColor.Blue: return UnityEngine.Color.blue;
                // Violet has no built-in Color constant, so an explicit RGB value is used.
                case CthulhuLaserColor.Violet: return new UnityEngine.Color(0.65f, 0.2f, 1f);
                case CthulhuLaserColor.Red: return UnityEngine.Color.red;
                default: return UnityEngine.Color.white;
            }
        }
    }
}
