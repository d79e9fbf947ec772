/*
 * Holds ship presentation state (external and primary monitor takeover and quota presentation) in
 * static fields guarded by one lock, publishes changes through events and exposes the state to
 * other modules by registering two capability objects. In ShipPresentationScopes, setters compare
 * and update under Gate, then raise their event outside the lock only when something changed.
 * Optional hook delegates answer the fuel, monitor description and debug paint queries.
 * ShipSystemsServices is the consumer side: it looks up the power status, battery sabotage,
 * takeover sink and presentation coordinator in the registry on each call, and replaces a missing
 * capability or a thrown exception with a fixed default and a once-per-key warning. Until
 * RegisterCapabilities runs, or something else registers those keys, the takeover and presentation
 * calls fall back to their defaults.
 */
using System;

namespace TelleTec.Modules.ShipSystems
{
    /// <summary>
    /// View of the take-over service, fed from the capability registry.
    /// Null or cleared answers read as false / empty.
    /// </summary>
    public interface IShipPresentationCoordinator
    {
        bool IsPrimaryMonitorTakeoverActive { get; }
        bool IsExternalMonitorTakeoverActive { get; }
        bool IsFuelSystemEnabled { get; }

        /// <summary>
        /// In the scopes implementation the quota is kept only while active and is zeroed
        /// otherwise.
        /// </summary>
        void SetQuotaPresentationActive(bool active, int quota);

        void SetPrimaryMonitorTakeoverActive(bool active);

        string DescribeMonitorRow();
        string DescribeMonitorFaceMap();
    }

    /// <summary>
    /// In the scopes implementation, Begin and End map to SetExternalTakeover and Update maps to
    /// UpdateExternalTakeoverTexture.
    /// </summary>
    public interface IExternalMonitorTakeoverSink
    {
        void BeginTakeover(object takeoverTexture);
        void UpdateTakeoverTexture(object takeoverTexture);
        void EndTakeover();
    }

    public static partial class ShipPresentationScopes
    {
        /// <summary>
        /// Guards only the private fields below; the events and hook properties are read and
        /// cleared without it.
        /// </summary>
        static readonly object Gate = new object();

        static bool _externalTakeoverActive;
        static object _externalTakeoverTexture;
        static bool _primaryTakeoverActive;
        static bool _quotaPresentationActive;
        static int _quotaPresentationQuota;
        /// <summary>
        /// Set before registration happens, so concurrent callers register at most once between
        /// resets.
        /// </summary>
        static bool _capabilitiesRegistered;

        /// <summary>
        /// Each getter locks on its own, so reading the flag and then the texture is not atomic,
        /// and a setter can run between the two reads.
        /// </summary>
        public static bool ExternalTakeoverActive { get { lock (Gate) return _externalTakeoverActive; } }
        public static object ExternalTakeoverTexture { get { lock (Gate) return _externalTakeoverTexture; } }
        public static bool PrimaryTakeoverActive { get { lock (Gate) return _primaryTakeoverActive; } }
        public static bool QuotaPresentationActive { get { lock (Gate) return _quotaPresentationActive; } }
        public static int QuotaPresentationQuota { get { lock (Gate) return _quotaPresentationQuota; } }

        /// <summary>
        /// Raised after a real change, with the texture passed as null whenever the takeover is
        /// inactive.
        /// </summary>
        public static event Action<bool, object> ExternalTakeoverChanged;
        /// <summary>
        /// Raised only when an active takeover receives a different non-null texture.
        /// </summary>
        public static event Action<object> ExternalTakeoverTextureChanged;
        public static event Action<bool> PrimaryTakeoverChanged;
        /// <summary>
        /// Carries only the flag; a subscriber that needs the quota reads QuotaPresentationQuota.
        /// </summary>
        public static event Action<bool> QuotaPresentationChanged;

        /// <summary>
        /// While these hooks are null, the coordinator answers false or empty and
        /// TrySetMonitorFaceDebugPaint returns false.
        /// </summary>
        public static Func<bool> FuelSystemEnabledProbe { get; set; }
        public static Func<string> MonitorRowDescriber { get; set; }
        public static Func<string> MonitorFaceMapDescriber { get; set; }
        public static Func<bool, bool> MonitorFaceDebugPaintHook { get; set; }

        /// <summary>
        /// Paint (or clear) the per-face debug colouring on the ship's monitors.
        /// </summary>
        public static bool TrySetMonitorFaceDebugPaint(bool enabled)
        {
            // Copied to a local so a concurrent reset between the check and the call cannot leave
            // a null to invoke; a throw is logged once and reported as false.
            Func<bool, bool> handler = MonitorFaceDebugPaintHook;
            if (handler == null) return false;
            try { return handler(enabled); }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce("shipsystems.scopes.monitorFaceDebugPaint",
                    "[ShipSystems] Face debug paint hook failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        public static void SetExternalTakeover(bool active, object takeoverTexture)
        {
            lock (Gate)
            {
                // Returns early when nothing would change: the same flag and, while active, the
                // same texture reference. Example: SetExternalTakeover(false, t) while already
                // inactive raises nothing, whatever t is.
                if (_externalTakeoverActive == active && (!active || _externalTakeoverTexture == takeoverTexture))
                    return;

                _externalTakeoverActive = active;
                // An inactive takeover never keeps a texture reference.
                _externalTakeoverTexture = active ? takeoverTexture : null;
            }

            // Handlers run through RaiseSafely only after Gate is released, so the lock is never
            // held while subscriber code executes.
            RaiseSafely("externalTakeoverChanged", ExternalTakeoverChanged, handler => handler(active, active ? takeoverTexture : null));
        }

        public static void UpdateExternalTakeoverTexture(object takeoverTexture)
        {
            lock (Gate)
            {
                // Ignored unless a takeover is active, and a null or unchanged texture changes
                // nothing; the texture is cleared only by ending the takeover.
                if (!_externalTakeoverActive || takeoverTexture == null || _externalTakeoverTexture == takeoverTexture)
                    return;
                _externalTakeoverTexture = takeoverTexture;
            }

            RaiseSafely("externalTakeoverTextureChanged", ExternalTakeoverTextureChanged, handler => handler(takeoverTexture));
        }

        public static void SetPrimaryTakeover(bool active)
        {
            lock (Gate)
            {
                // Setting the current value again raises nothing.
                if (_primaryTakeoverActive == active) return;
                _primaryTakeoverActive = active;
            }

            RaiseSafely("primaryTakeoverChanged", PrimaryTakeoverChanged, handler => handler(active));
        }

        public static void SetQuotaPresentation(bool active, int quota)
        {
            lock (Gate)
            {
                // A changed quota counts only while active. Example: active with quota 3, then
                // (true, 4) stores 4 and raises; (false, 9) while already inactive does nothing.
                if (_quotaPresentationActive == active && (!active || _quotaPresentationQuota == quota)) return;
                _quotaPresentationActive = active;
                _quotaPresentationQuota = active ? quota : 0;
            }

            // Also fires when only the quota changed, with the flag still true.
            RaiseSafely("quotaPresentationChanged", QuotaPresentationChanged, handler => handler(active));
        }

        public static void RegisterCapabilities()
        {
            lock (Gate)
            {
                // The first caller wins; later calls return before touching the registry.
                if (_capabilitiesRegistered) return;
                _capabilitiesRegistered = true;
            }

            ModuleCapabilityRegistry.Register("zenririx.shipsystems.monitor_takeover", new ScopeTakeoverSink());
            ModuleCapabilityRegistry.Register("zenririx.shipsystems.presentation", new ScopePresentationCoordinator());
        }

        /// <summary>
        /// Clears the state and the registered flag so RegisterCapabilities will register again;
        /// objects already in the registry are not removed here.
        /// </summary>
        public static void ResetForTests()
        {
            lock (Gate)
            {
                _externalTakeoverActive = false;
                _externalTakeoverTexture = null;
                _primaryTakeoverActive = false;
                _quotaPresentationActive = false;
                _quotaPresentationQuota = 0;
                _capabilitiesRegistered = false;
            }

            // These are not guarded by Gate, so they are cleared outside the lock, the same way
            // they are read.
            ExternalTakeoverChanged = null;
            ExternalTakeoverTextureChanged = null;
            PrimaryTakeoverChanged = null;
            QuotaPresentationChanged = null;
            FuelSystemEnabledProbe = null;
            MonitorRowDescriber = null;
            MonitorFaceMapDescriber = null;
            MonitorFaceDebugPaintHook = null;
        }

        // Every call is guarded: a throwing delegate or a missing hook
        // degrades to "no opinion" here.
        static bool ReadProbe(string key, Func<bool> probe)
        {
            // A missing probe answers false, the same as a failing one.
            if (probe == null) return false;
            try { return probe(); }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce("shipsystems.scopes." + key,
                    "[ShipSystems] Presentation probe '" + key + "' failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        static string ReadDescriber(string key, Func<string> describe)
        {
            if (describe == null) return string.Empty;
            // A null result becomes empty, so callers never see null.
            try { return describe() ?? string.Empty; }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce("shipsystems.scopes." + key,
                    "[ShipSystems] Presentation describer '" + key + "' failed: " + ex.GetType().Name + ": " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Holds no state; EndTakeover passes a null texture, which SetExternalTakeover discards
        /// when deactivating anyway.
        /// </summary>
        sealed class ScopeTakeoverSink : IExternalMonitorTakeoverSink
        {
            public void BeginTakeover(object takeoverTexture) { SetExternalTakeover(true, takeoverTexture); }
            public void UpdateTakeoverTexture(object takeoverTexture) { UpdateExternalTakeoverTexture(takeoverTexture); }
            public void EndTakeover() { SetExternalTakeover(false, null); }
        }

        /// <summary>
        /// Stateless forwarder: reads come from the locked getters and through the guarded hook
        /// readers, and writes go through the change-checking setters.
        /// </summary>
        sealed class ScopePresentationCoordinator : IShipPresentationCoordinator
        {
            public bool IsPrimaryMonitorTakeoverActive { get { return PrimaryTakeoverActive; } }
            public bool IsExternalMonitorTakeoverActive { get { return ExternalTakeoverActive; } }
            public bool IsFuelSystemEnabled { get { return ReadProbe("fuelSystemEnabledProbe", FuelSystemEnabledProbe); } }
            public void SetQuotaPresentationActive(bool active, int quota) { SetQuotaPresentation(active, quota); }
            public void SetPrimaryMonitorTakeoverActive(bool active) { SetPrimaryTakeover(active); }
            public string DescribeMonitorRow() { return ReadDescriber("monitorRowDescriber", MonitorRowDescriber); }
            public string DescribeMonitorFaceMap() { return ReadDescriber("monitorFaceMapDescriber", MonitorFaceMapDescriber); }
        }
    }

    /// <summary>
    /// Each member looks up its capability on every call, so later registrations are picked up.
    /// When a capability is absent the answer is false, empty, null or "unavailable", except
    /// interrupt release, which answers true.
    /// </summary>
    public static class ShipSystemsServices
    {
        public static bool HasPowerStatus
        {
            // Reports only whether a power provider is registered; the reads below still answer
            // false if the provider throws.
            get { return ModuleCapabilityRegistry.IsAvailable("zenririx.shipsystems.power"); }
        }

        /// <summary>
        /// Each flag reads false both when no provider is registered and when the read throws, so
        /// false does not distinguish "no" from "unknown".
        /// </summary>
        public static bool IsRestoreObjectiveActive { get { return ReadPower("isRestoreObjectiveActive", p => p.IsRestoreObjectiveActive); } }
        public static bool IsBatteryBroken { get { return ReadPower("isBatteryBroken", p => p.IsBatteryBroken); } }
        public static bool IsRestoreRecoveryActionableInOrbit { get { return ReadPower("isRestoreRecoveryActionableInOrbit", p => p.IsRestoreRecoveryActionableInOrbit); } }
        public static bool IsAnyPlayerHoldingRestoreItem { get { return ReadPower("isAnyPlayerHoldingRestoreItem", p => p.IsAnyPlayerHoldingRestoreItem); } }

        public static string RestoreRecoveryObjectiveText
        {
            get
            {
                IShipPowerStatusProvider provider;
                if (!ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.power", out provider))
                    return string.Empty;

                // A null text is returned as empty.
                try { return provider.RestoreRecoveryObjectiveText ?? string.Empty; }
                catch (Exception ex)
                {
                    ModuleDiagnostics.WarnOnce("shipsystems.restoreRecoveryObjectiveText",
                        "[ShipSystems] Power status text failed: " + ex.GetType().Name + ": " + ex.Message);
                    return string.Empty;
                }
            }
        }

        static bool ReadPower(string key, Func<IShipPowerStatusProvider, bool> read)
        {
            IShipPowerStatusProvider provider;
            if (!ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.power", out provider))
                return false;

            try { return read(provider); }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce("shipsystems." + key,
                    "[ShipSystems] Power status '" + key + "' failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        public static bool TryForceBatterySabotageTarget(object enemy)
        {
            return ReadSabotage("tryForceTarget", enemy, (c, e) => c.TryForceTarget(e), false);
        }

        public static bool IsBatterySabotageTargetActive(object enemy)
        {
            return ReadSabotage("isTargetActive", enemy, (c, e) => c.IsTargetActive(e), false);
        }

        public static bool TryGetBatterySabotageDestination(object enemy, out float x, out float y, out float z)
        {
            // Outputs start at zero so the early return leaves a zero destination.
            x = 0f; y = 0f; z = 0f;

            IBatterySabotageCoordinator coordinator;
            // A null enemy skips the registry lookup entirely.
            if (enemy == null || !ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.battery_sabotage", out coordinator))
                return false;

            try { return coordinator.TryGetDestination(enemy, out x, out y, out z); }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce("shipsystems.sabotage.tryGetDestination",
                    "[ShipSystems] Sabotage destination failed: " + ex.GetType().Name + ": " + ex.Message);
                // Zeroed again because the coordinator may have written some of the outputs before
                // it threw.
                x = 0f; y = 0f; z = 0f;
                return false;
            }
        }

        public static object TryGetBatterySabotageInterruptTarget(object enemy)
        {
            IBatterySabotageCoordinator coordinator;
            // Null stands for no target, whether the enemy is null, no coordinator is registered
            // or the call throws.
            if (enemy == null || !ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.battery_sabotage", out coordinator))
                return null;

            try { return coordinator.TryGetInterruptTarget(enemy); }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce("shipsystems.sabotage.tryGetInterruptTarget",
                    "[ShipSystems] Sabotage interrupt target failed: " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        public static bool ShouldReleaseBatterySabotageInterrupt(object enemy, object player)
        {
            IBatterySabotageCoordinator coordinator;
            // Defaults to true, meaning release, when either object is null, no coordinator is
            // registered or the call throws, so a missing coordinator never leaves an interrupt
            // held.
            if (enemy == null || player == null || !ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.battery_sabotage", out coordinator))
                return true;

            try { return coordinator.ShouldReleaseInterrupt(enemy, player); }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce("shipsystems.sabotage.shouldReleaseInterrupt",
                    "[ShipSystems] Sabotage interrupt release failed: " + ex.GetType().Name + ": " + ex.Message + ". Releasing.");
                return true;
            }
        }

        public static void ClearBatterySabotageInterrupt(object enemy)
        {
            IBatterySabotageCoordinator coordinator;
            if (enemy == null || !ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.battery_sabotage", out coordinator))
                return;

            // Failures are logged once and swallowed, and the caller gets no signal.
            try { coordinator.ClearInterrupt(enemy); }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce("shipsystems.sabotage.clearInterrupt",
                    "[ShipSystems] Sabotage interrupt clear failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Shared by the two bool sabotage checks; both pass false as absentAnswer.
        /// </summary>
        static bool ReadSabotage(string key, object enemy, Func<IBatterySabotageCoordinator, object, bool> read, bool absentAnswer)
        {
            IBatterySabotageCoordinator coordinator;
            if (enemy == null || !ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.battery_sabotage", out coordinator))
                return absentAnswer;

            try { return read(coordinator, enemy); }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce("shipsystems.sabotage." + key,
                    "[ShipSystems] Sabotage '" + key + "' failed: " + ex.GetType().Name + ": " + ex.Message);
                return absentAnswer;
            }
        }
        public static bool BeginExternalMonitorTakeover(object takeoverTexture)
        {
            // True means the sink was found and did not throw, not that the takeover state
            // changed; with the scopes sink, a repeated begin with the same texture still returns
            // true.
            return InvokeSink("begin", sink => sink.BeginTakeover(takeoverTexture));
        }

        public static bool UpdateExternalMonitorTakeoverTexture(object takeoverTexture)
        {
            return InvokeSink("update", sink => sink.UpdateTakeoverTexture(takeoverTexture));
        }

        public static bool EndExternalMonitorTakeover()
        {
            return InvokeSink("end", sink => sink.EndTakeover());
        }

        public static bool IsPrimaryMonitorTakeoverActive
        {
            get { return ReadPresentation("isPrimaryMonitorTakeoverActive", c => c.IsPrimaryMonitorTakeoverActive); }
        }

        public static bool IsExternalMonitorTakeoverActive
        {
            get { return ReadPresentation("isExternalMonitorTakeoverActive", c => c.IsExternalMonitorTakeoverActive); }
        }

        public static bool IsFuelSystemEnabled
        {
            get { return ReadPresentation("isFuelSystemEnabled", c => c.IsFuelSystemEnabled); }
        }

        public static void SetQuotaPresentationActive(bool active, int quota)
        {
            // With the scopes coordinator, the quota is stored only while active.
            InvokePresentation("setQuotaPresentationActive", c => c.SetQuotaPresentationActive(active, quota));
        }

        public static void SetPrimaryMonitorTakeoverActive(bool active)
        {
            InvokePresentation("setPrimaryMonitorTakeoverActive", c => c.SetPrimaryMonitorTakeoverActive(active));
        }

        public static string DescribeMonitorRow()
        {
            return Describe("describeMonitorRow", c => c.DescribeMonitorRow());
        }

        public static string DescribeMonitorFaceMap()
        {
            return Describe("describeMonitorFaceMap", c => c.DescribeMonitorFaceMap());
        }

        /// <summary>
        /// Null, empty, missing and failing answers all become "unavailable", so a caller cannot
        /// tell them apart. The scopes coordinator returns empty for an unset describer, which also
        /// ends up as "unavailable".
        /// </summary>
        static string Describe(string key, Func<IShipPresentationCoordinator, string> read)
        {
            IShipPresentationCoordinator coordinator;
            if (!ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.presentation", out coordinator))
                return "unavailable";

            try
            {
                string text = read(coordinator);
                return string.IsNullOrEmpty(text) ? "unavailable" : text;
            }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce("shipsystems.presentation." + key,
                    "[ShipSystems] Presentation '" + key + "' failed: " + ex.GetType().Name + ": " + ex.Message);
                return "unavailable";
            }
        }

        /// <summary>
        /// A missing coordinator and a throwing read both answer false.
        /// </summary>
        static bool ReadPresentation(string key, Func<IShipPresentationCoordinator, bool> read)
        {
            IShipPresentationCoordinator coordinator;
            if (!ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.presentation", out coordinator))
                return false;

            try { return read(coordinator); }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce("shipsystems.presentation." + key,
                    "[ShipSystems] Presentation '" + key + "' failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// No result reaches the caller, and a missing coordinator is silently skipped.
        /// </summary>
        static void InvokePresentation(string key, Action<IShipPresentationCoordinator> call)
        {
            IShipPresentationCoordinator coordinator;
            if (!ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.presentation", out coordinator))
                return;

            try { call(coordinator); }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce("shipsystems.presentation." + key,
                    "[ShipSystems] Presentation '" + key + "' failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when the sink was found and the call completed without throwing.
        /// </summary>
        static bool InvokeSink(string key, Action<IExternalMonitorTakeoverSink> call)
        {
            IExternalMonitorTakeoverSink sink;
            if (!ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.monitor_takeover", out sink))
                return false;

            try { call(sink); return true; }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce("shipsystems.monitorTakeover." + key,
                    "[ShipSystems] Monitor takeover '" + key + "' failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }
    }
}
