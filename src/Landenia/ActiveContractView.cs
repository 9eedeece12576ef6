/*
 * Shows one contract's client, monster, reward and remaining time, and re-reads them every frame
 * once Bind has supplied the contract, the contract system and the storage. The deliver button is
 * enabled only while storage contains the contract's monster, and a click passes the contract to
 * the contract system's TryDeliver.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Landenia
{
    // Выводит данные по одному активному контракту, кнопку сдачи и оставшееся время.
    public class ActiveContractView : MonoBehaviour
    {
        [SerializeField] private TMP_Text _clientNameText;
        [SerializeField] private TMP_Text _monsterNameText;
        [SerializeField] private TMP_Text _rewardText;
        [SerializeField] private TMP_Text _remainingTimeText;
        [SerializeField] private Button _deliverButton;

        private Contract _contract;
        private ContractSystem _contractSystem;
        private Storage _storage;

        private void Awake()
        {
            // Subscribed once per instance. A pooled view rebound to another contract keeps this
            // listener, which reads whatever _contract holds at click time.
            _deliverButton.onClick.AddListener(OnDeliverClicked);
        }

        /// <summary>
        /// Must be called before the view is used, because Refresh dereferences all three values
        /// with no null checks.
        /// </summary>
        public void Bind(Contract contract, ContractSystem contractSystem, Storage storage)
        {
            _contract = contract;
            _contractSystem = contractSystem;
            _storage = storage;
            Refresh();
        }

        private void Update()
        {
            // Before the first Bind there is nothing to show. A released view keeps its last
            // contract, but while it is inactive Unity does not call Update.
            if (_contract != null)
            {
                Refresh();
            }
        }

        private void Refresh()
        {
            _clientNameText.text = _contract.Client.Data.DisplayName;
            _monsterNameText.text = _contract.Monster.DisplayName;
            // F0 rounds to a whole number, so a reward of 12.6 is shown as "+13".
            _rewardText.text = string.Format("+{0:F0}", _contract.Reward);
            _remainingTimeText.text = string.Format("{0:F0} сек", _contract.RemainingTime);
            _deliverButton.interactable = _storage.Contains(_contract.Monster);
        }

        private void OnDeliverClicked()
        {
            if (_contract != null)
            {
                _contractSystem.TryDeliver(_contract);
            }
        }
    }
}
