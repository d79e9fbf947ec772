/*
 * Holds string ids for this module family's Harmony patches and answers whether a given patch id
 * belongs to the family. The check uses exact, case-sensitive matching against a fixed set of ids.
 * The file also holds the short module ids that an installer selects by, and maps each of them to
 * a label that owners can read.
 */
using System;
namespace TelleTec.Lifecycle {
  // Harmony patch ids this module family installs.
  public static class ModuleHarmonyIds {
    public const string Contracted = "com.zenririx.company";
    public const string ShipSystems = "com.zenririx.company.shipsystems";
    public const string Core = "com.zenririx.core";
    public const string MonitorTakeover = "com.zenririx.company.monitortakeover";
    public const string Ui = "com.zenririx.ui";
    public const string BundyPlugin = "com.zenririx.company.bundy";

    /// <summary>
    /// Returns false for null or empty input. Otherwise it returns true only on an exact ordinal
    /// match with Contracted, ShipSystems, MonitorTakeover, Ui or BundyPlugin, so a difference in
    /// case or a trailing space fails.
    /// </summary>
    public static bool IsZENRIRIXOwned(string harmonyId) {
      if (string.IsNullOrEmpty(harmonyId)) {
        return false;
      }

      return string.Equals(harmonyId, Contracted, StringComparison.Ordinal)
          || string.Equals(harmonyId, ShipSystems, StringComparison.Ordinal)
          || string.Equals(harmonyId, MonitorTakeover, StringComparison.Ordinal)
          || string.Equals(harmonyId, Ui, StringComparison.Ordinal)
          || string.Equals(harmonyId, BundyPlugin, StringComparison.Ordinal);
    }
  }
  // Stable module ids the installer selects by.
  public static class ModuleIds {
    public const string Contracted = "contracted";
    public const string ShipSystems = "shipsystems";
    public const string Cctv = "cctv";
    public const string MonitorTakeover = "monitortakeover";

    // Owner-facing attribution label for a known module id.
    public static string DisplayName(string moduleId) {
      if (string.IsNullOrWhiteSpace(moduleId)) {
        return "A ZENRIRIX module";
      }

      // The constants are lower case, so trimming and lower-casing first lets " ShipSystems "
      // reach the ShipSystems label. An unknown "Foo " comes back as "Foo", keeping its original
      // case.
      switch (moduleId.Trim().ToLowerInvariant()) {
        case ShipSystems:
          return "ZENRIRIX Ship Systems";
        case Contracted:
          return "ZENRIRIX Contracted";
        case Cctv:
          return "LethalCCTV";
        case MonitorTakeover:
          return "ZENRIRIX Monitor Takeover";
        default:
          // Unknown: return the id as-is.
          return moduleId.Trim();
      }
    }
  }
}
