/*
 * Central capability registry and warning throttle shared across modules. ModuleCapabilities holds
 * the well-known ids and maps reward kinds to "zenririx.reward." ids and back.
 * ModuleCapabilityRegistry stores one service per normalized id under a lock. It raises events
 * outside that lock and isolates each handler's failure. TryGet treats a type mismatch as absence
 * with a once-per-(id, type) warning. ModuleDiagnostics routes all these warnings to a single
 * settable sink, de-duplicated per key until reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelleTec.Modules
{
    /// <summary>
    /// Well-known capability ids for <see cref="ModuleCapabilityRegistry"/>, plus the
    /// mapping between reward kinds and their capability ids.
    /// </summary>
    public static class ModuleCapabilities
    {
        /// <summary>
        /// All ids are already lowercase and untrimmed-safe, so they equal their own Normalize
        /// result.
        /// </summary>
        public const string FacilitySecurity = "zenririx.facility.security";
        public const string MoonSecurityDirectory = "zenririx.facility.security_directory";
        public const string MoonAssignments = "zenririx.objectives.assignments";
        public const string QuotaUnlocks = "zenririx.quota.unlocks";
        public const string QuotaPresentationPolicy = "zenririx.quota.presentation_policy";
        public const string ExternalQuotaUnlocks = "zenririx.quota.external_unlocks";
        public const string ShipPowerStatus = "zenririx.shipsystems.power";
        public const string BatterySabotage = "zenririx.shipsystems.battery_sabotage";
        public const string ExternalMonitorTakeover = "zenririx.shipsystems.monitor_takeover";
        public const string ShipUpgradeState = "zenririx.shipsystems.upgrade_state";
        public const string ShipFuelRouting = "zenririx.shipsystems.fuel_routing";
        public const string ShipPresentation = "zenririx.shipsystems.presentation";
        public const string ShipLayout = "zenririx.shipsystems.layout";
        public const string SalesCapacity = "zenririx.sales.capacity";
        public const string EnvironmentalNoise = "zenririx.environment.noise";
        public const string FinaleRoutePolicy = "zenririx.quota.finale_routes";
        public const string RewardCapabilityPrefix = "zenririx.reward.";

        /// <summary>The capability id for a reward kind, or empty for a blank kind.</summary>
        public static string ForRewardKind(string rewardKind)
        {
            // Example: " Credits " normalizes to "credits" and becomes "zenririx.reward.credits". A
            // null or whitespace kind gives empty.
            string kind = ModuleCapabilityRegistry.Normalize(rewardKind);
            return kind.Length != 0 ? RewardCapabilityPrefix + kind : string.Empty;
        }

        /// <summary>The reward kind a capability id names, or empty when it is not a reward capability.</summary>
        public static string RewardKindOf(string capability)
        {
            string key = ModuleCapabilityRegistry.Normalize(capability);
            // After normalization, "Zenririx.Reward.Credits" also matches the prefix. The bare
            // prefix itself yields an empty kind.
            if (!key.StartsWith(RewardCapabilityPrefix, StringComparison.Ordinal))
            {
                return string.Empty;
            }

            return key.Substring(RewardCapabilityPrefix.Length);
        }
    }

    /// <summary>
    /// Typed capability service: plugins resolve another module's low-level service
    /// without reflecting into its assembly.
    /// Register after complete construction; unregister only during owner teardown.
    /// </summary>
    public static class ModuleCapabilityRegistry
    {
        public static event Action<string> CapabilityRegistered;
        public static event Action<string> CapabilityUnregistered;

        public static bool Register(string capability, object service)
        {
            string key = Normalize(capability);
            if (key.Length == 0 || service == null)
            {
                // A blank id keys the latch as ("", null), so all blank-id refusals share one
                // warning. A null service warns once per id.
                if (FirstWarning(key, null))
                {
                    ModuleDiagnostics.Warn("[Capabilities] Capability register refused for '" + key + "': blank id or null service.");
                }
                return false;
            }

            lock (Gate)
            {
                // Overwrites silently. The last registration wins, and CapabilityRegistered fires
                // again for the same id.
                Services[key] = service;
            }
            // Handlers run after the lock is released, so a handler that calls back into the
            // registry does not run while holding Gate.
            Raise(CapabilityRegistered, key, "CapabilityRegistered");
            return true;
        }

        /// <summary>
        /// Removes only while the caller still owns the seat; a newer
        /// registration's service survives so reconfiguration stays safe.
        /// </summary>
        public static bool Unregister(string capability, object service)
        {
            string key = Normalize(capability);
            if (key.Length == 0 || service == null)
            {
                return false;
            }

            lock (Gate)
            {
                // Reference comparison on object: an equal-but-different instance does not own the
                // seat and leaves it registered.
                if (!Services.TryGetValue(key, out object current) || current != service)
                {
                    return false;
                }

                Services.Remove(key);
            }

            Raise(CapabilityUnregistered, key, "CapabilityUnregistered");
            return true;
        }

        public static bool IsAvailable(string capability)
        {
            string key = Normalize(capability);
            if (key.Length == 0)
            {
                return false;
            }

            lock (Gate)
            {
                return Services.ContainsKey(key);
            }
        }

        /// <summary>
        /// A registered service that is not an instance of <typeparamref name="TService"/>
        /// reports absent (version skew reads as absent, never throws) and warns once
        /// per capability and requested type.
        /// </summary>
        public static bool TryGet<TService>(string capability, out TService service) where TService : class
        {
            string key = Normalize(capability);
            service = default;
            if (key.Length == 0)
            {
                return false;
            }

            object candidate;
            lock (Gate)
            {
                // Only the lookup is locked. The type check and any warning happen after release.
                if (!Services.TryGetValue(key, out candidate))
                {
                    return false;
                }
            }

            // With the as-cast, a subtype or interface implementation satisfies the request, while
            // a same-named type from another assembly does not.
            service = candidate as TService;
            if (service == null)
            {
                if (FirstWarning(key, typeof(TService)))
                {
                    ModuleDiagnostics.Warn("[Capabilities] Capability '" + key + "' is registered as " + candidate.GetType().FullName + " but " + typeof(TService).FullName + " was requested; treating as absent. Version skew between modules?");
                }
                return false;
            }

            return true;
        }

        public static TService Get<TService>(string capability) where TService : class
        {
            // Null means absent, unavailable, or of the wrong type. Callers cannot tell these
            // apart with Get.
            TryGet(capability, out TService service);
            return service;
        }

        public static IReadOnlyList<string> RegisteredCapabilities
        {
            get
            {
                lock (Gate)
                {
                    // Returns a sorted copy taken under the lock, so callers may enumerate it
                    // while registrations change.
                    return Services.Keys.OrderBy(key => key, StringComparer.Ordinal).ToArray();
                }
            }
        }

        /// <summary>Test isolation only; clears every seat and warning latch.</summary>
        public static void ResetForTests()
        {
            // Clearing the events drops every subscriber, including ones added outside tests.
            CapabilityRegistered = null;
            CapabilityUnregistered = null;
            lock (Gate)
            {
                Services.Clear();
                Warned.Clear();
            }
        }

        internal static string Normalize(string capability)
        {
            // Null becomes empty, so every public method treats null like a blank id.
            return (capability ?? string.Empty).Trim().ToLowerInvariant();
        }

        private static bool FirstWarning(string key, Type requested)
        {
            lock (Gate)
            {
                // HashSet.Add returns false for a pair already present, which is how each warning
                // is limited to once.
                return Warned.Add((key, requested));
            }
        }

        private static void Raise(Action<string> handlers, string key, string channel)
        {
            Action<string> snapshot = handlers;
            if (snapshot == null)
            {
                return;
            }

            // Each handler runs in its own try, so one failing subscriber does not stop the rest
            // from being notified.
            foreach (Delegate handler in snapshot.GetInvocationList())
            {
                try
                {
                    ((Action<string>)handler).Invoke(key);
                }
                catch (Exception ex)
                {
                    ModuleDiagnostics.Warn("[Capabilities] " + channel + " handler for '" + key + "' failed: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        private static readonly object Gate = new object();
        /// <summary>
        /// Keys arrive already lowercased by Normalize, so the case-insensitive comparer only
        /// matters for keys added without it.
        /// </summary>
        private static readonly Dictionary<string, object> Services = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Warning latch keyed by id and requested type. The null type is reserved for register
        /// refusals.
        /// </summary>
        private static readonly HashSet<(string Key, Type Type)> Warned = new HashSet<(string, Type)>();
    }

    /// <summary>
    /// Shared, throttled warning sink for the low-level registries: a module points
    /// <see cref="WarningSink"/> at its own log once and every module's contract
    /// noise lands there, de-duplicated per key.
    /// </summary>
    public static class ModuleDiagnostics
    {
        /// <summary>
        /// Optional warning sink; typically <c>message =&gt; log.LogWarning(message)</c>
        /// of the first module that wires it. Unset, warnings are swallowed.
        /// </summary>
        public static Action<string> WarningSink { get; set; }

        /// <summary>Emits a warning through the sink, if any.</summary>
        public static void Warn(string message)
        {
            // Local copy so a sink replaced or cleared mid-call is not read twice.
            Action<string> sink = WarningSink;
            if (sink == null || string.IsNullOrEmpty(message))
            {
                return;
            }

            try
            {
                sink(message);
            }
            catch (Exception)
            {
                // A broken logging hook must never break module work — the
                // same containment rule as the infrastructure itself.
            }
        }

        /// <summary>
        /// Emits the warning at most once per <paramref name="key"/> until the next
        /// reset — contract problems repeat on every cycle, and a warning the user
        /// ignored once must stop being spam. Returns false when the key already
        /// warned (nothing emitted).
        /// </summary>
        public static bool WarnOnce(string key, string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return false;
            }

            // A null or empty key bypasses de-duplication, so such warnings are emitted every time
            // and return true.
            if (string.IsNullOrEmpty(key))
            {
                Warn(message);
                return true;
            }

            if (WarningSink == null)
            {
                return false;
            }

            lock (Gate)
            {
                if (!SeenKeys.Add(key))
                {
                    return false;
                }
            }

            Warn(message);
            return true;
        }

        /// <summary>
        /// Whether the key has already warned. Query only — never mutates.
        /// </summary>
        public static bool HasWarned(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            lock (Gate)
            {
                return SeenKeys.Contains(key);
            }
        }

        /// <summary>Distinct first-report warning keys accepted since the last reset.</summary>
        public static int DistinctWarningKeyCount
        {
            get
            {
                lock (Gate)
                {
                    return SeenKeys.Count;
                }
            }
        }

        /// <summary>Test isolation only; clears the sink and warning keys.</summary>
        public static void ResetForTests()
        {
            WarningSink = null;
            lock (Gate)
            {
                SeenKeys.Clear();
            }
        }

        private static readonly object Gate = new object();

        /// <summary>
        /// Ordinal comparison, so keys differing only in case warn separately. The set is cleared
        /// only by ResetForTests.
        /// </summary>
        private static readonly HashSet<string> SeenKeys = new HashSet<string>(StringComparer.Ordinal);
    }
}
