/*
 * Shows one monster type in a storage list: its name, count and icon, plus a discard button that
 * calls back with the bound monster. Legacy Text and TMP fields are each filled only when
 * assigned, so one script serves both old and new prefabs.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Landenia
{
    public class StorageStockRowView : MonoBehaviour
    {
        [SerializeField]
        private Image _icon;

        [SerializeField]
        private Text _nameText;

        [SerializeField]
        private Text _countText;

        [Header("TMP (для нового префаба)")]
        [SerializeField]
        private TMP_Text _nameTmpText;

        [SerializeField]
        private TMP_Text _countTmpText;

        [SerializeField]
        private Button _discardButton;

        private MonsterData _monster;

        private Action<MonsterData> _onDiscard;

        /// <summary>
        /// The listener is added in Awake and removed in OnDestroy, so it stays registered for the
        /// whole life of the row.
        /// </summary>
        private void Awake()
        {
            if (_discardButton != null)
            {
                _discardButton.onClick.AddListener(OnDiscardClicked);
            }
        }

        private void OnDestroy()
        {
            if (_discardButton != null)
            {
                _discardButton.onClick.RemoveListener(OnDiscardClicked);
            }
        }

        /// <summary>
        /// A null monster shows the placeholder name and no icon. The discard button is enabled
        /// only with a monster, a count above zero and a callback; for example, a count of 0
        /// disables it.
        /// </summary>
        public void Bind(MonsterData monster, int count, Action<MonsterData> onDiscard)
        {
            _monster = monster;
            _onDiscard = onDiscard;

            if (_nameText != null)
            {
                _nameText.text = monster != null ? monster.DisplayName : "Монстр";
            }

            if (_nameTmpText != null)
            {
                _nameTmpText.text = monster != null ? monster.DisplayName : "Монстр";
            }

            if (_countText != null)
            {
                _countText.text = count.ToString();
            }

            if (_countTmpText != null)
            {
                _countTmpText.text = count.ToString();
            }

            if (_discardButton != null)
            {
                _discardButton.interactable = monster != null && count > 0 && _onDiscard != null;
            }

            // The name and count labels above are always updated, whether or not an icon exists.
            if (_icon == null)
            {
                return;
            }

            _icon.sprite = monster != null ? monster.Icon : null;
            // The icon is hidden when the monster has no sprite.
            _icon.enabled = _icon.sprite != null;
            _icon.preserveAspect = true;
        }

        /// <summary>
        /// Nothing is invoked for a row bound without a monster, even if the button is somehow
        /// clicked.
        /// </summary>
        private void OnDiscardClicked()
        {
            if (_monster == null)
            {
                return;
            }

            _onDiscard?.Invoke(_monster);
        }
    }
}
