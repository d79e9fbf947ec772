/*
 * Rounds the larger of the content and floor widths up to a 16-pixel step and caps the result at
 * the maximum; a result that is not positive yields the maximum.
 */
using System;

namespace TelviVia.Experience.UITheme;

internal static class HudChatWidth
{
    internal const float StepPx = 16f;

    internal static float Compute(float contentPx, float floorPx, float maxPx)
    {
        float content = contentPx > floorPx ? contentPx : floorPx;
        if (!(content > 0f))
        {
            return maxPx;
        }
        content = MathF.Ceiling(content / StepPx) * StepPx;
        return !(content < maxPx) ? maxPx : content;
    }
}
