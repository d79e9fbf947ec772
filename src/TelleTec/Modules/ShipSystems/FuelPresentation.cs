/*
 * Formats fuel values for display with invariant culture. Non-finite inputs read as an absent
 * reading and produce placeholder text instead of numbers. Tank joins two amounts, and Gauge draws
 * a ten-cell bar from the amount-to-capacity ratio.
 */
using System;
using System.Globalization;

namespace TelleTec.Modules.ShipSystems
{
    /// <summary>
    /// Culture-invariant formatting helpers for fuel readouts, shared by every
    /// module that displays fuel. Centralizes the value/capacity and bar-gauge
    /// formats so interface text stays consistent.
    /// </summary>
    public static class FuelPresentation
    {
        /// <summary>
        /// A fuel amount as text (e.g. "12.5"), or "--" for the non-finite
        /// sentinel, which is how absence is failed closed rather than assumed.
        /// </summary>
        public static string Amount(float value)
        {
            // Negative finite values show as "0". "0.###" keeps up to three decimals and drops
            // trailing zeros, so 3.14159 gives "3.142" and 7 gives "7".
            return float.IsNaN(value) || float.IsInfinity(value)
                ? "--"
                : Math.Max(0f, value).ToString("0.###", CultureInfo.InvariantCulture);
        }

        public static string Tank(float amount, float capacity)
        {
            return Amount(amount) + " / " + Amount(capacity);
        }

        /// <summary>
        /// A ten-cell filled/empty bar gauge for a possibly absent reading:
        /// all dots when either value is non-finite, so absence never renders
        /// as a partly filled tank.
        /// </summary>
        public static string Gauge(float amount, float capacity)
        {
            if (float.IsNaN(amount) || float.IsInfinity(amount) || float.IsNaN(capacity) || float.IsInfinity(capacity))
            {
                return "[..........]";
            }

            // The ratio is clamped to 0–1, then floored. For example, 37 of 50 gives 0.74, so 7
            // filled cells and "[|||||||...]". A capacity of zero or less shows an empty bar, and
            // overfill caps at ten.
            int filled = capacity > 0f ? (int)Math.Floor(Math.Max(0f, Math.Min(1f, amount / capacity)) * 10f) : 0;
            return "[" + new string('|', filled) + new string('.', 10 - filled) + "]";
        }
    }
}
