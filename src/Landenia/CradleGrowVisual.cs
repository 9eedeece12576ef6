using UnityEngine;

namespace Landenia
{
    /// <summary>
    /// Shows the cradle's selected monster inside the capsule, growing from a small scale to full
    /// size as the cycle progresses. The model is spawned from MonsterData.WorldPrefab and replaced
    /// when the selection changes.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CradleView))]
    public class CradleGrowVisual : MonoBehaviour
    {
        [Tooltip("Точка внутри колбы, где появляется монстр. Если не задана — сам объект.")]
        [SerializeField] private Transform _monsterAnchor;
        [SerializeField, Range(0f, 1f)] private float _startScale = 0.2f;

        private CradleView _cradleView;
        private MonsterData _shownMonster;
        private GameObject _shownInstance;
        private Vector3 _prefabScale = Vector3.one;
        /// <summary>
        /// Kept so a model spawned later, e.g. after loading, gets the same override.
        /// </summary>
        private Material _overrideMaterial;

        /// <summary>
        /// Null while the cradle shows no monster.
        /// </summary>
        public Transform ShownMonsterTransform => _shownInstance != null ? _shownInstance.transform : null;

        private void Awake()
        {
            _cradleView = GetComponent<CradleView>();
        }

        private void Update()
        {
            Cradle cradle = _cradleView != null ? _cradleView.Cradle : null;
            // An idle cradle shows nothing; a stopped or ready one keeps its monster in view.
            MonsterData monster = cradle != null && !cradle.IsIdle ? cradle.SelectedMonster : null;

            if (monster != _shownMonster)
            {
                ShowMonster(monster);
            }

            if (_shownInstance == null)
            {
                return;
            }

            // A Progress of 30 with a GrowthDuration of 120 and start scale 0.2 gives 0.2 + 0.8 *
            // 0.25 = 0.4 of the prefab's scale.
            float progress01 = monster.GrowthDuration > 0
                ? Mathf.Clamp01((float)(cradle.Progress / monster.GrowthDuration))
                : 1f;
            _shownInstance.transform.localScale = _prefabScale * Mathf.Lerp(_startScale, 1f, progress01);
        }

        private void OnDestroy()
        {
            ShowMonster(null);
        }

        /// <summary>
        /// Replaces every material slot of the shown model; the material also applies to models
        /// shown afterwards.
        /// </summary>
        public void ApplyMaterial(Material material)
        {
            if (material == null)
            {
                return;
            }

            _overrideMaterial = material;
            ApplyOverrideMaterial();
        }

        private void ShowMonster(MonsterData monster)
        {
            if (_shownInstance != null)
            {
                Destroy(_shownInstance);
            }

            _shownInstance = null;
            _shownMonster = monster;

            if (monster == null || monster.WorldPrefab == null)
            {
                return;
            }

            Transform anchor = _monsterAnchor != null ? _monsterAnchor : transform;
            _shownInstance = Instantiate(monster.WorldPrefab, anchor, false);
            _shownInstance.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            _prefabScale = _shownInstance.transform.localScale;
            ApplyOverrideMaterial();
        }

        private void ApplyOverrideMaterial()
        {
            if (_overrideMaterial == null || _shownInstance == null)
            {
                return;
            }

            foreach (Renderer renderer in _shownInstance.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    materials[i] = _overrideMaterial;
                }

                renderer.sharedMaterials = materials;
            }
        }
    }
}
