/*
 * Holds one tutorial recap card's title, body text and optional illustration, serializable so the
 * fields can be set in the Unity inspector. The getters and constructor turn a null title or body
 * into an empty string.
 */
using System;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>Данные карточки рекапа.</summary>
    [Serializable]
    public sealed class TutorialRecapCardData
    {
        [SerializeField] private string _title = string.Empty;
        [TextArea(3, 10)]
        [SerializeField] private string _body = string.Empty;
        [SerializeField] private Sprite _illustration;

        public string Title => _title ?? string.Empty;
        public string Body => _body ?? string.Empty;
        public Sprite Illustration => _illustration;

        public TutorialRecapCardData()
        {
        }

        /// <summary>
        /// A null title or body is stored as an empty string.
        /// </summary>
        public TutorialRecapCardData(string title, string body, Sprite illustration = null)
        {
            _title = title ?? string.Empty;
            _body = body ?? string.Empty;
            _illustration = illustration;
        }
    }
}
