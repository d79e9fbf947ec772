using System;
namespace TelleTec.Modules.Hud {
  // Seams the UI module injects without this module referencing it back: the
  // performance-report paint, the round-end presentation window, and restyling.
  public static class UiPresentationSeams {
    public static Func<bool> RoundEndPresentationActiveProbe;
    public static Action<HUDManager> PerformanceReportApplicator;

    // Re-asserts the performance-report style.
    public static Action<HUDManager> PerformanceReportRestyle;

    // Source of the resolver that tells which native HUD panel slots are protected.
    // Null when no report module is installed.
    public static Func<Func<int, bool>> ProtectedSlotResolverSource;

    // Tests only: restore the "not installed" defaults so one test's probe
    // cannot leak into the next.
    public static void ResetForTests() {
      RoundEndPresentationActiveProbe = null;
      PerformanceReportApplicator = null;
      PerformanceReportRestyle = null;
      ProtectedSlotResolverSource = null;
    }
  }
}
