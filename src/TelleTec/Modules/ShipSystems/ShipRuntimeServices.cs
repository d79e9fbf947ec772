/*
 * Holds the ship's runtime presentation state and two broadcast signals. ShipStatusSignals
 * delivers power-visual and status-dirty notifications to each subscriber in turn. It catches and
 * logs each subscriber's exception so the rest still run. ShipPresentationScopes keeps the
 * takeover and quota scope flags under one lock, changes them only on a real transition, and fires
 * its events after leaving the lock. RegisterCapabilities publishes two private adapters into the
 * capability registry, and through them ShipSystemsServices' forwarding calls reach
 * SetExternalTakeover, SetPrimaryTakeover, SetQuotaPresentation and the scope getters. Probe and
 * describer delegates are set by other modules through settable properties and are read with
 * faults turned into false or an empty string.
 */
using System;

namespace TelleTec.Modules.ShipSystems
{
    /// <summary>
    /// Neutral event seams for the ship systems. Publishers raise the signals; extension
    /// modules subscribe without referencing any single implementation.
    ///
    /// FAILURE MODEL. A throwing subscriber is caught and reported once per signal key.
    /// Its siblings still run.
    /// </summary>
    public static class ShipStatusSignals
    {
        /// <summary>
        /// Fired with the power-visual state observed now. Subscribers should be idempotent,
        /// since the state may be published repeatedly.
        /// </summary>
        public static event Action<bool> PowerVisualChanged;

        /// <summary>
        /// Fired when any state the status display paints might have changed. DIRTY, not
        /// COMPLETE: subscribers repaint the whole display.
        /// </summary>
        public static event Action StatusDisplayDirty;

        /// <summary>Publishes a power-visual state. Delivers to every subscriber, isolating failures.</summary>
        public static void PublishPowerVisual(bool powered)
        {
            // Copying the event to a local first means a subscriber removed by another thread
            // after the null check cannot turn this into a null call, and the invocation list
            // taken below is fixed for this delivery round.
            var handlers = PowerVisualChanged;
            if (handlers == null)
            {
                return;
            }

            // Each delegate is invoked separately instead of raising the multicast event once, so
            // one subscriber can throw without stopping the ones after it; a single multicast call
            // would stop at the first exception.
            foreach (var subscriber in handlers.GetInvocationList())
            {
                try
                {
                    ((Action<bool>)subscriber)(powered);
                }
                catch (Exception ex)
                {
                    // Every failing subscriber of this signal shares this one key, so a fault is
                    // reported under it whichever subscriber threw.
                    ModuleDiagnostics.WarnOnce(
                        "shipsystems.signals.powerVisual",
                        "[ShipSystems] Power visual subscriber failed: "
                            + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        public static void PublishStatusDisplayDirty()
        {
            // Same snapshot-and-iterate pattern as PublishPowerVisual, with its own warning key so
            // faults here are reported apart from power-visual faults.
            var handlers = StatusDisplayDirty;
            if (handlers == null)
            {
                return;
            }

            foreach (var subscriber in handlers.GetInvocationList())
            {
                try
                {
                    ((Action)subscriber)();
                }
                catch (Exception ex)
                {
                    ModuleDiagnostics.WarnOnce(
                        "shipsystems.signals.statusDirty",
                        "[ShipSystems] Status display subscriber failed: "
                            + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>Test-only: drops every subscription.</summary>
        public static void ResetForTests()
        {
            // Assigning null from inside the declaring class removes every subscriber at once;
            // outside code can only add or remove its own handler.
            PowerVisualChanged = null;
            StatusDisplayDirty = null;
        }
    }

    /// <summary>
    /// Published liveness of the runtime presentation scopes the Core owns: the external
    /// monitor takeover, the primary monitor takeover and the quota presentation. Extension
    /// modules ask the current state when their own event arrives.
    /// </summary>
    public static partial class ShipPresentationScopes
    {
        /// <summary>
        /// Gate guards every scope field below; setters compare and store under it, then release it
        /// before raising events, so no subscriber runs while it is held.
        /// </summary>
        private static readonly object Gate = new object();
        private static bool _externalTakeoverActive;
        /// <summary>
        /// Held as object so the Core needs no texture type; it is null whenever the external scope
        /// is inactive.
        /// </summary>
        private static object _externalTakeoverTexture;
        private static bool _primaryTakeoverActive;

        // The quota-presentation scope. Like the takeover scopes above it is runtime state only.
        private static bool _quotaPresentationActive;
        /// <summary>
        /// Nonzero only while the quota scope is active; SetQuotaPresentation writes zero on close.
        /// </summary>
        private static int _quotaPresentationQuota;

        /// <summary>
        /// Listed arguments, in order: whether the EXTERNAL scope is active, and the texture it
        /// is painting (null while inactive). No extension may treat this event as its only way
        /// to learn the current state: consult <see cref="ExternalTakeoverActive"/> and
        /// <see cref="ExternalTakeoverTexture"/> as well.
        /// The texture is neutral material - the Core reads no property of it.
        /// </summary>
        public static event Action<bool, object> ExternalTakeoverChanged;
        /// <summary>
        /// Raised only by UpdateExternalTakeoverTexture, with the new texture; a texture swap made
        /// through SetExternalTakeover raises ExternalTakeoverChanged instead.
        /// </summary>
        public static event Action<object> ExternalTakeoverTextureChanged;

        /// <summary>Listed argument: the new active state of the scope.</summary>
        public static event Action<bool> PrimaryTakeoverChanged;

        /// <summary>
        /// Listed argument: whether the quota-presentation scope is active.
        /// </summary>
        public static event Action<bool> QuotaPresentationChanged;

        /// <summary>
        /// Each getter takes Gate, so it returns the last value a setter stored under the same
        /// lock.
        /// </summary>
        public static bool ExternalTakeoverActive { get { lock (Gate) return _externalTakeoverActive; } }
        public static object ExternalTakeoverTexture { get { lock (Gate) return _externalTakeoverTexture; } }
        public static bool PrimaryTakeoverActive { get { lock (Gate) return _primaryTakeoverActive; } }

        /// <summary>
        /// Whether the quota presentation of the primary monitor is active. Runtime-only.
        /// </summary>
        public static bool QuotaPresentationActive { get { lock (Gate) return _quotaPresentationActive; } }

        /// <summary>The quota of the active quota-presentation scope, or zero when inactive.</summary>
        public static int QuotaPresentationQuota { get { lock (Gate) return _quotaPresentationQuota; } }

        /// <summary>
        /// Answers whether the fuel subsystem is enabled. Null while no publisher is installed.
        /// </summary>
        public static Func<bool> FuelSystemEnabledProbe { get; set; }

        /// <summary>
        /// Describes the row the primary monitor is painting right now. Null while no publisher
        /// is installed.
        /// </summary>
        public static Func<string> MonitorRowDescriber { get; set; }

        /// <summary>
        /// Describes how the monitor faces resolve to images. Null while no publisher is
        /// installed. Kept separate from <see cref="MonitorRowDescriber"/> because it answers a
        /// different question.
        /// </summary>
        public static Func<string> MonitorFaceMapDescriber { get; set; }

        /// <summary>
        /// Arms or clears a face debug paint. Returns false while no hook is installed or the
        /// hook fails.
        /// </summary>
        public static Func<bool, bool> MonitorFaceDebugPaintHook { get; set; }

        public static bool TrySetMonitorFaceDebugPaint(bool enabled)
        {
            // Reading the property once into a local means the hook cannot be swapped to null
            // between the check and the call; any result the hook gives is passed through
            // unchanged.
            var hook = MonitorFaceDebugPaintHook;
            if (hook == null)
            {
                return false;
            }

            try
            {
                return hook(enabled);
            }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce(
                    "shipsystems.scopes.monitorFaceDebugPaint",
                    "[ShipSystems] Face debug paint hook failed: "
                        + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Opens or closes a complete-screen takeover of the display surface. While on, the
        /// external texture is the scope's texture; while off, the texture is cleared.
        /// </summary>
        public static void SetExternalTakeover(bool active, object takeoverTexture)
        {
            lock (Gate)
            {
                // A state transition fires, and so does reopening an active scope with a different
                // texture. Example: open with A fires (true, A); open with A again is dropped;
                // open with B stores B and fires (true, B); close fires (false, null); a second
                // close is dropped.
                if (_externalTakeoverActive == active)
                {
                    // Repeated close, or a repeated identical open: no event.
                    if (!active || _externalTakeoverTexture == takeoverTexture)
                    {
                        return;
                    }
                }

                _externalTakeoverActive = active;
                // Closing always discards the texture, whatever was passed, so
                // ExternalTakeoverTexture reads null while inactive.
                _externalTakeoverTexture = active ? takeoverTexture : null;
            }

            // The arguments come from this call's own parameters rather than the fields, so
            // listeners get exactly the state this call stored even if another thread changes it
            // after the lock is released.
            RaiseSafely(
                "externalTakeoverChanged",
                ExternalTakeoverChanged,
                handler => handler(active, active ? takeoverTexture : null));
        }

        /// <summary>
        /// Replaces the texture an ALREADY ACTIVE scope paints without closing it.
        /// No-op while no scope is active, for a null texture, or for the same texture.
        /// </summary>
        public static void UpdateExternalTakeoverTexture(object takeoverTexture)
        {
            lock (Gate)
            {
                // A null texture is refused here, so an active scope never loses its texture
                // without closing; clearing goes through SetExternalTakeover with active false.
                if (!_externalTakeoverActive || takeoverTexture == null || _externalTakeoverTexture == takeoverTexture)
                {
                    return;
                }

                _externalTakeoverTexture = takeoverTexture;
            }

            RaiseSafely(
                "externalTakeoverTextureChanged",
                ExternalTakeoverTextureChanged,
                handler => handler(takeoverTexture));
        }

        public static void SetPrimaryTakeover(bool active)
        {
            lock (Gate)
            {
                // Only real transitions fire PrimaryTakeoverChanged; repeated sets of the same
                // value are silent.
                if (_primaryTakeoverActive == active)
                {
                    return;
                }

                _primaryTakeoverActive = active;
            }

            RaiseSafely("primaryTakeoverChanged", PrimaryTakeoverChanged, handler => handler(active));
        }

        /// <summary>
        /// Registers the scope capabilities at core startup. Repeated calls are ignored.
        /// </summary>
        public static void RegisterCapabilities()
        {
            lock (Gate)
            {
                // The flag is set under Gate but the registrations run after the lock is released,
                // so a concurrent second call returns at once rather than registering twice.
                if (_capabilitiesRegistered)
                {
                    return;
                }

                _capabilitiesRegistered = true;
            }

            // Both adapters go under the keys ShipSystemsServices resolves, so its Begin, Update
            // and EndExternalMonitorTakeover and its presentation calls land in this class's
            // setters and getters.
            ModuleCapabilityRegistry.Register("zenririx.shipsystems.monitor_takeover", new ScopeTakeoverSink());
            ModuleCapabilityRegistry.Register("zenririx.shipsystems.presentation", new ScopePresentationCoordinator());
        }

        private static bool _capabilitiesRegistered;

        /// <summary>
        /// Test isolation only: clears scopes, subscriptions, probes and the registration flag.
        /// </summary>
        public static void ResetForTests()
        {
            // Scope fields are cleared under Gate; events and delegate properties are cleared
            // after it, since Gate does not guard them.
            lock (Gate)
            {
                _externalTakeoverActive = false;
                _externalTakeoverTexture = null;
                _primaryTakeoverActive = false;
                _quotaPresentationActive = false;
                _quotaPresentationQuota = 0;
                _capabilitiesRegistered = false;
            }

            ExternalTakeoverChanged = null;
            ExternalTakeoverTextureChanged = null;
            PrimaryTakeoverChanged = null;
            QuotaPresentationChanged = null;
            FuelSystemEnabledProbe = null;
            MonitorRowDescriber = null;
            MonitorFaceMapDescriber = null;
            MonitorFaceDebugPaintHook = null;
        }

        /// <summary>
        /// Used by the coordinator's probe-backed reads: an absent probe and a throwing probe both
        /// answer false, and the fault is logged under a key built from the probe name.
        /// </summary>
        private static bool ReadProbe(string key, Func<bool> probe)
        {
            if (probe == null)
            {
                return false;
            }

            try
            {
                return probe();
            }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce(
                    "shipsystems.scopes." + key,
                    "[ShipSystems] Presentation probe '" + key + "' failed: "
                        + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Normalises a describer's answer to a non-null string: absent, null-returning and
        /// throwing describers all give empty, which ShipSystemsServices.Describe then reports as
        /// unavailable.
        /// </summary>
        private static string ReadDescriber(string key, Func<string> describe)
        {
            if (describe == null)
            {
                return string.Empty;
            }

            try
            {
                return describe() ?? string.Empty;
            }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce(
                    "shipsystems.scopes." + key,
                    "[ShipSystems] Presentation describer '" + key + "' failed: "
                        + ex.GetType().Name + ": " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Adapter published as the monitor-takeover capability: BeginTakeover opens the external
        /// scope with the texture, UpdateTakeoverTexture swaps it only while the scope is open, and
        /// EndTakeover closes it and clears the texture.
        /// </summary>
        private sealed class ScopeTakeoverSink : IExternalMonitorTakeoverSink
        {
            public void BeginTakeover(object takeoverTexture)
            {
                ShipPresentationScopes.SetExternalTakeover(true, takeoverTexture);
            }

            public void UpdateTakeoverTexture(object takeoverTexture)
            {
                ShipPresentationScopes.UpdateExternalTakeoverTexture(takeoverTexture);
            }

            public void EndTakeover()
            {
                ShipPresentationScopes.SetExternalTakeover(false, null);
            }
        }

        /// <summary>
        /// Adapter published as the presentation capability; every member reads or writes the
        /// static scope state, so all callers share one state.
        /// </summary>
        private sealed class ScopePresentationCoordinator : IShipPresentationCoordinator
        {
            public bool IsPrimaryMonitorTakeoverActive => ShipPresentationScopes.PrimaryTakeoverActive;
            public bool IsExternalMonitorTakeoverActive => ShipPresentationScopes.ExternalTakeoverActive;
            /// <summary>
            /// Unlike the takeover flags, this answer comes from an installed probe, so it reads
            /// false until some module sets FuelSystemEnabledProbe.
            /// </summary>
            public bool IsFuelSystemEnabled =>
                ShipPresentationScopes.ReadProbe("fuelSystemEnabledProbe", ShipPresentationScopes.FuelSystemEnabledProbe);
            public void SetQuotaPresentationActive(bool active, int quota) => ShipPresentationScopes.SetQuotaPresentation(active, quota);
            public void SetPrimaryMonitorTakeoverActive(bool active) => ShipPresentationScopes.SetPrimaryTakeover(active);
            public string DescribeMonitorRow() => ShipPresentationScopes.ReadDescriber("monitorRowDescriber", ShipPresentationScopes.MonitorRowDescriber);
            public string DescribeMonitorFaceMap() => ShipPresentationScopes.ReadDescriber("monitorFaceMapDescriber", ShipPresentationScopes.MonitorFaceMapDescriber);
        }

        /// <summary>
        /// Records whether the quota-presentation scope is active and fires
        /// <see cref="QuotaPresentationChanged"/> on a change.
        /// </summary>
        public static void SetQuotaPresentation(bool active, int quota)
        {
            lock (Gate)
            {
                // A change of the active flag, or of the quota while active, is stored and
                // announced; the quota is zeroed when the scope closes. Example: (true, 5) stores 5
                // and fires true; a later (false, 9) stores 0 and fires false. The event carries only
                // the flag, so listeners read QuotaPresentationQuota for the number.
                if (_quotaPresentationActive == active && (!active || _quotaPresentationQuota == quota))
                {
                    return;
                }

                _quotaPresentationActive = active;
                _quotaPresentationQuota = active ? quota : 0;
            }

            RaiseSafely(
                "quotaPresentationChanged",
                QuotaPresentationChanged,
                handler => handler(active));
        }

        /// <summary>
        /// Invokes each subscriber separately, so one that throws does not stop the ones after it;
        /// a fault is reported once per event name.
        /// </summary>
        private static void RaiseSafely<THandler>(string eventName, THandler handlers, Action<THandler> invoke)
            where THandler : Delegate
        {
            if (handlers == null)
            {
                return;
            }

            foreach (var subscriber in handlers.GetInvocationList())
            {
                try
                {
                    invoke((THandler)subscriber);
                }
                catch (Exception ex)
                {
                    ModuleDiagnostics.WarnOnce(
                        "shipsystems.presentation." + eventName,
                        "[ShipSystems] " + eventName + " subscriber failed: "
                            + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }
    }
}
