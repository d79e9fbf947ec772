/*
 * Holds the Harmony id strings of the module family and tests an id against them by exact ordinal
 * comparison.
 */
using System;

namespace TelleTec.Lifecycle
{
    /// <summary>The Harmony ids of the module family.</summary>
    public static class ModuleHarmonyIds
    {
        public const string Contracted = "com.zenririx.company";
        public const string ShipSystems = "com.zenririx.company.shipsystems";
        public const string Core = "com.zenririx.core";
        public const string MonitorTakeover = "com.zenririx.company.monitortakeover";
        public const string Ui = "com.zenririx.ui";
        public const string BundyPlugin = "com.zenririx.company.bundy";

        public static bool IsZENRIRIXOwned(string harmonyId)
        {
            if (string.IsNullOrEmpty(harmonyId)) return false;
            // Core is not among the compared ids, so it returns false here while the other five
            // return true. There is no prefix matching, so "com.zenririx.company.other" is false.
            return string.Equals(harmonyId, Contracted, StringComparison.Ordinal)
                || string.Equals(harmonyId, ShipSystems, StringComparison.Ordinal)
                || string.Equals(harmonyId, MonitorTakeover, StringComparison.Ordinal)
                || string.Equals(harmonyId, Ui, StringComparison.Ordinal)
                || string.Equals(harmonyId, BundyPlugin, StringComparison.Ordinal);
        }
    }
}
