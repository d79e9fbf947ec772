/*
 * Colour palettes for the UI: five fixed palettes built from packed RGBA constants, plus ForHue,
 * which derives a whole palette from a single hue. Every palette carries twelve colours and the
 * hue of its accent. The Hex properties turn colours into "#RRGGBBAA" strings for rich text. For
 * maps a UiColorTheme to one of the fixed palettes and falls back to Vanilla for any unmatched
 * value.
 */
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    public readonly struct UiPalette
    {
        /// <summary>
        /// Each Authored call lists its twelve colours in the constructor's order (accent, dim,
        /// faint, panel, backplate, border, white, muted, warning, danger, secondary, ink), each
        /// packed as 0xRRGGBBAA.
        /// </summary>
        public static readonly UiPalette Vanilla = Authored(
            0xFF7600FF, 0xF36400E0, 0x8A40003D, 0x2A0A00E0,
            0x2A0A00D1, 0xFF760099, 0xFFFFFFFF, 0x959595D9,
            0xFFD000FF, 0xDB211AFF, 0xFF7600FF, 0xFFFFFFFF);
        public static readonly UiPalette Green = Authored(
            0x38E86AFF, 0x27A24AE0, 0x1E7D393D, 0x06170BE0,
            0x06170BD1, 0x38E86A99, 0xFFFFFFFF, 0x8A9F90D9,
            0xFFC21AFF, 0xDB211AFF, 0xB6FFD8FF, 0xAFF6C3FF);
        public static readonly UiPalette Blue = Authored(
            0x3AA8FFFF, 0x2976B2E0, 0x1F5B8A3D, 0x061119E0,
            0x061119D1, 0x3AA8FF99, 0xFFFFFFFF, 0x8A97A2D9,
            0xFFC21AFF, 0xDB211AFF, 0xB5EEFFFF, 0xB0DCFFFF);
        public static readonly UiPalette Signal = Authored(
            0xECEDE6FF, 0xA5A6A1E0, 0x7F807C3D, 0x181817E0,
            0x181817D1, 0xECEDE699, 0xFFFFFFFF, 0x9FA09FD9,
            0xFFD21AFF, 0xDB211AFF, 0xFF7A1AFF, 0xF7F8F5FF);
        public static readonly UiPalette Mint = Authored(
            0x4DF0C0FF, 0x36A886E0, 0x2A82683D, 0x081813E0,
            0x081813D1, 0x4DF0C099, 0xFFFFFFFF, 0x8CA09AD9,
            0xFFC21AFF, 0xDB211AFF, 0xC79BFFFF, 0xB8F9E6FF);

        public readonly Color Accent;
        public readonly Color Dim;
        public readonly Color Faint;
        public readonly Color Panel;
        /// <summary>
        /// Hue of the accent in the 0..1 range: read back from the accent for authored palettes, or
        /// the wrapped input for ForHue.
        /// </summary>
        public readonly float Hue;

        private readonly Color _backplate;
        private readonly Color _border;
        private readonly Color _white;
        private readonly Color _muted;
        private readonly Color _warning;
        private readonly Color _danger;
        private readonly Color _secondary;
        private readonly Color _ink;

        private UiPalette(
            Color accent,
            Color dim,
            Color faint,
            Color panel,
            Color backplate,
            Color border,
            Color white,
            Color muted,
            Color warning,
            Color danger,
            Color secondary,
            Color ink,
            float hue)
        {
            Accent = accent;
            Dim = dim;
            Faint = faint;
            Panel = panel;
            _backplate = backplate;
            _border = border;
            _white = white;
            _muted = muted;
            _warning = warning;
            _danger = danger;
            _secondary = secondary;
            _ink = ink;
            Hue = hue;
        }

        public Color Backplate => _backplate;
        public Color Border => _border;
        public Color White => _white;
        public Color Muted => _muted;
        public Color Warning => _warning;
        public Color Danger => _danger;
        public Color Secondary => _secondary;
        public Color Ink => _ink;

        /// <summary>
        /// ColorUtility.ToHtmlStringRGBA yields eight hex digits from red to alpha, so the result
        /// has the form #RRGGBBAA, alpha included.
        /// </summary>
        public string AccentHex => "#" + ColorUtility.ToHtmlStringRGBA(Accent);
        public string DimHex => "#" + ColorUtility.ToHtmlStringRGBA(Dim);
        public string FaintHex => "#" + ColorUtility.ToHtmlStringRGBA(Faint);
        public string PanelHex => "#" + ColorUtility.ToHtmlStringRGBA(Panel);
        public string WhiteHex => "#" + ColorUtility.ToHtmlStringRGBA(White);
        public string WarningHex => "#" + ColorUtility.ToHtmlStringRGBA(Warning);
        public string DangerHex => "#" + ColorUtility.ToHtmlStringRGBA(Danger);
        public string SecondaryHex => "#" + ColorUtility.ToHtmlStringRGBA(Secondary);
        public string InkHex => "#" + ColorUtility.ToHtmlStringRGBA(Ink);

        public static UiPalette For(UiColorTheme theme)
        {
            return theme switch
            {
                UiColorTheme.Green => Green,
                UiColorTheme.Blue => Blue,
                UiColorTheme.Signal => Signal,
                UiColorTheme.Mint => Mint,
                _ => Vanilla
            };
        }

        public static UiPalette ForHue(float hue)
        {
            // Mathf.Repeat wraps any hue into 0..1, so 1.25 becomes 0.25 and -0.1 becomes 0.9.
            hue = Mathf.Repeat(hue, 1f);
            Color accent = FromHsv(hue, 0.94f, 1f, 1f);
            // These saturation arguments evaluate to 0.72, 0.8 and 0.84. Dim is slightly darker
            // and mostly opaque, faint sits mid-dark at alpha 0.24, and panel is near black (value
            // 0.1) at alpha 0.88.
            Color dim = FromHsv(hue, Mathf.Max(0.38f, 0.72f), 0.86f, 0.88f);
            Color faint = FromHsv(hue, Mathf.Max(0.42f, 0.8f), 0.54f, 0.24f);
            Color panel = FromHsv(hue, Mathf.Max(0.56f, 0.84f), 0.1f, 0.88f);
            Color muted = FromHsv(hue, 0.28f, 0.62f, 0.85f);
            // Warning takes 0.3 of the hue, which keeps it in the lower third of the hue circle;
            // for example, hue 0.5 gives a warning hue of 0.15.
            Color warning = FromHsv(Mathf.Repeat(hue * 0.3f, 1f), 0.94f, 1f, 1f);
            // Danger is one fixed colour, independent of the hue.
            Color danger = new(0.86f, 0.13f, 0.1f, 1f);
            // Backplate is the panel at alpha 0.82 and border is the accent at alpha 0.6.
            // Secondary reuses the accent, and both white and ink are plain white.
            return new UiPalette(
                accent, dim, faint, panel, WithAlpha(panel, 0.82f),
                WithAlpha(accent, 0.6f), Color.white, muted,
                warning, danger, accent, Color.white, hue);
        }

        public static Color WithAlpha(Color color, float alpha)
        {
            // Color is a struct, so this changes only the local copy and the caller's colour stays
            // as it was.
            color.a = alpha;
            return color;
        }

        private static UiPalette Authored(
            uint accent,
            uint dim,
            uint faint,
            uint panel,
            uint backplate,
            uint border,
            uint white,
            uint muted,
            uint warning,
            uint danger,
            uint secondary,
            uint ink)
        {
            Color accentColor = Rgba(accent);
            // Only the hue is kept and saturation and value are discarded, so authored palettes
            // carry a Hue on the same 0..1 scale as ForHue's.
            Color.RGBToHSV(accentColor, out float hue, out _, out _);
            return new UiPalette(
                accentColor, Rgba(dim), Rgba(faint), Rgba(panel), Rgba(backplate), Rgba(border),
                Rgba(white), Rgba(muted), Rgba(warning), Rgba(danger), Rgba(secondary), Rgba(ink), hue);
        }

        private static Color Rgba(uint rgba)
        {
            // The top byte is red and the lowest byte is alpha. Each byte is divided by 255, so
            // 0xFF gives 1 and 0x80 gives about 0.502.
            return new Color(
                ((rgba >> 24) & 0xFF) / 255f,
                ((rgba >> 16) & 0xFF) / 255f,
                ((rgba >> 8) & 0xFF) / 255f,
                (rgba & 0xFF) / 255f);
        }

        private static Color FromHsv(float hue, float saturation, float value, float alpha)
        {
            // HSVToRGB returns an opaque colour, so alpha is set afterwards.
            Color color = Color.HSVToRGB(hue, saturation, value);
            color.a = alpha;
            return color;
        }
    }
}
