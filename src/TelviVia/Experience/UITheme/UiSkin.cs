/*
 * Builds a table of UI skins indexed by HUD theme and colour preset, and looks one up for a theme
 * and preset pair. The table holds five theme rows of PresetCount slots each. CreateSkins fills
 * only row zero, one skin per defined preset, so For falls back to that row whenever a theme's own
 * slot is empty.
 */
using System;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Visual treatment selected by the active HUD theme and color family.
    /// </summary>
    public sealed class UiSkin
    {
        private const int PresetCount = 6;

        public bool FollowsColorPreset { get; }
        public Color Accent { get; }
        public Color Text { get; }
        public Color Stroke { get; }
        public float StrokeWidth { get; }
        public float CornerRadius { get; }
        public float Opacity { get; }
        public Color PanelFill { get; }
        public Color LabelStrip { get; }
        public float TextScale { get; }
        public UiLabelCasing LabelCasing { get; }
        public UiSelectionStyle SelectionStyle { get; }
        public UiFrameStyle FrameStyle { get; }
        public bool KeyCapGlyphs { get; }

        private UiSkin(
            bool followsColorPreset,
            Color accent,
            Color text,
            Color stroke,
            float strokeWidth,
            float cornerRadius,
            float opacity,
            Color panelFill,
            Color labelStrip,
            float textScale,
            UiLabelCasing labelCasing,
            UiSelectionStyle selectionStyle,
            UiFrameStyle frameStyle,
            bool keyCapGlyphs)
        {
            FollowsColorPreset = followsColorPreset;
            Accent = accent;
            Text = text;
            Stroke = stroke;
            StrokeWidth = strokeWidth;
            CornerRadius = cornerRadius;
            Opacity = opacity;
            PanelFill = panelFill;
            LabelStrip = labelStrip;
            TextScale = textScale;
            LabelCasing = labelCasing;
            SelectionStyle = selectionStyle;
            FrameStyle = frameStyle;
            KeyCapGlyphs = keyCapGlyphs;
        }

        public static UiSkin For(HudTheme theme, HudColorPreset preset)
        {
            theme = HudThemes.Normalize(theme);
            preset = HudColorPresets.Normalize(preset);
            // Example: theme index 2 with preset 3 reads slot 2 * 6 + 3 = 15, which is empty, so
            // the ?? picks Skins[3]. After normalising, the theme index must stay below 5 and the
            // preset index below 6, or the array access throws.
            return Skins[(int)theme * PresetCount + (int)preset]
                ?? Skins[(int)preset];
        }

        private static UiSkin[] CreateSkins()
        {
            UiSkin[] skins = new UiSkin[5 * PresetCount];
            for (int i = 0; i < PresetCount; i++)
            {
                HudColorPreset preset = (HudColorPreset)i;
                // A preset that IsDefined rejects keeps a null slot, and For then returns null for
                // it.
                if (!HudColorPresets.IsDefined(preset)) continue;
                UiPalette palette = UiPalette.For(UiThemeState.ThemeForPreset(preset));
                // Every built skin follows the colour preset. Accent and stroke take the palette
                // accent, text is white, and stroke width is 2 with square corners and full
                // opacity. Fills are clear and text is unscaled; labels keep their authored
                // casing, selection uses a frame, frames are boxes, and there are no key-cap
                // glyphs.
                skins[i] = new UiSkin(
                    true, palette.Accent, Color.white, palette.Accent,
                    2f, 0f, 1f, Color.clear, Color.clear, 1f,
                    UiLabelCasing.AsAuthored, UiSelectionStyle.Frame,
                    UiFrameStyle.Box, false);
            }
            return skins;
        }

        private static readonly UiSkin[] Skins = CreateSkins();
    }
}
