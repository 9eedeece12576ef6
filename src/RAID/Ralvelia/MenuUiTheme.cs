/*
 * Holds the shared, read-only RGBA palette for the main menu and its panels, with every channel in
 * the 0..1 range. The loading screen takes its text, bar track and bar fill colours from here.
 * Being static readonly, the values are fixed when the class first initialises, and no code here
 * changes them.
 */
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Цвета главного меню и его панелей (загрузка, авторы, диалоги).
    /// </summary>
    public static class MenuUiTheme
    {
        public static readonly Color AccentGold = new Color(0.92f, 0.76f, 0.38f, 1f);
        public static readonly Color LabelWhite = new Color(0.95f, 0.93f, 0.88f, 1f);
        public static readonly Color LabelMuted = new Color(0.66f, 0.62f, 0.56f, 1f);
        public static readonly Color PanelBg = new Color(0.08f, 0.07f, 0.06f, 0.96f);
        /// <summary>
        /// Plain black at 72% opacity, for dimming whatever lies behind a panel.
        /// </summary>
        public static readonly Color DimBackdrop = new Color(0f, 0f, 0f, 0.72f);
        public static readonly Color SlotCardBg = new Color(0.13f, 0.11f, 0.09f, 0.95f);
        public static readonly Color AuthorCardBg = new Color(0.12f, 0.10f, 0.08f, 0.92f);
        public static readonly Color AuthorBadgeBg = new Color(0.55f, 0.40f, 0.18f, 1f);
        public static readonly Color BorderSubtle = new Color(1f, 1f, 1f, 0.10f);
        /// <summary>
        /// Same RGB as AccentGold, but at 85% opacity.
        /// </summary>
        public static readonly Color BorderActive = new Color(0.92f, 0.76f, 0.38f, 0.85f);
        public static readonly Color ButtonColor = new Color(0.20f, 0.16f, 0.12f, 1f);
        public static readonly Color ButtonPressed = new Color(0.30f, 0.23f, 0.14f, 1f);
        public static readonly Color DangerRed = new Color(0.62f, 0.18f, 0.16f, 1f);
    }
}
