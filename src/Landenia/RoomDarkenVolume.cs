/*
 * Renders its mesh with a private material built from the Landenia/RoomDarken shader, and sends
 * that material a tint, an amount and a visibility value on every LateUpdate. OnEnable caches the
 * renderer, turns off shadows, probes and motion vectors, and creates the material; OnDisable
 * detaches and destroys it. With ExecuteAlways, the same cycle runs in the editor.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Landenia
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed class RoomDarkenVolume : MonoBehaviour
    {
        private static readonly int TintId = Shader.PropertyToID("_Tint");
        private static readonly int AmountId = Shader.PropertyToID("_Amount");
        private static readonly int VisibilityId = Shader.PropertyToID("_Visibility");

        [SerializeField] private Color _tint = new Color(0.02f, 0.02f, 0.03f, 1f);
        [SerializeField, Range(0f, 1f)] private float _amount = 0.7f;

        private MeshRenderer _meshRenderer;
        private Material _material;
        /// <summary>
        /// Clamped by the setter and sent to the shader unchanged as _Visibility.
        /// </summary>
        private float _visibility = 1f;

        public float Visibility
        {
            get => _visibility;
            set => _visibility = Mathf.Clamp01(value);
        }

        /// <summary>
        /// Runs when the component is added or reset in the editor; any collider on the object is
        /// switched off.
        /// </summary>
        private void Reset()
        {
            ConfigureRenderer();
            DisableBlockingCollider();
        }

        private void OnEnable()
        {
            _meshRenderer = GetComponent<MeshRenderer>();
            ConfigureRenderer();
            EnsureMaterial();
            Apply();
        }

        private void OnDisable()
        {
            // Only this component's own instance is removed, so a material set by other code is
            // kept.
            if (_meshRenderer != null && _meshRenderer.sharedMaterial == _material)
                _meshRenderer.sharedMaterial = null;

            if (_material == null)
                return;

            // DestroyImmediate is used in edit mode, where deferred Destroy is not meant to be
            // called.
            if (Application.isPlaying)
                Destroy(_material);
            else
                DestroyImmediate(_material);

            _material = null;
        }

        private void LateUpdate()
        {
            Apply();
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(_tint.r, _tint.g, _tint.b, 0.35f);
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.DrawWireCube(Vector3.zero, Vector3.one);
        }

        private void EnsureMaterial()
        {
            if (_material != null)
                return;

            // If the lookup fails, an error is logged and Apply returns early, retrying the lookup
            // every frame.
            Shader shader = Shader.Find("Landenia/RoomDarken");

            if (shader == null)
            {
                Debug.LogError("RoomDarkenVolume: shader Landenia/RoomDarken not found.", this);
                return;
            }

            // The hidden material is not saved with the scene and is destroyed in OnDisable.
            _material = new Material(shader)
            {
                name = "RoomDarken (Instance)",
                hideFlags = HideFlags.HideAndDontSave
            };

            if (_meshRenderer != null)
                _meshRenderer.sharedMaterial = _material;
        }

        private void ConfigureRenderer()
        {
            if (_meshRenderer == null)
                _meshRenderer = GetComponent<MeshRenderer>();

            if (_meshRenderer == null)
                return;

            _meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            _meshRenderer.receiveShadows = false;
            _meshRenderer.lightProbeUsage = LightProbeUsage.Off;
            _meshRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _meshRenderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        }

        private void DisableBlockingCollider()
        {
            Collider c = GetComponent<Collider>();

            if (c != null)
                c.enabled = false;
        }

        private void Apply()
        {
            EnsureMaterial();

            if (_material == null)
                return;

            // Puts the instance back if the renderer's material was replaced.
            if (_meshRenderer != null && _meshRenderer.sharedMaterial != _material)
                _meshRenderer.sharedMaterial = _material;

            // Values are sent every frame, so inspector edits and Visibility changes apply on the
            // next LateUpdate.
            _material.SetColor(TintId, _tint);
            _material.SetFloat(AmountId, _amount);
            _material.SetFloat(VisibilityId, _visibility);
        }
    }
}
