using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    // Single source of truth for text styling. Resolves the project's bundled
    // Tagesschrift Cyrillic font first and falls back to the engine's
    // LegacyRuntime font when the bundled TTF is unavailable.
    internal static class UiFont
    {
        private const string FontAssetPath =
            "Assets/_Project/Landenia/Fonts/TagesschriftCyrillic-Regular.ttf";

        private static Font _cached;

        public static void Apply(Text text, int size, FontStyle style,
                                 TextAnchor anchor, Color color)
        {
            // A null Text is ignored silently, so callers need no check.
            if (text == null) return;
            text.font                    = Resolve();
            text.fontSize                = size;
            text.fontStyle               = style;
            text.lineSpacing             = 1f;
            text.supportRichText         = true;
            text.alignment               = anchor;
            text.alignByGeometry         = false;
            text.horizontalOverflow      = HorizontalWrapMode.Wrap;
            text.verticalOverflow        = VerticalWrapMode.Truncate;
            // Best fit is off so the given size is kept; overflowing lines wrap, then get cut at
            // the bottom.
            text.resizeTextForBestFit    = false;
            text.color                   = color;
        }

        public static Font Resolve()
        {
            // The result is cached. The AssetDatabase path is avoided (not safe
            // to call outside the editor); instead the loaded Font set is walked.
            if (_cached != null) return _cached;
            if (_cached == null)
            {
                // FindObjectsOfTypeAll sees every loaded Font asset, so the bundled font is only
                // found once something has loaded it.
                Font[] all = Resources.FindObjectsOfTypeAll<Font>();
                for (int i = 0; i < all.Length; ++i)
                {
                    Font f = all[i];
                    if (f == null) continue;
                    // Case-insensitive substring match, so any loaded font whose name contains
                    // "Tagesschrift" qualifies, and the first one found wins.
                    if (f.name.IndexOf("Tagesschrift",
                                       System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _cached = f;
                        break;
                    }
                }
            }
            if (_cached == null)
            {
                // LegacyRuntime.ttf is tried first, then Arial.ttf, so a font is still returned
                // when the bundled one is not loaded.
                _cached = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }
            if (_cached == null) _cached = Resources.GetBuiltinResource<Font>("Arial.ttf");
            return _cached;
        }
    }
}
