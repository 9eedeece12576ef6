using System;
using System.Collections.Generic;
using System.Linq;

namespace Landenia
{
    /// <summary>
    /// Posts contract offers from the clients, turns accepted offers into active contracts and
    /// settles them: delivery takes the monster from Storage and pays the reward, a contract whose
    /// time runs out fails and costs its penalty. All times are game seconds.
    /// </summary>
    public class ContractSystem
    {
        /// <summary>
        /// An offer stays on the board for 4 game hours (80 real seconds at normal speed).
        /// </summary>
        public const double DefaultOfferLifetimeSeconds = 4d * 60d * 60d;

        /// <summary>
        /// An accepted contract must be delivered within 12 game hours.
        /// </summary>
        public const double DefaultContractDurationSeconds = 12d * 60d * 60d;

        /// <summary>
        /// Reward is the monster's sale price times this, so a contract pays more than a plain
        /// sale.
        /// </summary>
        private const double RewardMultiplier = 1.5d;

        /// <summary>
        /// Penalty is this share of the reward.
        /// </summary>
        private const double PenaltyShare = 0.5d;

        private readonly List<Client> _clients = new List<Client>();
        private readonly List<Contract> _offers = new List<Contract>();
        private readonly List<Contract> _activeContracts = new List<Contract>();
        private readonly Economy _economy;
        private readonly Storage _storage;
        private readonly double _offerLifetimeSeconds;

        /// <summary>
        /// Live lists, not copies; their contents change on Tick, TryAccept and TryDeliver. The
        /// list controllers poll them every frame.
        /// </summary>
        public IReadOnlyList<Contract> Offers => _offers;

        public IReadOnlyList<Contract> ActiveContracts => _activeContracts;

        /// <summary>
        /// Empty inspector slots in <paramref name="clients"/> are skipped; a null list means no
        /// clients.
        /// </summary>
        public ContractSystem(
            IEnumerable<ClientData> clients,
            Economy economy,
            Storage storage,
            double offerLifetimeSeconds = DefaultOfferLifetimeSeconds)
        {
            _economy = economy;
            _storage = storage;
            _offerLifetimeSeconds = Math.Max(0d, offerLifetimeSeconds);
            if (clients != null)
            {
                _clients.AddRange(clients.Where(data => data != null).Select(data => new Client(data)));
            }
        }

        public void Tick(double dt)
        {
            // A paused clock reports 0, so nothing counts down and no offers are posted.
            if (dt <= 0d)
            {
                return;
            }

            // Reverse loops so finished contracts can be removed in place.
            for (int i = _offers.Count - 1; i >= 0; i--)
            {
                Contract offer = _offers[i];
                offer.Tick(dt);
                if (offer.IsTimeUp)
                {
                    offer.MarkExpired();
                    _offers.RemoveAt(i);
                }
            }

            for (int i = _activeContracts.Count - 1; i >= 0; i--)
            {
                Contract contract = _activeContracts[i];
                contract.Tick(dt);
                if (contract.IsTimeUp)
                {
                    Fail(contract);
                    _activeContracts.RemoveAt(i);
                }
            }

            foreach (Client client in _clients)
            {
                client.Tick(dt);
                TryPostOffer(client);
            }
        }

        /// <summary>
        /// Moves an open offer to the active contracts and starts its delivery timer.
        /// </summary>
        public bool TryAccept(Contract contract)
        {
            if (contract == null || !_offers.Remove(contract))
            {
                return false;
            }

            contract.Activate(DefaultContractDurationSeconds);
            _activeContracts.Add(contract);
            return true;
        }

        /// <summary>
        /// Takes one monster of the contract's kind from storage and pays the reward; refused
        /// while the storage holds none.
        /// </summary>
        public bool TryDeliver(Contract contract)
        {
            if (contract == null || !_activeContracts.Contains(contract) || !_storage.TryRemove(contract.Monster))
            {
                return false;
            }

            contract.MarkDelivered();
            _activeContracts.Remove(contract);
            _economy.Receive(contract.Reward);
            return true;
        }

        /// <summary>
        /// Economy.Pay refuses amounts above the balance, so the penalty takes what can be paid
        /// and the balance never goes below zero.
        /// </summary>
        private void Fail(Contract contract)
        {
            contract.MarkFailed();
            _economy.Pay(Math.Min(contract.Penalty, _economy.Money));
        }

        /// <summary>
        /// A client posts at most one offer per cooldown, and only while it has fewer open offers
        /// than MaxActiveOffers; the monster is picked at random from PossibleMonsters (null when
        /// nothing was assigned; null entries are never picked).
        /// </summary>
        private void TryPostOffer(Client client)
        {
            ClientData data = client.Data;
            if (!client.IsReadyToOffer || _offers.Count(offer => offer.Client == client) >= data.MaxActiveOffers)
            {
                return;
            }

            List<MonsterData> candidates = data.PossibleMonsters?.Where(monster => monster != null).ToList();
            if (candidates == null || candidates.Count == 0)
            {
                return;
            }

            MonsterData picked = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            double reward = picked.SalePrice * RewardMultiplier;
            _offers.Add(new Contract(client, picked, reward, reward * PenaltyShare, _offerLifetimeSeconds));
            client.StartCooldown();
        }
    }
}
