using System.Collections.Generic;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Звёзды на ночном небе: видны ночью, бледно проступают вечером и гаснут утром и днём.
    /// Фазу даёт DayNightModule через Bind; прозрачность плавно догоняет цель фазы.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class NightStarfield : MonoBehaviour
    {
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        [Tooltip("Объект со звёздами. Если пусто — первый дочерний объект.")]
        [SerializeField] private GameObject _stars;
        [SerializeField, Range(0f, 1f)] private float _eveningAlpha = 0.35f;
        [SerializeField, Min(0.01f)] private float _fadeSeconds = 2.5f;

        private DayNightModule _module;
        private Material[] _materials;
        private float _alpha = -1f;
        private float _targetAlpha;
        private bool _snapNext;

        public void Bind(DayNightModule module)
        {
            if (_module != null)
                _module.PhaseChanged -= OnPhaseChanged;

            _module = module;
            if (_module == null)
                return;

            _module.PhaseChanged += OnPhaseChanged;
            // The module's Awake can run before this one, so the stars are looked up here too.
            EnsureCached();
            // The module binds from its Awake and applies the real first phase in Start, so the
            // first phase event snaps instead of fading, and a night start shows stars at once.
            _snapNext = true;
            _targetAlpha = ResolveAlpha(_module.CurrentPhase);
            SetAlpha(_targetAlpha);
        }

        private void Awake()
        {
            EnsureCached();
        }

        private void OnDestroy()
        {
            if (_module != null)
                _module.PhaseChanged -= OnPhaseChanged;
        }

        private void OnPhaseChanged(DayPhase phase)
        {
            _targetAlpha = ResolveAlpha(phase);
            if (_snapNext)
            {
                _snapNext = false;
                SetAlpha(_targetAlpha);
            }
        }

        private void Update()
        {
            if (_module == null || Mathf.Approximately(_alpha, _targetAlpha))
                return;

            // Scaled time: the fade follows game speed and stops on pause like the sky does.
            SetAlpha(Mathf.MoveTowards(_alpha, _targetAlpha, Time.deltaTime / _fadeSeconds));
        }

        private float ResolveAlpha(DayPhase phase)
        {
            return phase switch
            {
                DayPhase.Night => 1f,
                DayPhase.Evening => _eveningAlpha,
                _ => 0f,
            };
        }

        private void EnsureCached()
        {
            if (_materials != null)
                return;

            if (_stars == null && transform.childCount > 0)
                _stars = transform.GetChild(0).gameObject;

            GameObject root = _stars != null ? _stars : gameObject;
            // .materials instances the materials, so fading never writes to the shared assets.
            var materials = new List<Material>();
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                materials.AddRange(renderer.materials);
            _materials = materials.ToArray();
        }

        private void SetAlpha(float alpha)
        {
            _alpha = Mathf.Clamp01(alpha);
            // Fully faded stars are switched off so they cost nothing during the day.
            if (_stars != null && _stars != gameObject && _stars.activeSelf != _alpha > 0.001f)
                _stars.SetActive(_alpha > 0.001f);

            if (_materials == null)
                return;

            for (int i = 0; i < _materials.Length; i++)
            {
                Material mat = _materials[i];
                if (mat == null)
                    continue;
                int id = mat.HasProperty(BaseColorId) ? BaseColorId : mat.HasProperty(ColorId) ? ColorId : -1;
                if (id < 0)
                    continue;
                Color c = mat.GetColor(id);
                c.a = _alpha;
                mat.SetColor(id, c);
            }
        }
    }
}
