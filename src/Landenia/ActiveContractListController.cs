/*
 * Keeps one pooled row for each active contract in step with the contract system by polling every
 * frame rather than subscribing to events. Update first releases the rows of contracts that are no
 * longer listed, then takes a row from the pool for each listed contract that has none and binds
 * it. The contract-to-row dictionary is the only state linking the two passes. Released rows are
 * hidden and kept for reuse until the pool reaches its maximum size.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Pool;

namespace Landenia
{
    // Показывает активные контракты таблицей из пула, обновляет каждый кадр, без подписки на системы.
    public class ActiveContractListController : MonoBehaviour
    {
        [SerializeField] private GameManager _gameManager;
        [SerializeField] private ActiveContractView _prefab;
        [SerializeField] private RectTransform _container;
        [SerializeField] private int _defaultCapacity = 5;
        [SerializeField] private int _maxPoolSize = 20;

        /// <summary>
        /// Built in Awake, which Unity runs before the first Update. A released row that finds the
        /// pool already at _maxPoolSize is destroyed through actionOnDestroy.
        /// </summary>
        private ObjectPool<ActiveContractView> _pool;
        /// <summary>
        /// Holds at most one row per contract, compared by reference. Each entry is removed right
        /// after its row is released, so no row is released twice.
        /// </summary>
        private readonly Dictionary<Contract, ActiveContractView> _views = new Dictionary<Contract, ActiveContractView>();

        private void Awake()
        {
            _pool = new ObjectPool<ActiveContractView>(
                createFunc: () => Instantiate(_prefab, _container, false),
                actionOnGet: view => view.gameObject.SetActive(true),
                actionOnRelease: view => view.gameObject.SetActive(false),
                actionOnDestroy: view => Destroy(view.gameObject),
                collectionCheck: false,
                defaultCapacity: _defaultCapacity,
                maxSize: _maxPoolSize);
        }

        private void Update()
        {
            var contractSystem = _gameManager.ContractSystem;
            // Until the contract system exists, nothing is added or removed, and any rows already
            // shown stay as they are.
            if (contractSystem == null)
            {
                return;
            }

            var actives = contractSystem.ActiveContracts;

            // Удаляем из вида все контракты, которых уже нет в системе
            var removed = new List<Contract>();
            foreach (var pair in _views)
            {
                if (!actives.Contains(pair.Key))
                {
                    removed.Add(pair.Key);
                }
            }

            foreach (var contract in removed)
            {
                _pool.Release(_views[contract]);
                _views.Remove(contract);
            }

            // Добавляем в вид необходимые контракты
            foreach (var contract in actives)
            {
                // Rows already bound are left alone. They refresh their own text in their own
                // Update.
                if (!_views.ContainsKey(contract))
                {
                    var view = _pool.Get();
                    view.Bind(contract, contractSystem, _gameManager.Storage);
                    _views[contract] = view;
                }
            }
        }
    }
}
