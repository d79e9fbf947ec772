/*
 * Maps a module id to a display name, matching the four known ids after trimming and lowercasing.
 */
namespace TelleTec.Lifecycle
{
    /// <summary>Module ids and their display names.</summary>
    public static class ModuleIds
    {
        public const string Contracted = "contracted";
        public const string ShipSystems = "shipsystems";
        public const string Cctv = "cctv";
        public const string MonitorTakeover = "monitortakeover";

        public static string DisplayName(string moduleId)
        {
            // Null, empty or blank ids get a generic label instead of an empty string.
            if (string.IsNullOrWhiteSpace(moduleId)) return "A ZENRIRIX module";
            switch (moduleId.Trim().ToLowerInvariant())
            {
                case ShipSystems:
                    return "ZENRIRIX Ship Systems";
                case Contracted:
                    return "ZENRIRIX Contracted";
                case Cctv:
                    return "LethalCCTV";
                case MonitorTakeover:
                    return "ZENRIRIX Monitor Takeover";
                default:
                    // Unknown ids come back trimmed but with their original casing: " Foo " gives
                    // "Foo".
                    return moduleId.Trim();
            }
        }
    }
}
