/*
 * Holds the fixed look of the outline halo and the math built on it: channel colors, band widths
 * scaled to the render height, depth tolerances, and opacity over time. Opacity follows two
 * keyframe curves, a pop-in while the target is shown and a fade after a hold time, and both are
 * read by linear interpolation in Evaluate. Opacity chains the two so the fade starts from
 * whatever pop-in level had been reached. Every member is static and keeps no state, so calls can
 * come in any order.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.ShipSystems.Rendering.Outlines
{
    public static class OutlineHaloStyle
    {
        /// <summary>
        /// Band widths are specified at this height and scaled linearly to other heights by
        /// BandRadii.
        /// </summary>
        public const int ReferenceTargetHeight = 520;
        public const int NearBandPixels = 2;
        public const int FarBandPixels = 4;
        public const int MaxNearBandPixels = 4;
        public const int MaxFarBandPixels = 8;
        public const float NearAlpha = 0.45f;
        public const float FarAlpha = 0.18f;
        public const float HiddenAlphaFactor = 0.4f;
        public const float HiddenDepthToleranceFraction = 0.02f;
        public const float HiddenDepthToleranceMetres = 0.05f;
        public const float DisplayDepthToleranceMetres = 0.005f;
        public const int OccupancyBlockPixels = 8;
        /// <summary>
        /// Equals the last PopInTimes key, and FadeOutSeconds equals the last FadeTimes key;
        /// FadeFinished depends on the latter, so the key arrays and these constants must change
        /// together.
        /// </summary>
        public const float PopInSeconds = 0.45f;
        public const float FadeOutSeconds = 0.2333f;
        /// <summary>
        /// Per-channel color bytes, returned by ChannelColor and by the color properties.
        /// </summary>
        private static readonly byte[] RedBytes = { 0xFF, 0x0A, 0x00 };
        private static readonly byte[] BlueBytes = { 0x00, 0xB2, 0xFF };
        private static readonly byte[] GreenBytes = { 0x58, 0xFF, 0x00 };
        /// <summary>
        /// Pop-in keyframes; times must rise strictly because Evaluate divides by each gap, and
        /// InversePopIn also expects the values to rise.
        /// </summary>
        private static readonly float[] PopInTimes =
        {
            0.0000f,
            0.0667f,
            0.2500f,
            0.4500f
        };
        private static readonly float[] PopInValues =
        {
            0.0000f,
            0.3000f,
            0.8425f,
            1.0000f
        };
        /// <summary>
        /// Fade keyframes: full opacity is held briefly, then drops to zero at the last key.
        /// </summary>
        private static readonly float[] FadeTimes =
        {
            0.0000f,
            0.0333f,
            0.1167f,
            0.2333f
        };
        private static readonly float[] FadeValues =
        {
            1.0000f,
            1.0000f,
            0.3000f,
            0.0000f
        };

        /// <summary>
        /// Each getter returns the backing array itself, typed as read-only.
        /// </summary>
        public static IReadOnlyList<byte> Red { get { return RedBytes; } }
        public static IReadOnlyList<byte> Blue { get { return BlueBytes; } }
        public static IReadOnlyList<byte> Green { get { return GreenBytes; } }
        public static IReadOnlyList<float> PopInKeyTimes { get { return PopInTimes; } }
        public static IReadOnlyList<float> PopInKeyValues { get { return PopInValues; } }
        public static IReadOnlyList<float> FadeKeyTimes { get { return FadeTimes; } }
        public static IReadOnlyList<float> FadeKeyValues { get { return FadeValues; } }

        /// <summary>
        /// Channel 1 gives green and 2 gives blue; any other value, including 0 and negatives,
        /// falls back to red.
        /// </summary>
        public static IReadOnlyList<byte> ChannelColor(int channel)
        {
            if (channel == 1)
                return GreenBytes;
            if (channel == 2)
                return BlueBytes;
            return RedBytes;
        }

        /// <summary>
        /// Rounds half up after scaling and keeps far at least one pixel wider than near. With
        /// height 520 the result is near 2 and far 4. With 1040 the scale is 2, giving near 4 and
        /// far 8. With 0 both round to 0 and are clamped to near 1 and far 2.
        /// </summary>
        public static void BandRadii(int targetHeight, out int near, out int far)
        {
            double scale = targetHeight / (double)ReferenceTargetHeight;
            near = Clamp((int)Math.Floor(NearBandPixels * scale + 0.5), 1, MaxNearBandPixels);
            // The lower bound near + 1 is at most 5, which is below MaxFarBandPixels, so Clamp
            // never receives a min above its max.
            far = Clamp((int)Math.Floor(FarBandPixels * scale + 0.5), near + 1, MaxFarBandPixels);
        }

        /// <summary>
        /// A test against display depth uses only a small absolute tolerance; any other test uses a
        /// fraction plus a larger absolute margin.
        /// </summary>
        public static void DepthTolerance(bool depthTestAgainstDisplay, out float fraction, out float metres)
        {
            if (depthTestAgainstDisplay)
            {
                fraction = 0f;
                metres = DisplayDepthToleranceMetres;
                return;
            }

            fraction = HiddenDepthToleranceFraction;
            metres = HiddenDepthToleranceMetres;
        }

        /// <summary>
        /// Takes the seconds since the target was shown; NaN gives 0 instead of propagating.
        /// </summary>
        public static float PopIn(float t)
        {
            if (float.IsNaN(t))
                return 0f;

            return Evaluate(PopInTimes, PopInValues, t);
        }

        public static float Fade(float t)
        {
            if (float.IsNaN(t))
                return 0f;

            return Evaluate(FadeTimes, FadeValues, t);
        }

        /// <summary>
        /// Inverts PopIn by returning the time at which the pop-in curve reaches the given opacity.
        /// Zero, negatives and NaN (which fails the &gt; test) give time 0, and opacity of 1 or
        /// more gives the last key time. Example: 0.3 lands exactly on the second key, so the
        /// result is 0.0667.
        /// </summary>
        public static float InversePopIn(float opacity)
        {
            if (!(opacity > PopInValues[0]))
                return PopInTimes[0];

            int last = PopInValues.Length - 1;
            if (opacity >= PopInValues[last])
                return PopInTimes[last];

            for (int i = 1; i <= last; i++)
            {
                if (opacity <= PopInValues[i])
                {
                    float valueSpan = PopInValues[i] - PopInValues[i - 1];
                    // The guard stops a flat segment from dividing by zero.
                    float fraction = valueSpan > 0f ? (opacity - PopInValues[i - 1]) / valueSpan : 0f;
                    return PopInTimes[i - 1] + (PopInTimes[i] - PopInTimes[i - 1]) * fraction;
                }
            }

            return PopInTimes[last];
        }

        /// <summary>
        /// Up to holdUntil this is pop-in measured from shownAt; after that, the level reached at
        /// holdUntil is scaled by the fade. Example: with shownAt 0, holdUntil 0.2 and now 0.3,
        /// PopIn(0.2) ≈ 0.695 and Fade(0.1) = 0.44, giving about 0.306.
        /// </summary>
        public static float Opacity(float now, float shownAt, float holdUntil)
        {
            return now <= holdUntil
                ? PopIn(now - shownAt)
                : PopIn(holdUntil - shownAt) * Fade(now - holdUntil);
        }

        /// <summary>
        /// A NaN elapsed time counts as finished, matching Fade returning 0 for NaN.
        /// </summary>
        public static bool FadeFinished(float now, float holdUntil)
        {
            float elapsed = now - holdUntil;
            return float.IsNaN(elapsed) || elapsed >= FadeOutSeconds;
        }

        /// <summary>
        /// Requires positive opacity (NaN fails this test), no forced-off flag, and either an
        /// enabled renderer or drawsDisabled set.
        /// </summary>
        public static bool ShouldDrawRenderer(
            bool rendererEnabled,
            bool forceRenderingOff,
            bool drawsDisabled,
            float opacity)
        {
            return opacity > 0f
                && !forceRenderingOff
                && (rendererEnabled || drawsDisabled);
        }

        /// <summary>
        /// Piecewise linear interpolation between keys, clamped to the first and last values
        /// outside the time range. Example: PopIn(0.15) falls between 0.0667 and 0.25, so the
        /// fraction is about 0.455 and the result is 0.3 + 0.5425 × 0.455 ≈ 0.547.
        /// </summary>
        private static float Evaluate(float[] times, float[] values, float t)
        {
            if (t <= times[0])
                return values[0];

            int last = times.Length - 1;
            if (t >= times[last])
                return values[last];

            for (int i = 1; i <= last; i++)
            {
                if (t <= times[i])
                {
                    float fraction = (t - times[i - 1]) / (times[i] - times[i - 1]);
                    return values[i - 1] + (values[i] - values[i - 1]) * fraction;
                }
            }

            return values[last];
        }

        private static int Clamp(int value, int min, int max)
        {
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }
    }
}
