/*
 * Holds the fixed identifiers modules pass when registering ticks and teardowns, plus a mapping
 * from short module ids to display names. The ownership check compares ordinally against five of
 * the Harmony ids. Core is not among them, so the check returns false for the core id.
 */
using System;

namespace TelleTec.Lifecycle
{
    /// <summary>
    /// Canonical Harmony/owner identity constants used by tick/teardown registration.
    /// </summary>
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
            return string.Equals(harmonyId, Contracted, StringComparison.Ordinal)
                || string.Equals(harmonyId, ShipSystems, StringComparison.Ordinal)
                || string.Equals(harmonyId, MonitorTakeover, StringComparison.Ordinal)
                || string.Equals(harmonyId, Ui, StringComparison.Ordinal)
                || string.Equals(harmonyId, BundyPlugin, StringComparison.Ordinal);
        }
    }

    public static class ModuleIds
    {
        public const string Contracted = "contracted";
        public const string ShipSystems = "shipsystems";
        public const string Cctv = "cctv";
        public const string MonitorTakeover = "monitortakeover";

        /// <summary>
        /// Trims and lower-cases the id before matching, so ' ShipSystems ' maps to its display
        /// name. Unknown ids come back trimmed with their original case, and blank or null ids get
        /// a generic fallback.
        /// </summary>
        public static string DisplayName(string moduleId)
        {
            if (string.IsNullOrWhiteSpace(moduleId)) return "A ZENRIRIX module";
            switch (moduleId.Trim().ToLowerInvariant())
            {
                case ShipSystems: return "ZENRIRIX Ship Systems";
                case Contracted: return "ZENRIRIX Contracted";
                case Cctv: return "LethalCCTV";
                case MonitorTakeover: return "ZENRIRIX Monitor Takeover";
                default: return moduleId.Trim();
            }
        }
    }
}
