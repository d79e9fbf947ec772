/*
 * Maps a progress value t to an eased value. Every curve returns 0 at or below zero and 1 at or
 * above one, and an unknown ease value falls back to linear.
 */
namespace TelviVia.Experience.UITheme
{
    internal static class HudEasing
    {
        const float BackOvershoot = 1.70158f;

        internal static float Evaluate(HudEase ease, float t)
        {
            // The negated comparison also sends NaN to 0.
            if (!(t > 0f)) return 0f;
            if (t >= 1f) return 1f;
            switch (ease)
            {
                case HudEase.SmoothStep:
                    return t * t * (3f - 2f * t);
                case HudEase.OutCubic:
                    float u = 1f - t;
                    return 1f - u * u * u;
                case HudEase.InOutCubic:
                    if (t < 0.5f) return 4f * t * t * t;
                    float v = 2f - 2f * t;
                    return 1f - (v * v * v) * 0.5f;
                case HudEase.OutBack:
                    float w = t - 1f;
                    // The only curve here that rises above 1 before settling at 1.
                    return 1f + (BackOvershoot + 1f) * w * w * w + BackOvershoot * w * w;
                default:
                    return t;
            }
        }
    }
}
