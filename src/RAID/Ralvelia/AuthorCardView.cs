/*
 * Builds the child UI of an author credit card in code on first use, then fills it from an
 * AuthorCreditEntry. Bind is the entry point. It calls EnsureBuilt, which creates four parts: an
 * avatar square with a letter inside, a badge at the top right, and name and role lines.
 * EnsureBuilt caches their Image and Text components in fields, and Bind then writes the entry's
 * values into them. Stretch and ApplyFont are shared helpers for that construction.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Author credit card visual: letter avatar + name + role + badge.
    /// Sprite avatar can be assigned via inspector; without it a colour/letter
    /// placeholder is shown.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class AuthorCardView : MonoBehaviour
    {
        public const float CardWidth = 420f;
        public const float CardHeight = 132f;

        private Image _avatarImage;
        private Text _avatarLetter;
        private Text _nameText;
        private Text _roleText;
        private Text _badgeText;

        /// <summary>
        /// A null entry still builds the card but leaves its texts as they were. Missing Text
        /// fields are skipped one at a time, and a missing avatar image ends the method before the
        /// avatar branch runs.
        /// </summary>
        public void Bind(AuthorCreditEntry entry)
        {
            EnsureBuilt();
            if (entry == null)
            {
                return;
            }

            if (_nameText != null)
            {
                _nameText.text = entry.DisplayName ?? string.Empty;
            }

            if (_roleText != null)
            {
                _roleText.text = entry.Role ?? string.Empty;
            }

            if (_badgeText != null)
            {
                // A BadgeValue of 10 shows as "★ 10".
                _badgeText.text = "★ " + entry.BadgeValue;
            }

            if (_avatarImage == null)
            {
                return;
            }

            // With a sprite, the image colour is set to white so the sprite isn't tinted, and the
            // letter is hidden. Without one, the square takes AvatarColor and shows a letter on
            // top.
            if (entry.Avatar != null)
            {
                _avatarImage.sprite = entry.Avatar;
                _avatarImage.color = Color.white;
                if (_avatarLetter != null)
                {
                    _avatarLetter.gameObject.SetActive(false);
                }
            }
            else
            {
                _avatarImage.sprite = null;
                _avatarImage.color = entry.AvatarColor;
                if (_avatarLetter != null)
                {
                    _avatarLetter.gameObject.SetActive(true);
                    // The letter is the first character of Initial unless Initial is null or
                    // whitespace; then it is the first character of DisplayName, or "?" when that
                    // is empty too. For example, Initial "" and DisplayName "mira" give "M" after
                    // upper-casing.
                    var letter = string.IsNullOrWhiteSpace(entry.Initial)
                        ? string.IsNullOrEmpty(entry.DisplayName) ? "?" : entry.DisplayName.Substring(0, 1)
                        : entry.Initial.Substring(0, 1);
                    _avatarLetter.text = letter.ToUpperInvariant();
                }
            }
        }

        /// <summary>
        /// _nameText marks that construction has run, so the children are created only once per
        /// component; it is assigned after the avatar and badge, near the end of the build.
        /// </summary>
        private void EnsureBuilt()
        {
            if (_nameText != null)
            {
                return;
            }

            // The card background reuses an Image already on this object or adds one, then takes
            // the theme colour.
            var root = gameObject.GetComponent<Image>();
            if (root == null)
            {
                root = gameObject.AddComponent<Image>();
            }

            root.color = MenuUiTheme.AuthorCardBg;

            var avatarObj = new GameObject("Avatar", typeof(RectTransform), typeof(Image));
            avatarObj.layer = 5;
            avatarObj.transform.SetParent(transform, false);
            var avatarRt = avatarObj.GetComponent<RectTransform>();
            // The avatar is pinned to the top-left corner with an 18 px inset and is 56 by 56.
            avatarRt.anchorMin = new Vector2(0f, 1f);
            avatarRt.anchorMax = new Vector2(0f, 1f);
            avatarRt.pivot = new Vector2(0f, 1f);
            avatarRt.anchoredPosition = new Vector2(18f, -18f);
            avatarRt.sizeDelta = new Vector2(56f, 56f);
            _avatarImage = avatarObj.GetComponent<Image>();

            var letterObj = new GameObject("Letter", typeof(RectTransform), typeof(Text));
            letterObj.layer = 5;
            letterObj.transform.SetParent(avatarObj.transform, false);
            Stretch(letterObj.GetComponent<RectTransform>());
            _avatarLetter = letterObj.GetComponent<Text>();
            ApplyFont(_avatarLetter, 22, FontStyle.Bold, TextAnchor.MiddleCenter, MenuUiTheme.LabelWhite);

            var badgeObj = new GameObject("Badge", typeof(RectTransform), typeof(Image));
            badgeObj.layer = 5;
            badgeObj.transform.SetParent(transform, false);
            var badgeRt = badgeObj.GetComponent<RectTransform>();
            // The badge is pinned to the top-right corner, 14 px in from both edges, and is 56 by
            // 26. On a 420 px wide card it spans x 350 to 406 and ends at y −40.
            badgeRt.anchorMin = new Vector2(1f, 1f);
            badgeRt.anchorMax = new Vector2(1f, 1f);
            badgeRt.pivot = new Vector2(1f, 1f);
            badgeRt.anchoredPosition = new Vector2(-14f, -14f);
            badgeRt.sizeDelta = new Vector2(56f, 26f);
            badgeObj.GetComponent<Image>().color = MenuUiTheme.AuthorBadgeBg;

            var badgeLabel = new GameObject("Label", typeof(RectTransform), typeof(Text));
            badgeLabel.layer = 5;
            badgeLabel.transform.SetParent(badgeObj.transform, false);
            Stretch(badgeLabel.GetComponent<RectTransform>());
            _badgeText = badgeLabel.GetComponent<Text>();
            ApplyFont(_badgeText, 13, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.85f, 0.7f, 1f, 1f));

            var nameObj = new GameObject("Name", typeof(RectTransform), typeof(Text));
            nameObj.layer = 5;
            nameObj.transform.SetParent(transform, false);
            var nameRt = nameObj.GetComponent<RectTransform>();
            // The name stretches with the card's width. With pivot x 0 its left edge sits at 88
            // (an 18 inset, plus the 56 avatar, plus a 14 gap), and the −160 width delta sets a 72
            // px right inset. On a 420 wide card it spans x 88 to 348, clear of the badge.
            nameRt.anchorMin = new Vector2(0f, 1f);
            nameRt.anchorMax = new Vector2(1f, 1f);
            nameRt.pivot = new Vector2(0f, 1f);
            nameRt.anchoredPosition = new Vector2(88f, -18f);
            nameRt.sizeDelta = new Vector2(-160f, 30f);
            _nameText = nameObj.GetComponent<Text>();
            ApplyFont(_nameText, 22, FontStyle.Bold, TextAnchor.MiddleLeft, MenuUiTheme.LabelWhite);

            var roleObj = new GameObject("Role", typeof(RectTransform), typeof(Text));
            roleObj.layer = 5;
            roleObj.transform.SetParent(transform, false);
            var roleRt = roleObj.GetComponent<RectTransform>();
            roleRt.anchorMin = new Vector2(0f, 1f);
            roleRt.anchorMax = new Vector2(1f, 1f);
            roleRt.pivot = new Vector2(0f, 1f);
            // The role starts at y −52, just under the name line's bottom at −48 and below the
            // badge, so its −110 width delta lets it run to x 398 on a 420 wide card.
            roleRt.anchoredPosition = new Vector2(88f, -52f);
            roleRt.sizeDelta = new Vector2(-110f, 28f);
            _roleText = roleObj.GetComponent<Text>();
            ApplyFont(_roleText, 15, FontStyle.Normal, TextAnchor.UpperLeft, MenuUiTheme.LabelMuted);
            // This is set after ApplyFont, which turns on horizontal overflow, so that the role
            // wraps inside its width; vertical overflow stays on, so a long role grows downward
            // past its 28 px box.
            _roleText.horizontalOverflow = HorizontalWrapMode.Wrap;
        }

        /// <summary>
        /// Fills the parent rect exactly by anchoring to its corners with zero offsets.
        /// </summary>
        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Every label gets a built-in font, with Arial.ttf used when the LegacyRuntime.ttf lookup
        /// returns null. Raycasting is off so labels don't catch pointer input, and both overflows
        /// are on so text isn't cut at its box's edges unless a caller changes that afterwards, as
        /// the role line does.
        /// </summary>
        private static void ApplyFont(Text text, int size, FontStyle style, TextAnchor align, Color color)
        {
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (font == null)
            {
                font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }

            text.font = font;
            text.fontSize = size;
            text.fontStyle = style;
            text.alignment = align;
            text.color = color;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
        }
    }
}
