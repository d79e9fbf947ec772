/*
 * Static forwarding layer that other modules call instead of referencing the ship implementations.
 * Every member resolves a capability from ModuleCapabilityRegistry on each call, so results follow
 * whatever is registered at that moment. Each call is wrapped so that an exception is logged once
 * under a per-operation key and turned into a fixed fallback answer. Power reads fall back to
 * false and online status to true, sabotage reads to a per-call default, takeover calls to false,
 * and presentation descriptions to the text unavailable. The takeover and presentation paths end
 * in ShipPresentationScopes' adapters when those are the registered capabilities.
 */
using System;

namespace TelleTec.Modules.ShipSystems
{
    /// <summary>
    /// Ship power-recovery state and ship presentation controls, for extension modules that
    /// gate their own behaviour on the ship systems, reached through the capability registry
    /// rather than a compile-time reference.
    ///
    /// EVERY power read answers false while the service is absent.
    /// <see cref="IsShipPowerOnline"/> alone inverts: absent service means the ship is powered.
    /// </summary>
    public static class ShipSystemsServices
    {
        /// <summary>
        /// Answers only whether the power capability is registered right now; it never calls the
        /// provider, so it stays true even when provider reads throw.
        /// </summary>
        public static bool HasPowerStatus =>
            ModuleCapabilityRegistry.IsAvailable("zenririx.shipsystems.power");

        /// <summary>
        /// Like the other ReadPower-backed flags, this falls back to false both when no provider is
        /// registered and when the provider throws.
        /// </summary>
        public static bool IsRestoreObjectiveActive =>
            ReadPower("isRestoreObjectiveActive", provider => provider.IsRestoreObjectiveActive);

        public static bool IsBatteryBroken =>
            ReadPower("isBatteryBroken", provider => provider.IsBatteryBroken);

        public static bool IsShipPowerOnline
        {
            get
            {
                // Resolved directly instead of through ReadPower because its fallback is the
                // opposite one: both the absent path and the faulting path answer true, so code
                // gating on this sees a powered ship.
                if (!ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.power", out IShipPowerStatusProvider provider))
                {
                    // No power runtime installed: the ship is powered.
                    return true;
                }

                try
                {
                    return provider.IsShipPowerOnline;
                }
                catch (Exception ex)
                {
                    ModuleDiagnostics.WarnOnce(
                        "shipsystems.isShipPowerOnline",
                        "[ShipSystems] Power status 'isShipPowerOnline' failed: "
                            + ex.GetType().Name + ": " + ex.Message);
                    return true;
                }
            }
        }

        public static bool IsRestoreRecoveryActionableInOrbit =>
            ReadPower("isRestoreRecoveryActionableInOrbit", provider => provider.IsRestoreRecoveryActionableInOrbit);

        public static bool IsAnyPlayerHoldingRestoreItem =>
            ReadPower("isAnyPlayerHoldingRestoreItem", provider => provider.IsAnyPlayerHoldingRestoreItem);

        /// <summary>The restore objective text, or empty while the service is absent.</summary>
        public static string RestoreRecoveryObjectiveText
        {
            get
            {
                if (!ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.power", out IShipPowerStatusProvider provider))
                {
                    return string.Empty;
                }

                try
                {
                    // A null text from the provider is also normalised to empty, so callers never
                    // receive null.
                    return provider.RestoreRecoveryObjectiveText ?? string.Empty;
                }
                catch (Exception ex)
                {
                    ModuleDiagnostics.WarnOnce(
                        "shipsystems.restoreRecoveryObjectiveText",
                        "[ShipSystems] Power status text failed: "
                            + ex.GetType().Name + ": " + ex.Message);
                    return string.Empty;
                }
            }
        }

        /// <summary>One capability resolution → one boolean read. Faults never propagate; the
        /// fault is reported once per key and false is returned.</summary>
        private static bool ReadPower(string key, Func<IShipPowerStatusProvider, bool> read)
        {
            // The capability is looked up on every read rather than cached, so installing or
            // removing the provider takes effect on the next call.
            if (!ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.power", out IShipPowerStatusProvider provider))
            {
                return false;
            }

            try
            {
                return read(provider);
            }
            catch (Exception ex)
            {
                // The warning key is built from the caller's key, so each flag's faults are
                // reported separately.
                ModuleDiagnostics.WarnOnce(
                    "shipsystems." + key,
                    "[ShipSystems] Power status '" + key + "' failed: "
                        + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Thin forwarding to the battery sabotage coordinator capability:
        /// <see cref="TryForceBatterySabotageTarget"/> requests a forced target,
        /// <see cref="IsBatterySabotageTargetActive"/> reads whether the enemy's target is active.
        /// </summary>
        public static bool TryForceBatterySabotageTarget(object enemy)
        {
            // Both boolean sabotage queries pass false as the fallback, so a null enemy, no
            // coordinator or a fault all mean no forced target and no active target.
            return ReadSabotage(
                "tryForceTarget",
                enemy,
                (coordinator, e) => coordinator.TryForceTarget(e),
                false);
        }

        public static bool IsBatterySabotageTargetActive(object enemy)
        {
            return ReadSabotage(
                "isTargetActive",
                enemy,
                (coordinator, e) => coordinator.IsTargetActive(e),
                false);
        }

        /// <summary>
        /// Reads the position the coordinator wants the enemy walking to. False with zeroed
        /// outputs while no coordinator is installed, the enemy is null, or the call fails.
        /// </summary>
        public static bool TryGetBatterySabotageDestination(
            object enemy,
            out float x,
            out float y,
            out float z)
        {
            // Outputs are zeroed before any check because out parameters must be assigned on every
            // path, and callers see 0, 0, 0 whenever the result is false.
            x = y = z = 0f;
            if (enemy == null || !ModuleCapabilityRegistry.TryGet(
                    "zenririx.shipsystems.battery_sabotage",
                    out IBatterySabotageCoordinator coordinator))
            {
                return false;
            }

            try
            {
                return coordinator.TryGetDestination(enemy, out x, out y, out z);
            }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce(
                    "shipsystems.sabotage.tryGetDestination",
                    "[ShipSystems] Sabotage destination failed: "
                        + ex.GetType().Name + ": " + ex.Message);
                // The coordinator's call could have assigned some outputs before throwing;
                // resetting keeps every false result paired with 0, 0, 0.
                x = y = z = 0f;
                return false;
            }
        }

        /// <summary>
        /// The player the enemy's interrupt targets. Null while no coordinator is installed,
        /// the enemy is null, or the call fails.
        /// </summary>
        public static object TryGetBatterySabotageInterruptTarget(object enemy)
        {
            if (enemy == null || !ModuleCapabilityRegistry.TryGet(
                    "zenririx.shipsystems.battery_sabotage",
                    out IBatterySabotageCoordinator coordinator))
            {
                return null;
            }

            try
            {
                return coordinator.TryGetInterruptTarget(enemy);
            }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce(
                    "shipsystems.sabotage.tryGetInterruptTarget",
                    "[ShipSystems] Sabotage interrupt target failed: "
                        + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Coordinator decision whether the interrupt should be released. An absent
        /// coordinator, a null argument or a faulting call RELEASES.
        /// </summary>
        public static bool ShouldReleaseBatterySabotageInterrupt(object enemy, object player)
        {
            // The fallback here is true, the opposite of the other sabotage reads, so any missing
            // piece ends the interrupt instead of keeping it.
            if (enemy == null || player == null || !ModuleCapabilityRegistry.TryGet(
                    "zenririx.shipsystems.battery_sabotage",
                    out IBatterySabotageCoordinator coordinator))
            {
                return true;
            }

            try
            {
                return coordinator.ShouldReleaseInterrupt(enemy, player);
            }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce(
                    "shipsystems.sabotage.shouldReleaseInterrupt",
                    "[ShipSystems] Sabotage interrupt release failed: "
                        + ex.GetType().Name + ": " + ex.Message + ". Releasing.");
                return true;
            }
        }

        /// <summary>
        /// Clears the coordinator's interrupt bookkeeping for this enemy.
        /// </summary>
        public static void ClearBatterySabotageInterrupt(object enemy)
        {
            // Nothing is reported back: a null enemy or no coordinator skips the call, and a fault
            // is only logged.
            if (enemy == null || !ModuleCapabilityRegistry.TryGet(
                    "zenririx.shipsystems.battery_sabotage",
                    out IBatterySabotageCoordinator coordinator))
            {
                return;
            }

            try
            {
                coordinator.ClearInterrupt(enemy);
            }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce(
                    "shipsystems.sabotage.clearInterrupt",
                    "[ShipSystems] Sabotage interrupt clear failed: "
                        + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>One forwarding surface for boolean sabotage reads: the caller's absent
        /// answer is returned for a null enemy, a missing coordinator, or a fault.</summary>
        private static bool ReadSabotage(
            string key,
            object enemy,
            Func<IBatterySabotageCoordinator, object, bool> read,
            bool absentAnswer)
        {
            // The null check runs before the registry lookup, so a null enemy never reaches the
            // coordinator and the caller's fallback is returned.
            if (enemy == null || !ModuleCapabilityRegistry.TryGet(
                    "zenririx.shipsystems.battery_sabotage",
                    out IBatterySabotageCoordinator coordinator))
            {
                return absentAnswer;
            }

            try
            {
                return read(coordinator, enemy);
            }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce(
                    "shipsystems.sabotage." + key,
                    "[ShipSystems] Sabotage '" + key + "' failed: "
                        + ex.GetType().Name + ": " + ex.Message);
                return absentAnswer;
            }
        }

        /// <summary>Thin forwarding to the external monitor takeover scope API.</summary>
        public static bool BeginExternalMonitorTakeover(object takeoverTexture)
        {
            // True means the registered sink ran without throwing, not that the scope changed;
            // with ShipPresentationScopes' sink, a repeated begin with the same texture still
            // returns true though no event fires.
            return InvokeSink(
                "begin",
                sink => sink.BeginTakeover(takeoverTexture));
        }

        public static bool UpdateExternalMonitorTakeoverTexture(object takeoverTexture)
        {
            // Likewise true even when ShipPresentationScopes' sink ignores the texture because no
            // takeover is open or the texture is null or unchanged.
            return InvokeSink(
                "update",
                sink => sink.UpdateTakeoverTexture(takeoverTexture));
        }

        public static bool EndExternalMonitorTakeover()
        {
            return InvokeSink(
                "end",
                sink => sink.EndTakeover());
        }

        // Thin forwarding to the presentation port.

        public static bool IsPrimaryMonitorTakeoverActive =>
            ReadPresentation("isPrimaryMonitorTakeoverActive", c => c.IsPrimaryMonitorTakeoverActive);

        public static bool IsExternalMonitorTakeoverActive =>
            ReadPresentation("isExternalMonitorTakeoverActive", c => c.IsExternalMonitorTakeoverActive);

        /// <summary>
        /// Through ShipPresentationScopes' coordinator this is the fuel probe's answer, so it is
        /// false both when no coordinator is registered and when no probe is installed.
        /// </summary>
        public static bool IsFuelSystemEnabled =>
            ReadPresentation("isFuelSystemEnabled", c => c.IsFuelSystemEnabled);

        /// <summary>
        /// Setters return nothing: an absent coordinator silently drops the change and a fault is
        /// only logged.
        /// </summary>
        public static void SetQuotaPresentationActive(bool active, int quota)
        {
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
        /// Three cases give the text unavailable: no coordinator, an empty or null description, and
        /// a fault. Example: with ShipPresentationScopes' coordinator and no MonitorRowDescriber
        /// set, ReadDescriber yields empty and this returns unavailable.
        /// </summary>
        private static string Describe(string key, Func<IShipPresentationCoordinator, string> read)
        {
            if (!ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.presentation", out IShipPresentationCoordinator coordinator))
            {
                return "unavailable";
            }

            try
            {
                string value = read(coordinator);
                return string.IsNullOrEmpty(value) ? "unavailable" : value;
            }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce(
                    "shipsystems.presentation." + key,
                    "[ShipSystems] Presentation '" + key + "' failed: "
                        + ex.GetType().Name + ": " + ex.Message);
                return "unavailable";
            }
        }

        /// <summary>
        /// Presentation flags fall back to false, so an absent coordinator reads as no takeover
        /// active and fuel disabled.
        /// </summary>
        private static bool ReadPresentation(string key, Func<IShipPresentationCoordinator, bool> read)
        {
            if (!ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.presentation", out IShipPresentationCoordinator coordinator))
            {
                return false;
            }

            try
            {
                return read(coordinator);
            }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce(
                    "shipsystems.presentation." + key,
                    "[ShipSystems] Presentation '" + key + "' failed: "
                        + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        private static void InvokePresentation(string key, Action<IShipPresentationCoordinator> call)
        {
            if (!ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.presentation", out IShipPresentationCoordinator coordinator))
            {
                return;
            }

            try
            {
                call(coordinator);
            }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce(
                    "shipsystems.presentation." + key,
                    "[ShipSystems] Presentation '" + key + "' failed: "
                        + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// The only forwarding helper that reports success, so takeover callers can tell whether a
        /// sink ran; false covers both a missing sink and a throwing one.
        /// </summary>
        private static bool InvokeSink(string key, Action<IExternalMonitorTakeoverSink> call)
        {
            if (!ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.monitor_takeover", out IExternalMonitorTakeoverSink sink))
            {
                return false;
            }

            try
            {
                call(sink);
                return true;
            }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce(
                    "shipsystems.monitorTakeover." + key,
                    "[ShipSystems] Monitor takeover '" + key + "' failed: "
                        + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }
    }
}
