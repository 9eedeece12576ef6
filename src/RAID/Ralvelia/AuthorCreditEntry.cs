/*
 * Inspector-editable data for one author credit, read by AuthorCardView.Bind, with placeholder
 * values as defaults.
 */
using System;
using UnityEngine;

namespace RAID.Ralvelia
{
    [Serializable]
    public sealed class AuthorCreditEntry
    {
        public Sprite Avatar;
        public string DisplayName = "Author";
        public string Role = "Роль";
        public string Initial = "A";
        public Color AvatarColor = new(0.25f, 0.55f, 0.35f, 1f);
        public int BadgeValue = 10;
    }
}
