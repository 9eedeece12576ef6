/*
 * Shows one OfferView for each contract offer in the ContractSystem, keeping the two in step every
 * frame. Views come from an ObjectPool: removed offers release their view, and new offers take a
 * view and bind it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Pool;

namespace Landenia
{
    public class OfferListController : MonoBehaviour
    {
        [SerializeField] private GameManager _gameManager;
        [SerializeField] private OfferView _prefab;
        [SerializeField] private RectTransform _container;
        [SerializeField] private int _defaultCapacity = 5;
        [SerializeField] private int _maxPoolSize = 20;

        private readonly Dictionary<Contract, OfferView> _views = new Dictionary<Contract, OfferView>();

        private ObjectPool<OfferView> _pool;

        private void Awake()
        {
            // Views are instantiated under the container, shown on Get and hidden on Release. Once
            // more than maxSize views are held, further released views are destroyed.
            _pool = new ObjectPool<OfferView>(
                createFunc: () => Instantiate(_prefab, _container),
                actionOnGet: view => view.gameObject.SetActive(true),
                actionOnRelease: view => view.gameObject.SetActive(false),
                actionOnDestroy: view => Destroy(view.gameObject),
                collectionCheck: false,
                defaultCapacity: _defaultCapacity,
                maxSize: _maxPoolSize);
        }

        private void Update()
        {
            // Nothing is done until the GameManager has built its ContractSystem in Start.
            ContractSystem contractSystem = _gameManager.ContractSystem;
            if (contractSystem == null)
                return;

            IReadOnlyList<Contract> offers = contractSystem.Offers;

            // Removals are collected first because a Dictionary cannot be modified while it is
            // being enumerated.
            List<Contract> viewContractsToRemove = new List<Contract>();
            foreach (KeyValuePair<Contract, OfferView> viewPair in _views)
            {
                // Contains is a linear search, so each frame costs roughly views times offers
                // comparisons.
                if (!offers.Contains(viewPair.Key))
                    viewContractsToRemove.Add(viewPair.Key);
            }

            foreach (Contract contractToRemove in viewContractsToRemove)
            {
                _pool.Release(_views[contractToRemove]);
                _views.Remove(contractToRemove);
            }

            // The views dictionary prevents a second view for the same contract.
            foreach (Contract offer in offers)
            {
                if (_views.ContainsKey(offer))
                    continue;

                OfferView offerView = _pool.Get();
                offerView.Bind(offer, contractSystem);
                _views[offer] = offerView;
            }
        }
    }
}
