namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Presets with explicit values. No member has the value 1, so a stored 1 maps to no named
    /// preset.
    /// </summary>
    public enum HudColorPreset
    {
        Default = 0,
        Green = 2,
        Blue = 3,
        Signal = 4,
        Mint = 5
    }
}
