/*
 * Hold states for the HUD at round end: none, hiding, reasserted, snapped and zeroed.
 */
namespace TelviVia.Experience.UITheme
{
    internal enum HudRoundEndHold
    {
        None,
        Hiding,
        Reasserted,
        Snapped,
        Zeroed
    }
}
