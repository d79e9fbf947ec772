/*
 * Formats fuel amounts, tank readouts and a ten-segment gauge using the invariant culture, so
 * output never depends on the player's locale. NaN or infinite inputs become fixed placeholders.
 */
using System;
using System.Globalization;

namespace TelleTec.Modules.ShipSystems
{
    /// <summary>
    /// Culture-invariant presentation of the shared fuel tank.
    /// </summary>
    public static class FuelPresentation
    {
        public static string Amount(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return "--";
            }

            // Negative values clamp to zero, and at most three decimals are kept with trailing
            // zeros dropped. For example, 12.34567 gives "12.346", 0.78 gives "0.78" and -5 gives
            // "0".
            return Math.Max(0f, value).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>"0.78 / 100" — the CURRENT level first.</summary>
        public static string Tank(float amount, float capacity)
        {
            return Amount(amount) + " / " + Amount(capacity);
        }

        /// <summary>Ten-segment gauge, clamped to zero through capacity.</summary>
        public static string Gauge(float amount, float capacity)
        {
            if (float.IsNaN(amount) || float.IsInfinity(amount)
                || float.IsNaN(capacity) || float.IsInfinity(capacity))
            {
                return "[..........]";
            }

            // For example, amount 78 and capacity 100 give a ratio of 0.78, times 10 is 7.8,
            // floored to 7, giving "[|||||||...]". Over-capacity clamps to 10 segments, and a
            // capacity of zero or less shows 0.
            int filled = capacity > 0f
                ? (int)Math.Floor(Math.Max(0f, Math.Min(1f, amount / capacity)) * 10f)
                : 0;
            return "[" + new string('|', filled) + new string('.', 10 - filled) + "]";
        }
    }
}
