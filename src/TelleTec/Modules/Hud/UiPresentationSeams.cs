/*
 * Holds replaceable static hooks for round-end and performance-report presentation. Each is null
 * until assigned, and ResetForTests clears them all.
 */
using System;

namespace TelleTec.Modules.Hud
{
    public static class UiPresentationSeams
    {
        public static Func<bool> RoundEndPresentationActiveProbe;
        public static Action<HUDManager> PerformanceReportApplicator;
        public static Action<HUDManager> PerformanceReportRestyle;
        /// <summary>
        /// Returns a resolver rather than being one, so each caller fetches the current int-to-bool
        /// check.
        /// </summary>
        public static Func<Func<int, bool>> ProtectedSlotResolverSource;

        /// <summary>Drop every seam back to null. Tests only.</summary>
        public static void ResetForTests()
        {
            RoundEndPresentationActiveProbe = null;
            PerformanceReportApplicator = null;
            PerformanceReportRestyle = null;
            ProtectedSlotResolverSource = null;
        }
    }

}
