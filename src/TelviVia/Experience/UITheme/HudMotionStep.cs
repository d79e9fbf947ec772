/*
 * Converts elapsed time into whole 50 ms steps, and spreads the lock steps for a line's glyphs
 * evenly between a first and a last step.
 */
using System;

namespace TelviVia.Experience.UITheme
{
    internal static class HudMotionStep
    {
        internal const float Seconds = 0.05f;

        // Slightly more than one float's resolution at the magnitudes a run reaches, so
        // (now - start) / Seconds reaching exactly 2 still reads as 2.
        const float BoundaryEpsilon = 0.0001f;

        internal static int Index(float start, float now)
        {
            // Example: start 1.0 and now 1.1 give 0.1 / 0.05 = 2 plus the epsilon, so step 2; any
            // now before start gives -1.
            return now < start ? -1 : (int)((now - start) / Seconds + BoundaryEpsilon);
        }

        // Lines lock over the flicker gap between first and last activity, evenly.
        internal static int LockStep(int glyph, int glyphCount, int firstStep, int lastStep)
        {
            // A line with one glyph or none locks at the last step.
            if (glyphCount <= 1) return lastStep;
            return firstStep + (int)Math.Round((lastStep - firstStep) * (glyph / (double)(glyphCount - 1)));
        }
    }
}
