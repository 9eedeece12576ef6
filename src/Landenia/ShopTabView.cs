/*
 * A shop tab button that shows its state through the icon's sprite and tint.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Landenia
{
    public class ShopTabView : MonoBehaviour
    {
        [SerializeField]
        private Button _button;

        [FormerlySerializedAs("_background")]
        [SerializeField]
        private Image _icon;

        [SerializeField]
        private Color _idleColor = new Color(0.16f, 0.14f, 0.12f, 0.92f);

        [SerializeField]
        private Color _selectedColor = new Color(0.42f, 0.32f, 0.16f, 0.96f);

        public Button Button => _button;

        /// <summary>
        /// A null sprite disables the image so no blank rectangle is drawn.
        /// </summary>
        public void SetIcon(Sprite icon)
        {
            if (_icon == null)
            {
                return;
            }

            _icon.sprite = icon;
            _icon.enabled = icon != null;
        }

        /// <summary>
        /// Selection changes only the icon tint; without an icon nothing changes.
        /// </summary>
        public void SetSelected(bool selected)
        {
            if (_icon != null)
            {
                _icon.color = selected ? _selectedColor : _idleColor;
            }
        }
    }
}
