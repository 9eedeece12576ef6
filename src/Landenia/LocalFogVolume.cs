/*
 * Renders a box of fog by building a private material from the Landenia/LocalFog shader, putting
 * it on the sibling MeshRenderer, and sending the inspector settings to it every frame. OnEnable
 * caches the mesh components, turns off shadows, probes and motion vectors on the renderer, and
 * creates the material. LateUpdate then calls Apply, which recreates or reassigns the material if
 * needed and scales several settings by Visibility. OnDisable detaches and destroys the material,
 * so each enable starts with a fresh instance. With ExecuteAlways, the same cycle also runs in the
 * editor.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Landenia
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed class LocalFogVolume : MonoBehaviour
    {
        /// <summary>
        /// Property IDs are resolved once per type, so Apply, which runs every frame, sets material
        /// values by integer instead of hashing names on each call.
        /// </summary>
        private static readonly int FogColorId = Shader.PropertyToID("_FogColor");
        private static readonly int DensityId = Shader.PropertyToID("_Density");
        private static readonly int NoiseScaleId = Shader.PropertyToID("_NoiseScale");
        private static readonly int NoiseStrengthId = Shader.PropertyToID("_NoiseStrength");
        private static readonly int ScrollId = Shader.PropertyToID("_Scroll");
        private static readonly int TurbulenceId = Shader.PropertyToID("_Turbulence");
        private static readonly int TurbulenceSpeedId = Shader.PropertyToID("_TurbulenceSpeed");
        private static readonly int HeightFalloffId = Shader.PropertyToID("_HeightFalloff");
        private static readonly int SoftEdgeId = Shader.PropertyToID("_SoftEdge");
        private static readonly int StepCountId = Shader.PropertyToID("_StepCount");
        private static readonly int BoxMinId = Shader.PropertyToID("_BoxMin");
        private static readonly int BoxMaxId = Shader.PropertyToID("_BoxMax");
        private static readonly int FogTimeId = Shader.PropertyToID("_FogTime");

        /// <summary>
        /// Apply reads these settings every frame, so inspector edits show without re-enabling;
        /// _color alpha and _density are scaled by Visibility before upload.
        /// </summary>
        [SerializeField] private Color _color = new Color(0.72f, 0.80f, 0.88f, 1f);
        [SerializeField, Range(0f, 8f)] private float _density = 1.4f;
        [SerializeField, Range(0.05f, 8f)] private float _noiseScale = 1.2f;
        [SerializeField, Range(0f, 1f)] private float _noiseStrength = 0.55f;
        [SerializeField] private Vector3 _scroll = new Vector3(0.04f, 0.02f, 0.03f);
        [SerializeField, Range(0f, 1f)] private float _turbulence = 0.6f;
        [SerializeField, Range(0f, 4f)] private float _turbulenceSpeed = 1f;
        [SerializeField, Range(0f, 1f)] private float _heightFalloff = 0.7f;
        [SerializeField, Range(0.001f, 0.5f)] private float _softEdge = 0.18f;
        /// <summary>
        /// Sent to the shader through SetFloat, so the shader receives it as a float between 8 and
        /// 32.
        /// </summary>
        [SerializeField, Range(8, 32)] private int _steps = 20;

        private MeshFilter _meshFilter;
        private MeshRenderer _meshRenderer;
        private Material _material;
        /// <summary>
        /// Fade factor from 0 to 1; the setter clamps it and Apply clamps it again before use.
        /// </summary>
        private float _visibility = 1f;

        public float Visibility
        {
            get => _visibility;
            set => _visibility = Mathf.Clamp01(value);
        }

        /// <summary>
        /// Runs when the component is added or reset in the editor; any collider on the object is
        /// switched off so the volume has no active collider.
        /// </summary>
        private void Reset()
        {
            ConfigureRenderer();
            DisableBlockingCollider();
        }

        private void OnEnable()
        {
            _meshFilter = GetComponent<MeshFilter>();
            _meshRenderer = GetComponent<MeshRenderer>();
            ConfigureRenderer();
            EnsureMaterial();
            Apply();
        }

        private void OnDisable()
        {
            // The renderer is cleared only if it still holds this component's own instance, so a
            // material assigned by other code is left in place.
            if (_meshRenderer != null && _meshRenderer.sharedMaterial == _material)
                _meshRenderer.sharedMaterial = null;

            if (_material == null)
                return;

            // Destroy is deferred and meant for play mode; in edit mode DestroyImmediate frees the
            // hidden material at once.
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
            Gizmos.color = new Color(_color.r, _color.g, _color.b, 0.25f);
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.DrawWireCube(Vector3.zero, Vector3.one);
        }

        private void EnsureMaterial()
        {
            if (_material != null)
                return;

            // If the shader is not found, an error is logged and _material stays null, so Apply
            // returns early and retries the lookup on every frame.
            Shader shader = Shader.Find("Landenia/LocalFog");

            if (shader == null)
            {
                Debug.LogError("LocalFogVolume: shader Landenia/LocalFog not found.", this);
                return;
            }

            // HideAndDontSave keeps the material out of the hierarchy and out of the saved scene,
            // so OnDisable has to destroy it by hand.
            _material = new Material(shader)
            {
                name = "LocalFog (Instance)",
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

            // Puts the instance back if the renderer's material was swapped since the last frame.
            if (_meshRenderer != null && _meshRenderer.sharedMaterial != _material)
                _meshRenderer.sharedMaterial = _material;

            // The default box is a unit cube around the local origin, matching the gizmo; when a
            // mesh is present, its local bounds replace it.
            Vector3 boxMin = new Vector3(-0.5f, -0.5f, -0.5f);
            Vector3 boxMax = new Vector3(0.5f, 0.5f, 0.5f);

            if (_meshFilter == null)
                _meshFilter = GetComponent<MeshFilter>();

            if (_meshFilter != null && _meshFilter.sharedMesh != null)
            {
                Bounds b = _meshFilter.sharedMesh.bounds;
                boxMin = b.min;
                boxMax = b.max;
            }

            // Worked example at Visibility 0.5 with defaults: density 1.4*0.5=0.7, scroll times
            // Lerp(2.4,1,0.5)=1.7, height falloff Lerp(1,0.7,0.5)=0.85, colour alpha 0.5. As
            // visibility drops, the fog thins, scrolls faster and its falloff moves toward 1.
            float visibility = Mathf.Clamp01(_visibility);
            float density = _density * visibility;
            Vector3 scroll = _scroll * Mathf.Lerp(2.4f, 1f, visibility);
            float heightFalloff = Mathf.Lerp(1f, _heightFalloff, visibility);
            Color visibleColor = _color;
            visibleColor.a *= visibility;

            _material.SetColor(FogColorId, visibleColor);
            _material.SetFloat(DensityId, density);
            _material.SetFloat(NoiseScaleId, _noiseScale);
            _material.SetFloat(NoiseStrengthId, _noiseStrength);
            _material.SetVector(ScrollId, scroll);
            _material.SetFloat(TurbulenceId, _turbulence);
            _material.SetFloat(TurbulenceSpeedId, _turbulenceSpeed);
            _material.SetFloat(HeightFalloffId, heightFalloff);
            _material.SetFloat(SoftEdgeId, _softEdge);
            _material.SetFloat(StepCountId, _steps);
            _material.SetVector(BoxMinId, boxMin);
            _material.SetVector(BoxMaxId, boxMax);
            // Unscaled time keeps the fog moving while Time.timeScale is zero.
            _material.SetFloat(FogTimeId, Time.unscaledTime);
        }
    }
}
