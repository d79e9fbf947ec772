/*
 * Easing curves for HUD motion, from linear through smoothstep and cubic shapes to an overshooting
 * back curve.
 */
namespace TelviVia.Experience.UITheme
{
    internal enum HudEase
    {
        Linear,
        SmoothStep,
        OutCubic,
        InOutCubic,
        OutBack
    }
}
