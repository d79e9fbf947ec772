/*
 * Exposes route data that another module supplies through the capability registry, plus a registry
 * of named marker predicates evaluated per route index. Route lookups never throw: a missing
 * provider, a null result or a provider exception all yield an empty list. Marker ids are trimmed
 * and lowercased before use, and one shared lock guards the marker table.
 */
using System;
using System.Collections.Generic;
using TelleTec.Modules;

namespace TelviVia.Core
{
    public sealed class RouteFeatureInfo
    {
        public int RouteIndex { get; }
        public int LevelId { get; }
        public string MoonName { get; }
        public string ConstellationKey { get; }
        public string ConstellationName { get; }
        public bool IsCompanyMoon { get; }
        public bool HasFacility { get; }

        public RouteFeatureInfo(
            int routeIndex,
            int levelId,
            string moonName,
            string constellationKey,
            string constellationName,
            bool isCompanyMoon,
            bool hasFacility)
        {
            RouteIndex = routeIndex;
            LevelId = levelId;
            // Null names are stored as empty strings, so readers of these properties need no null
            // checks.
            MoonName = moonName ?? string.Empty;
            ConstellationKey = constellationKey ?? string.Empty;
            ConstellationName = constellationName ?? string.Empty;
            IsCompanyMoon = isCompanyMoon;
            HasFacility = hasFacility;
        }
    }

    public static class RouteCatalog
    {
        public static bool IsAvailable => ModuleCapabilityRegistry.IsAvailable("zenririx.terminal.route_catalog");

        public static IReadOnlyList<RouteFeatureInfo> Get()
        {
            // The provider is looked up on every call, not cached, so a capability registered
            // later is picked up.
            if (!ModuleCapabilityRegistry.TryGet("zenririx.terminal.route_catalog", out IRouteCatalogProvider provider))
                return Array.Empty<RouteFeatureInfo>();
            try { return provider.GetRouteCatalog() ?? Array.Empty<RouteFeatureInfo>(); }
            catch (Exception e)
            {
                // The failure is logged and swallowed, so callers get an empty catalog instead of
                // an exception.
                ModuleDiagnostics.WarnOnce("routes.catalog", "[RouteCatalog] Provider threw: " + e.GetType().Name + ": " + e.Message);
                return Array.Empty<RouteFeatureInfo>();
            }
        }
    }

    public static class RouteMarkers
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Func<int, bool>> Providers = new Dictionary<string, Func<int, bool>>(StringComparer.OrdinalIgnoreCase);

        public static bool Register(string markerId, Func<int, bool> provider)
        {
            string key = Normalize(markerId);
            // Blank or whitespace-only ids and null providers are rejected. Ids that differ only
            // in case or surrounding spaces reach the same key, so registering " Foo " after "foo"
            // replaces the first provider.
            if (key.Length == 0 || provider == null) return false;
            lock (Gate) Providers[key] = provider;
            return true;
        }

        public static bool Unregister(string markerId)
        {
            string key = Normalize(markerId);
            lock (Gate) return Providers.Remove(key);
        }

        public static bool HasProvider(string markerId)
        {
            lock (Gate) return Providers.ContainsKey(Normalize(markerId));
        }

        public static bool IsActive(string markerId, int routeIndex)
        {
            Func<int, bool> provider;
            // The provider is copied out under the lock and invoked after the lock is released, so
            // the lock is not held while provider code runs.
            lock (Gate)
            {
                if (!Providers.TryGetValue(Normalize(markerId), out provider)) return false;
            }
            try { return provider(routeIndex); }
            catch (Exception e)
            {
                // Each normalized marker id gets its own diagnostic key. A failing provider, like
                // an unknown id, reads as inactive.
                ModuleDiagnostics.WarnOnce("routes.marker." + Normalize(markerId),
                    "[RouteMarkers] Marker provider '" + markerId + "' failed: " + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        public static int ProviderCount { get { lock (Gate) return Providers.Count; } }

        public static void ResetForTests()
        {
            lock (Gate) Providers.Clear();
        }

        private static string Normalize(string markerId) => (markerId ?? string.Empty).Trim().ToLowerInvariant();
    }
}
