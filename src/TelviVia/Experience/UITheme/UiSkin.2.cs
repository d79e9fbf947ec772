using System;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// The complete draw contract for the selected HUD identity. Vanilla's four skins follow the
    /// color preset: preset accent, white text, clear fills, and a box frame. A theme without its
    /// own skin falls back to the vanilla skin for the same preset.
    /// </summary>
    public sealed class UiSkin
    {
        private const int PresetCount = 4;

        private static readonly UiSkin[] Skins = CreateSkins();

        /// <summary>Whether Accent follows the selected color preset's ramp.</summary>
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

        /// <summary>
        /// The frame drawn around a surface when this skin is applied. Consuming owners
        /// may recreate it from <see cref="FrameStyle"/>/<see cref="CornerRadius"/>/<see cref="StrokeWidth"/>.
        /// </summary>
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
            if ((uint)preset >= (uint)PresetCount)
            {
                preset = HudColorPreset.Default;
            }

            return Skins[(int)theme * PresetCount + (int)preset] ?? Skins[(int)preset];
        }

        private static UiSkin[] CreateSkins()
        {
            var skins = new UiSkin[4 * PresetCount];
            for (int index = 0; index < PresetCount; index++)
            {
                var preset = (HudColorPreset)index;
                var palette = UiPalette.For(UiThemeState.ThemeForPreset(preset));
                skins[index] = new UiSkin(
                    followsColorPreset: true,
                    accent: palette.Accent,
                    text: Color.white,
                    stroke: palette.Accent,
                    strokeWidth: 2f,
                    cornerRadius: 0f,
                    opacity: 1f,
                    panelFill: Color.clear,
                    labelStrip: Color.clear,
                    textScale: 1f,
                    labelCasing: UiLabelCasing.AsAuthored,
                    selectionStyle: UiSelectionStyle.Frame,
                    frameStyle: UiFrameStyle.Box,
                    keyCapGlyphs: false);
            }

            return skins;
        }
    }
}
