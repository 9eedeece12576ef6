using System;
using System.Collections.Generic;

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
        public const double DefaultRewardMultiplier = 1.5d;

        /// <summary>
        /// Penalty is this share of the reward.
        /// </summary>
        public const double DefaultPenaltyShare = 0.5d;

        private readonly List<Client> _clients = new List<Client>();
        private readonly List<Contract> _offers = new List<Contract>();
        private readonly List<Contract> _activeContracts = new List<Contract>();
        private readonly Economy _economy;
        private readonly Storage _storage;
        private readonly double _offerLifetimeSeconds;
        private readonly double _contractDurationSeconds;
        private readonly double _rewardMultiplier;
        private readonly double _penaltyShare;

        /// <summary>
        /// Live lists, not copies; their contents change on Tick, TryAccept and TryDeliver. The
        /// list controllers poll them every frame.
        /// </summary>
        public IReadOnlyList<Contract> Offers => _offers;

        public IReadOnlyList<Contract> ActiveContracts => _activeContracts;

        public ContractSystem(
            IEnumerable<ClientData> clients,
            Economy economy,
            Storage storage,
            double offerLifetimeSeconds = DefaultOfferLifetimeSeconds,
            double contractDurationSeconds = DefaultContractDurationSeconds,
            double rewardMultiplier = DefaultRewardMultiplier,
            double penaltyShare = DefaultPenaltyShare)
        {
            _economy = economy;
            _storage = storage;
            _offerLifetimeSeconds = Math.Max(0d, offerLifetimeSeconds);
            _contractDurationSeconds = Math.Max(0d, contractDurationSeconds);
            _rewardMultiplier = Math.Max(0d, rewardMultiplier);
            _penaltyShare = Math.Max(0d, penaltyShare);

            if (clients == null)
            {
                return;
            }

            // Empty inspector slots are skipped.
            foreach (ClientData data in clients)
            {
                if (data != null)
                {
                    _clients.Add(new Client(data));
                }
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

            for (int i = 0; i < _clients.Count; i++)
            {
                Client client = _clients[i];
                client.Tick(dt);
                TryPostOffer(client);
            }
        }

        /// <summary>
        /// Moves an open offer to the active contracts and starts its delivery timer.
        /// </summary>
        public bool TryAccept(Contract contract)
        {
            if (contract == null || !_offers.Contains(contract) || !contract.TryActivate(_contractDurationSeconds))
            {
                return false;
            }

            _offers.Remove(contract);
            _activeContracts.Add(contract);
            return true;
        }

        /// <summary>
        /// Takes one monster of the contract's kind from storage and pays the reward; refused
        /// while the storage holds none.
        /// </summary>
        public bool TryDeliver(Contract contract)
        {
            if (contract == null || contract.State != ContractState.Active || !_activeContracts.Contains(contract))
            {
                return false;
            }

            if (_storage == null || !_storage.TryRemove(contract.Monster))
            {
                return false;
            }

            contract.MarkDelivered();
            _activeContracts.Remove(contract);
            _economy?.Receive(contract.Reward);
            return true;
        }

        /// <summary>
        /// Economy.Pay refuses amounts above the balance, so the penalty takes what can be paid
        /// and the balance never goes below zero.
        /// </summary>
        private void Fail(Contract contract)
        {
            contract.MarkFailed();
            if (_economy == null)
            {
                return;
            }

            double charge = Math.Min(contract.Penalty, _economy.Money);
            if (charge > 0d)
            {
                _economy.Pay(charge);
            }
        }

        /// <summary>
        /// A client posts at most one offer per cooldown, and only while it has fewer open offers
        /// than MaxActiveOffers; the monster is picked at random from PossibleMonsters.
        /// </summary>
        private bool TryPostOffer(Client client)
        {
            ClientData data = client.Data;
            if (!client.IsReadyToOffer || data == null || CountOffers(client) >= data.MaxActiveOffers)
            {
                return false;
            }

            MonsterData monster = PickMonster(data.PossibleMonsters);
            if (monster == null)
            {
                return false;
            }

            double reward = monster.SalePrice * _rewardMultiplier;
            double penalty = reward * _penaltyShare;
            _offers.Add(new Contract(client, monster, reward, penalty, _offerLifetimeSeconds));
            client.StartCooldown();
            return true;
        }

        private int CountOffers(Client client)
        {
            int count = 0;
            for (int i = 0; i < _offers.Count; i++)
            {
                if (_offers[i].Client == client)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// PossibleMonsters is null when nothing was assigned; null entries are never picked.
        /// </summary>
        private static MonsterData PickMonster(IReadOnlyList<MonsterData> monsters)
        {
            if (monsters == null || monsters.Count == 0)
            {
                return null;
            }

            List<MonsterData> candidates = new List<MonsterData>(monsters.Count);
            for (int i = 0; i < monsters.Count; i++)
            {
                if (monsters[i] != null)
                {
                    candidates.Add(monsters[i]);
                }
            }

            if (candidates.Count == 0)
            {
                return null;
            }

            return candidates[UnityEngine.Random.Range(0, candidates.Count)];
        }
    }
}
