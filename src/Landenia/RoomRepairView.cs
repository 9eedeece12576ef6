/*
 * Fills in and toggles the repair confirmation panel. It shows the room type's display name and
 * the formatted price, and exposes the two buttons for RoomRepairController to wire up. The panel
 * starts hidden in Awake.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Landenia
{
    public class RoomRepairView : MonoBehaviour
    {
        [SerializeField]
        private GameObject _repairConfirmPanel;

        [SerializeField]
        private TMP_Text _roomNameText;

        [SerializeField]
        private TMP_Text _roomPriceText;

        [SerializeField]
        private Button _confirmButton;

        [SerializeField]
        private Button _cancelButton;

        public Button ConfirmButton => _confirmButton;
        public Button CancelButton => _cancelButton;

        private void Awake() => Hide();

        public void Show(Room room, double repairPrice)
        {
            // If any link from the room to its room type is missing, this returns early without
            // filling or showing the panel.
            if (room == null)
                return;

            if (room.RoomData == null)
                return;

            if (room.RoomData.RoomType == null)
                return;

            _roomNameText.text = room.RoomData.RoomType.DisplayName;

            int prestige = room.RoomData.PrestigeOnOpen;
            // F0 shows the price rounded to a whole number with no decimals; a prestige reward is
            // added after it, e.g. "250 · +5 ОП".
            _roomPriceText.text = prestige > 0
                ? $"{repairPrice:F0} · +{prestige} ОП"
                : $"{repairPrice:F0}";
            _repairConfirmPanel?.SetActive(true);
        }

        public void Hide() => _repairConfirmPanel?.SetActive(false);
    }
}
