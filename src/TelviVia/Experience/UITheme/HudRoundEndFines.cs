/*
 * Counts casualties from a round-end state's rows and holds the number of bodies recovered, with
 * pluralised invariant-culture text for each. Capture stores a count clamped at zero and Reset
 * restores the -1 sentinel, so a reader can tell a captured zero from no capture yet.
 */
using System.Globalization;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// The "PENALTIES" section of the round-end report: the casualty count and the number of
    /// bodies recovered. Pure count/formatting logic, kept apart from the Unity-bound renderers.
    /// </summary>
    public static class HudRoundEndFines
    {
        /// <summary>Bodies recovered this round; -1 until a round was captured (reset at every
        /// round start).</summary>
        public static int BodiesRecovered { get; private set; } = -1;

        /// <summary>The casualty count: every row whose state is "dead" or "missing".</summary>
        public static int Casualties(HudRoundEndState state)
        {
            int dead = 0;
            // A null state skips the loop and counts zero.
            for (int i = 0; state != null && i < state.RowCount; i++)
            {
                string s = state.Rows[i].StateName;
                // The match is ordinal and case-sensitive, so any other spelling of a state name
                // is not counted.
                if (s == "dead" || s == "missing")
                    dead++;
            }
            return dead;
        }

        public static string CasualtiesText(int casualties) =>
            casualties.ToString(CultureInfo.InvariantCulture) + (casualties == 1 ? " casualty" : " casualties");

        public static string RecoveredText(int bodies) =>
            bodies.ToString(CultureInfo.InvariantCulture) + (bodies == 1 ? " body recovered" : " bodies recovered");

        /// <summary>
        /// Negative input is stored as 0, so only Reset brings back -1.
        /// </summary>
        internal static void Capture(int bodiesInsured) =>
            BodiesRecovered = bodiesInsured < 0 ? 0 : bodiesInsured;

        internal static void Reset() => BodiesRecovered = -1;
    }
}
