/*
 * Shows one contract offer: client, monster, reward, penalty and remaining time. The fields are
 * re-read every frame so the countdown stays current. The accept button passes the contract to the
 * ContractSystem given at Bind.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Landenia
{
    public class OfferView : MonoBehaviour
    {
        [SerializeField] private TMP_Text _clientNameText;
        [SerializeField] private TMP_Text _monsterNameText;
        [SerializeField] private TMP_Text _rewardText;
        [SerializeField] private TMP_Text _penaltyText;
        [SerializeField] private TMP_Text _remainingTimeText;
        [SerializeField] private Button _acceptButton;

        private Contract _contract;
        private ContractSystem _contractSystem;

        private void Awake()
        {
            _acceptButton.onClick.AddListener(OnAcceptClicked);
        }

        public void Bind(Contract contract, ContractSystem contractSystem)
        {
            _contract = contract;
            _contractSystem = contractSystem;
            Refresh();
        }

        /// <summary>
        /// Does nothing until Bind has provided a contract.
        /// </summary>
        private void Update()
        {
            if (_contract != null)
                Refresh();
        }

        private void Refresh()
        {
            _clientNameText.text = _contract.Client.Data.DisplayName;
            _monsterNameText.text = _contract.Monster.DisplayName;
            // F0 rounds to whole units; for example, a reward of 12.6 shows as "+13".
            _rewardText.text = $"+{_contract.Reward:F0}";
            _penaltyText.text = $"-{_contract.Penalty:F0}";
            _remainingTimeText.text = $"{_contract.RemainingTime:F0} сек";
        }

        private void OnAcceptClicked()
        {
            if (_contract == null)
                return;
            // The result of TryAccept is not used here.
            _contractSystem.TryAccept(_contract);
        }
    }
}
