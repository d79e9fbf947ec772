/*
 * Exposes the finale route policy as static calls that look up the registered IFinaleRoutePolicy
 * on each use and fall back to a fixed default when none is registered or the policy throws. Most
 * members go through Read, which supplies the default and logs a failure once per key through
 * WarnOnce. TryGetForcedRoute and EnsureCatalogueFilterInstalled do their own lookup because they
 * use out parameters or return nothing. Nothing is cached, so a policy registered or removed later
 * takes effect on the next call.
 */
using System;

namespace TelleTec.Modules.Routes
{
    /// <summary>
    /// Finale route policy. Null or cleared answers read as "no opinion" (empty / false).
    /// </summary>
    public interface IFinaleRoutePolicy
    {
        bool IsFinaleActive { get; }
        void EnsureCatalogueFilterInstalled();
        bool TryGetForcedRoute(out int routeIndex, out string constellationName);
        bool IsRouteVisibleInCatalogue(int routeIndex, object level);
        bool IsHiddenConstellationName(string displayName);
        bool IsHiddenMoonName(string moonName);
        bool ShouldBlockRouteAttempt(int requestedLevelIndex);
        string GetRouteDenialText(int requestedLevelIndex);
    }

    /// <summary>
    /// Direct in-house API for the route authority.
    /// </summary>
    public static class FinaleRoutes
    {
        /// <summary>True while the route capability is registered.</summary>
        public static bool IsAvailable
        {
            // Reports registration only; the policy's own answers can still fail and fall back to
            // defaults.
            get { return ModuleCapabilityRegistry.IsAvailable("zenririx.quota.finale_routes"); }
        }

        public static bool IsFinaleActive
        {
            get { return Read("isFinaleActive", p => p.IsFinaleActive, false); }
        }

        /// <summary>
        /// Does nothing when no policy is registered; a throw is logged once and swallowed.
        /// </summary>
        public static void EnsureCatalogueFilterInstalled()
        {
            IFinaleRoutePolicy policy;
            if (!TryGet(out policy)) return;

            try { policy.EnsureCatalogueFilterInstalled(); }
            catch (Exception ex) { Warn("ensureCatalogueFilter", ex); }
        }

        public static bool TryGetForcedRoute(out int routeIndex, out string constellationName)
        {
            // Outputs are preset so that every return path leaves them defined.
            routeIndex = -1;
            constellationName = string.Empty;

            IFinaleRoutePolicy policy;
            if (!TryGet(out policy)) return false;

            try
            {
                int forcedIndex;
                string forcedName;
                if (!policy.TryGetForcedRoute(out forcedIndex, out forcedName))
                    return false;

                routeIndex = forcedIndex;
                constellationName = forcedName ?? string.Empty;
                // A policy that reports success with a negative index is treated as no forced
                // route, although the index and name it gave are still passed out.
                return routeIndex >= 0;
            }
            catch (Exception ex)
            {
                Warn("tryGetForcedRoute", ex);
                routeIndex = -1;
                constellationName = string.Empty;
                return false;
            }
        }

        public static bool IsRouteVisibleInCatalogue(int routeIndex, object level)
        {
            // Defaults to true, unlike the other reads, so a missing or failing policy leaves
            // every route shown in the catalogue.
            return Read("isRouteVisible", p => p.IsRouteVisibleInCatalogue(routeIndex, level), true);
        }

        public static bool IsHiddenConstellationName(string displayName)
        {
            return Read("isHiddenConstellation", p => p.IsHiddenConstellationName(displayName), false);
        }

        public static bool IsHiddenMoonName(string moonName)
        {
            return Read("isHiddenMoon", p => p.IsHiddenMoonName(moonName), false);
        }

        public static bool ShouldBlockRouteAttempt(int requestedLevelIndex)
        {
            return Read("shouldBlockRoute", p => p.ShouldBlockRouteAttempt(requestedLevelIndex), false);
        }

        public static string GetRouteDenialText(int requestedLevelIndex)
        {
            // A null from the policy becomes empty inside the lambda, and the absent default is
            // empty too, so the result is never null.
            string value = Read("routeDenialText", p => p.GetRouteDenialText(requestedLevelIndex) ?? string.Empty, string.Empty);
            return value ?? string.Empty;
        }

        static bool TryGet(out IFinaleRoutePolicy policy)
        {
            return ModuleCapabilityRegistry.TryGet("zenririx.quota.finale_routes", out policy);
        }

        /// <summary>
        /// Returns absent when no policy is registered or when read throws; otherwise it returns
        /// the policy's answer.
        /// </summary>
        static T Read<T>(string warnKey, Func<IFinaleRoutePolicy, T> read, T absent)
        {
            IFinaleRoutePolicy policy;
            if (!TryGet(out policy)) return absent;

            try { return read(policy); }
            catch (Exception ex)
            {
                Warn(warnKey, ex);
                return absent;
            }
        }

        static void Warn(string warnKey, Exception ex)
        {
            // The key is prefixed per call site, so each failing member warns once, independently
            // of the others.
            ModuleDiagnostics.WarnOnce("finaleRoutes." + warnKey,
                "[FinaleRoutes] '" + warnKey + "' failed: " + ex.GetType().Name + ": " + ex.Message +
                ". Answering as though no finale policy were installed.");
        }
    }
}
