/*
 * Says which preset values are valid and maps any other value to Default, so a stored or cast
 * value outside the five named presets still yields a usable preset.
 */
namespace TelviVia.Experience.UITheme;

/// <summary>
/// The preset menu. Each preset fills six color slots.
/// </summary>
internal static class HudColorPresets
{
    internal const int SlotCount = 6;

    internal static bool IsDefined(HudColorPreset preset) => preset switch
    {
        HudColorPreset.Default or HudColorPreset.Green or HudColorPreset.Blue
            or HudColorPreset.Signal or HudColorPreset.Mint => true,
        _ => false,
    };

    internal static HudColorPreset Normalize(HudColorPreset preset) =>
        IsDefined(preset) ? preset : HudColorPreset.Default;
}
