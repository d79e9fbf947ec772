/*
 * Supplies the fixed styling numbers for outline halos and the curves that turn elapsed time into
 * halo opacity. Band radii scale with the render target height against a reference height. Depth
 * tolerances depend on whether depth is tested against the display. Opacity follows a keyed pop-in
 * curve until a hold time, then a keyed fade multiplied onto the level reached at that moment, and
 * both curves go through one piecewise-linear evaluator.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.ShipSystems.Rendering.Outlines;

public static class OutlineHaloStyle
{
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
    public const float PopInSeconds = 0.45f;
    public const float FadeOutSeconds = 0.2333f;

    private static readonly byte[] RedBytes = { 255, 10, 0 };
    private static readonly byte[] BlueBytes = { 0, 178, 255 };
    private static readonly byte[] GreenBytes = { 88, 255, 0 };
    private static readonly float[] PopInTimes = { 0f, 0.0667f, 0.25f, 0.45f };
    private static readonly float[] PopInValues = { 0f, 0.3f, 0.8425f, 1f };
    private static readonly float[] FadeTimes = { 0f, 0.0333f, 0.1167f, 0.2333f };
    private static readonly float[] FadeValues = { 1f, 1f, 0.3f, 0f };

    public static IReadOnlyList<byte> Red => RedBytes;
    public static IReadOnlyList<byte> Blue => BlueBytes;
    public static IReadOnlyList<byte> Green => GreenBytes;
    public static IReadOnlyList<float> PopInKeyTimes => PopInTimes;
    public static IReadOnlyList<float> PopInKeyValues => PopInValues;
    public static IReadOnlyList<float> FadeKeyTimes => FadeTimes;
    public static IReadOnlyList<float> FadeKeyValues => FadeValues;

    /// <summary>
    /// Channel 1 maps to green, 2 to blue, and every other value, including 0 and negatives, to
    /// red.
    /// </summary>
    public static IReadOnlyList<byte> ChannelColor(int channel) =>
        channel switch
        {
            1 => GreenBytes,
            2 => BlueBytes,
            _ => RedBytes
        };

    /// <summary>
    /// Rounds half up after scaling, so a 1040-pixel target gives scale 2, near 4 and far 8, while
    /// a 260-pixel target gives near 1 and far 2. Far always stays at least one pixel wider than
    /// near.
    /// </summary>
    public static void BandRadii(int targetHeight, out int near, out int far)
    {
        double scale = targetHeight / (double)ReferenceTargetHeight;
        near = Clamp((int)Math.Floor(NearBandPixels * scale + 0.5d), 1, MaxNearBandPixels);
        far = Clamp((int)Math.Floor(FarBandPixels * scale + 0.5d), near + 1, MaxFarBandPixels);
    }

    /// <summary>
    /// Testing against the display uses only a small absolute tolerance in metres and no
    /// depth-relative fraction.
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

    public static float PopIn(float t)
    {
        // NaN is filtered here because every comparison in Evaluate would be false and the
        // interpolation would return NaN.
        if (float.IsNaN(t)) return 0f;
        return Evaluate(PopInTimes, PopInValues, t);
    }

    public static float Fade(float t)
    {
        if (float.IsNaN(t)) return 0f;
        return Evaluate(FadeTimes, FadeValues, t);
    }

    /// <summary>
    /// Inverts the pop-in curve at the first key whose value reaches the opacity, so 0.3 maps back
    /// to 0.0667 seconds. A flat segment maps to its start time.
    /// </summary>
    public static float InversePopIn(float opacity)
    {
        if (opacity <= PopInValues[0]) return PopInTimes[0];
        int last = PopInValues.Length - 1;
        if (opacity >= PopInValues[last]) return PopInTimes[last];
        for (int i = 1; i <= last; i++)
        {
            if (opacity > PopInValues[i]) continue;
            float span = PopInValues[i] - PopInValues[i - 1];
            float u = span > 0f ? (opacity - PopInValues[i - 1]) / span : 0f;
            return PopInTimes[i - 1] + (PopInTimes[i] - PopInTimes[i - 1]) * u;
        }
        return PopInTimes[last];
    }

    /// <summary>
    /// Until holdUntil the pop-in runs from shownAt. After that, the opacity reached at holdUntil
    /// is scaled by the fade, so shownAt 0, holdUntil 1 and now 1.1 give 1 times about 0.44.
    /// </summary>
    public static float Opacity(float now, float shownAt, float holdUntil)
    {
        if (now <= holdUntil) return PopIn(now - shownAt);
        return PopIn(holdUntil - shownAt) * Fade(now - holdUntil);
    }

    public static bool FadeFinished(float now, float holdUntil)
    {
        float age = now - holdUntil;
        // A NaN age reports finished rather than never finishing.
        return float.IsNaN(age) || age >= FadeOutSeconds;
    }

    /// <summary>
    /// Times must rise strictly, since equal neighbouring keys would divide by zero. Values are
    /// clamped to the end keys outside the range, and PopIn(0.1), which falls between 0.0667 and
    /// 0.25, gives about 0.40.
    /// </summary>
    private static float Evaluate(float[] times, float[] values, float t)
    {
        if (t <= times[0]) return values[0];
        int last = times.Length - 1;
        if (t >= times[last]) return values[last];
        for (int i = 1; i <= last; i++)
        {
            if (t > times[i]) continue;
            float u = (t - times[i - 1]) / (times[i] - times[i - 1]);
            return values[i - 1] + (values[i] - values[i - 1]) * u;
        }
        return values[last];
    }

    private static int Clamp(int value, int min, int max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }
}
