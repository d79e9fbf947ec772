using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// The resolved colors for one game tint channel, produced by <see cref="UiThemeState.Palette"/> and
    /// consumed at paint time -- never cached by a renderer, since the active tint can change while
    /// the game runs. The channel colors are an HSV ramp (<see cref="Accent"/>,
    /// <see cref="Dim"/>, <see cref="Faint"/>, <see cref="Panel"/>); the named role properties are
    /// one place to retune how every surface reads each role.
    /// </summary>
    public readonly struct UiPalette
    {
        /// <summary>The full-strength accent.</summary>
        public readonly Color Accent;

        /// <summary>The quieter counterpart at reduced value.</summary>
        public readonly Color Dim;

        /// <summary>The faintest, mostly transparent hint.</summary>
        public readonly Color Faint;

        /// <summary>The dark panel body.</summary>
        public readonly Color Panel;

        public readonly float Hue;

        private UiPalette(Color accent, Color dim, Color faint, Color panel, float hue)
        {
            Accent = accent;
            Dim = dim;
            Faint = faint;
            Panel = panel;
            Hue = hue;
        }

        /// <summary>The panel body at 82% opacity.</summary>
        public Color Backplate => WithAlpha(Panel, 0.82f);

        /// <summary>The accent frame around a surface body.</summary>
        public Color Border => WithAlpha(Accent, 0.6f);

        public Color White => Color.white;

        public Color Muted => FromHsv(Hue, 0.28f, 0.62f, 0.85f);

        public Color Warning => FromHsv(Mathf.Repeat(Hue * 0.3f, 1f), 0.94f, 1f, 1f);

        public Color Danger => new Color(0.86f, 0.13f, 0.1f, 1f);

        public string AccentHex => "#" + ColorUtility.ToHtmlStringRGBA(Accent);

        public string DimHex => "#" + ColorUtility.ToHtmlStringRGBA(Dim);

        public string FaintHex => "#" + ColorUtility.ToHtmlStringRGBA(Faint);

        public string PanelHex => "#" + ColorUtility.ToHtmlStringRGBA(Panel);

        public string WhiteHex => "#FFFFFFFF";

        public string WarningHex => "#" + ColorUtility.ToHtmlStringRGBA(Warning);

        public string DangerHex => "#" + ColorUtility.ToHtmlStringRGBA(Danger);

        public static UiPalette For(UiColorTheme theme)
        {
            if (theme == UiColorTheme.Green)
            {
                return BuildFromHue(hue: 0.360f, dimValue: 0.86f, panelValue: 0.10f, saturation: 0.94f);
            }

            if (theme == UiColorTheme.Blue)
            {
                return BuildFromHue(hue: 0.550f, dimValue: 0.82f, panelValue: 0.11f, saturation: 0.94f);
            }

            return BuildFromHue(hue: 0.065f, dimValue: 0.88f, panelValue: 0.10f, saturation: 0.94f);
        }

        public static UiPalette ForHue(float hue)
            => BuildFromHue(Mathf.Repeat(hue, 1f), dimValue: 0.86f, panelValue: 0.10f, saturation: 0.94f);

        // Dim keeps the same hue at reduced value, Faint at reduced saturation and value, and
        // Panel stays dark with only a hint of the hue.
        private static UiPalette BuildFromHue(float hue, float dimValue, float panelValue, float saturation)
        {
            var accent = FromHsv(hue, saturation, 1f, 1f);
            var dim = FromHsv(hue, Mathf.Max(0.38f, saturation - 0.22f), dimValue, 0.88f);
            var faint = FromHsv(hue, Mathf.Max(0.42f, saturation - 0.14f), 0.54f, 0.24f);
            var panel = FromHsv(hue, Mathf.Max(0.56f, saturation - 0.10f), panelValue, 0.88f);
            return new UiPalette(accent, dim, faint, panel, hue);
        }

        private static Color FromHsv(float hue, float saturation, float value, float alpha)
        {
            var color = Color.HSVToRGB(hue, saturation, value);
            color.a = alpha;
            return color;
        }

        public static Color WithAlpha(Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }
    }
}
