/*
 * Holds one settable fade duration in seconds, shared by every caller.
 */
namespace TelviVia.Experience.UITheme
{
    // How long a themed transition fade takes. One process-wide value rather than one per
    // theme.
    public static class HudTransitionFade
    {
        public static float Seconds { get; set; } = 0.35f;
    }
}
