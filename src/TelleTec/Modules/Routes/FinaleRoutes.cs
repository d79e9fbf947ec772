/*
 * Forwards finale route questions to the registered policy, looking it up on every call. Read
 * wraps each query with a fallback that stands for no policy: no finale, no hidden names, no
 * blocked route, visible routes and empty denial text. A thrown exception is logged once per key
 * and given the same fallback. TryGetForcedRoute and EnsureCatalogueFilterInstalled handle their
 * own outputs and faults but follow the same rule.
 */
namespace TelleTec.Modules.Routes
{
    /// <summary>
    /// Forwarding door to the finale route policy (see the interface for the contract):
    /// <see cref="EnsureCatalogueFilterInstalled"/>, <see cref="IsFinaleActive"/>,
    /// <see cref="GetRouteDenialText"/>, <see cref="TryGetForcedRoute"/>,
    /// <see cref="ShouldBlockRouteAttempt"/>, and <see cref="IsRouteVisibleInCatalogue"/>.
    /// </summary>
    public static class FinaleRoutes
    {
        /// <summary>True while a presentation is installed and publishes the finale route capability.</summary>
        public static bool IsAvailable =>
            ModuleCapabilityRegistry.IsAvailable("zenririx.quota.finale_routes");

        /// <summary>True while a finale is running locally.</summary>
        public static bool IsFinaleActive =>
            Read("isFinaleActive", policy => policy.IsFinaleActive, absent: false);

        /// <summary>Installs the catalogue filters. Absent port: a silent no-op.</summary>
        public static void EnsureCatalogueFilterInstalled()
        {
            // No policy means no filters to install, so absence returns quietly; a fault is logged
            // and swallowed.
            if (!TryGet(out IFinaleRoutePolicy policy))
            {
                return;
            }

            try
            {
                policy.EnsureCatalogueFilterInstalled();
            }
            catch (System.Exception ex)
            {
                Warn("ensureCatalogueFilter", ex);
            }
        }

        /// <summary>The forced route's catalogue index and constellation display name, when the policy forces one.</summary>
        public static bool TryGetForcedRoute(out int routeIndex, out string constellationName)
        {
            // Outputs start at the no-route values, so every false return before the policy is
            // asked leaves -1 and empty.
            routeIndex = -1;
            constellationName = string.Empty;
            if (!TryGet(out IFinaleRoutePolicy policy))
            {
                return false;
            }

            try
            {
                if (!policy.TryGetForcedRoute(out int index, out string name))
                {
                    return false;
                }

                routeIndex = index;
                constellationName = name ?? string.Empty;
                // A policy answering true with a negative index is still reported as false here,
                // with the index it gave left in routeIndex.
                return routeIndex >= 0;
            }
            catch (System.Exception ex)
            {
                Warn("tryGetForcedRoute", ex);
                // Reset because the policy's out values could have been assigned before it threw.
                routeIndex = -1;
                constellationName = string.Empty;
                return false;
            }
        }

        /// <summary>Whether the route is visible in the catalogue; true while no policy is installed.</summary>
        public static bool IsRouteVisibleInCatalogue(int routeIndex, object level)
        {
            // The fallback is true, so without a policy the catalogue shows every route.
            return Read(
                "isRouteVisible",
                policy => policy.IsRouteVisibleInCatalogue(routeIndex, level),
                absent: true);
        }

        public static bool IsHiddenConstellationName(string displayName)
        {
            // Without a policy, or when it throws, no constellation or moon name is hidden.
            return Read("isHiddenConstellation", policy => policy.IsHiddenConstellationName(displayName), absent: false);
        }

        public static bool IsHiddenMoonName(string moonName)
        {
            return Read("isHiddenMoon", policy => policy.IsHiddenMoonName(moonName), absent: false);
        }

        /// <summary>True when the policy blocks routing to the requested level.</summary>
        public static bool ShouldBlockRouteAttempt(int requestedLevelIndex)
        {
            // Without a policy, or when it throws, no route attempt is blocked.
            return Read("shouldBlockRoute", policy => policy.ShouldBlockRouteAttempt(requestedLevelIndex), absent: false);
        }

        /// <summary>The policy's refusal line for the requested level; empty when none.</summary>
        public static string GetRouteDenialText(int requestedLevelIndex)
        {
            // Null from the policy becomes empty, so callers can use the result without a null
            // check.
            return Read(
                       "routeDenialText",
                       policy => policy.GetRouteDenialText(requestedLevelIndex) ?? string.Empty,
                       absent: string.Empty)
                   ?? string.Empty;
        }

        private static bool TryGet(out IFinaleRoutePolicy policy)
        {
            return ModuleCapabilityRegistry.TryGet("zenririx.quota.finale_routes", out policy);
        }

        /// <summary>One capability resolution + one policy read, with the report-once-and-continue discipline.</summary>
        private static T Read<T>(string warnKey, System.Func<IFinaleRoutePolicy, T> read, T absent)
        {
            // Each caller passes its own absent value, so what no policy means is set per query:
            // true for visibility, false for blocking, hiding and finale checks, empty for text.
            if (!TryGet(out IFinaleRoutePolicy policy))
            {
                return absent;
            }
            try
            {
                return read(policy);
            }
            catch (System.Exception ex)
            {
                Warn(warnKey, ex);
                return absent;
            }
        }

        private static void Warn(string warnKey, System.Exception ex)
        {
            // Keys are prefixed with the class name, so each query's fault is logged once and
            // apart from the others.
            ModuleDiagnostics.WarnOnce(
                "finaleRoutes." + warnKey,
                "[FinaleRoutes] '" + warnKey + "' failed: " + ex.GetType().Name
                    + ": " + ex.Message + ". Answering as though no finale policy were installed.");
        }
    }
}
