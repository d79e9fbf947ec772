namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Themes with explicit values 0, 2 and 4, so other stored numbers map to no named theme.
    /// </summary>
    public enum HudTheme
    {
        Vanilla = 0,
        Hairline = 2,
        Immersive = 4
    }
}
