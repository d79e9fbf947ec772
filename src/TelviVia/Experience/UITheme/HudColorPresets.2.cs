/*
 * Allows five named colour presets; Normalize maps any other value, such as an out-of-range enum
 * cast, to Default.
 */
namespace TelviVia.Experience.UITheme;

internal static class HudColorPresets
{
    internal const int SlotCount = 6;

    internal static bool IsDefined(HudColorPreset preset)
    {
        return preset == HudColorPreset.Default
            || preset == HudColorPreset.Green
            || preset == HudColorPreset.Blue
            || preset == HudColorPreset.Signal
            || preset == HudColorPreset.Mint;
    }

    internal static HudColorPreset Normalize(HudColorPreset preset)
    {
        return IsDefined(preset) ? preset : HudColorPreset.Default;
    }
}
