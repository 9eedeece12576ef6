/*
 * Describes a client as a save-identifiable asset: display name, cooldown between offers in
 * seconds, maximum number of active offers and the monsters it may ask for. None of these values
 * is clamped here, and PossibleMonsters exposes the serialized array as a read-only list.
 */
using System.Collections.Generic;
using Landenia.Saving;
using UnityEngine;

namespace Landenia
{
    [CreateAssetMenu(fileName = "ClientData", menuName = "EviLab/Data/Client")]
    public class ClientData : SaveIdentifiableData
    {
        [SerializeField] private string _displayName;
        [SerializeField] private double _offerCooldownSeconds;
        [SerializeField] private int _maxActiveOffers;
        [SerializeField] private MonsterData[] _possibleMonsters;

        public string DisplayName => _displayName;
        public double OfferCooldownSeconds => _offerCooldownSeconds;
        public int MaxActiveOffers => _maxActiveOffers;

        public IReadOnlyList<MonsterData> PossibleMonsters => _possibleMonsters;
    }
}
