namespace TelviVia.Experience.UITheme;

/// <summary>
/// Built-in HUD themes. Any value outside this catalog falls back to Vanilla.
/// </summary>
internal static class HudThemes
{
    internal const int SlotCount = 4;

    internal static bool IsDefined(HudTheme theme)
    {
        return theme is HudTheme.Vanilla or HudTheme.Hairline or HudTheme.Vintage;
    }

    internal static HudTheme Normalize(HudTheme theme)
    {
        return IsDefined(theme) ? theme : HudTheme.Vanilla;
    }
}
