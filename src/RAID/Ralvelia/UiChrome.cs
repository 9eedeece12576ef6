/*
 * Holds a shared palette of static readonly colours, given as RGBA floats from 0 to 1, for code
 * that styles the interface.
 */
using UnityEngine;

namespace RAID.Ralvelia
{
    public static class UiChrome
    {
        /// <summary>
        /// Bar and panel backgrounds are dark with alpha just under 1, so content behind them shows
        /// through faintly.
        /// </summary>
        public static readonly Color BarBg = new Color(0.10f, 0.07f, 0.05f, 0.96f);
        public static readonly Color PanelBg = new Color(0.12f, 0.09f, 0.06f, 0.97f);
        public static readonly Color PanelHeader = new Color(0.16f, 0.12f, 0.08f, 1f);

        /// <summary>
        /// Light card fills; CardDisabled is a darker, duller tone.
        /// </summary>
        public static readonly Color CardBg = new Color(0.96f, 0.93f, 0.86f, 1f);
        public static readonly Color CardBgAlt = new Color(0.93f, 0.95f, 0.97f, 1f);
        public static readonly Color CardDisabled = new Color(0.55f, 0.52f, 0.46f, 1f);
        /// <summary>
        /// The ink tones are dark browns with strong contrast against the light card fills.
        /// </summary>
        public static readonly Color Ink = new Color(0.16f, 0.10f, 0.06f, 1f);
        public static readonly Color InkMuted = new Color(0.35f, 0.25f, 0.16f, 1f);
        public static readonly Color Accent = new Color(0.72f, 0.52f, 0.22f, 1f);
        public static readonly Color AccentDark = new Color(0.22f, 0.16f, 0.12f, 1f);
        public static readonly Color Danger = new Color(0.55f, 0.18f, 0.16f, 1f);
        public static readonly Color Success = new Color(0.22f, 0.42f, 0.26f, 1f);
        public static readonly Color OnAccent = new Color(0.98f, 0.90f, 0.70f, 1f);
        public static readonly Color SalesBlue = new Color(0.18f, 0.28f, 0.36f, 1f);
        public static readonly Color Badge = new Color(0.78f, 0.72f, 0.58f, 1f);
        public static readonly Color TitleGold = new Color(0.92f, 0.78f, 0.35f, 1f);
    }
}
