/*
 * Installs Harmony patches that turn vanilla round moments into calls to RoundEvents.Raise.
 * Install runs once per process and walks the Targets table, applying one patch class per entry.
 * After the loop it logs how many events are live and how many methods were patched. Most patches
 * raise their event unconditionally in a postfix. The disconnect, automatic-leave and saved-values
 * patches first check game state and raise only when it allows. Install has to run before any of
 * these moments can reach subscribers.
 */
using System;
using HarmonyLib;

namespace TelleTec.Lifecycle
{
    /// <summary>
    /// Harmony patches on the vanilla methods that raise each <see cref="RoundEvent"/>.
    /// Every patch class is applied on its own, so one that fails after a game
    /// update only silences its own events.
    /// </summary>
    internal static class RoundEventPatches
    {
        /// <summary>
        /// Doubles as the installed flag; it is assigned before any patch is tried, so even a
        /// partly failed Install counts as done.
        /// </summary>
        private static Harmony _harmony;

        /// <summary>
        /// The Target string and Events array feed only the log text and the live-event count;
        /// which events actually fire is decided inside each patch class. Together the entries list
        /// all nine RoundEvent values once each.
        /// </summary>
        private static readonly (Type PatchType, string Target, RoundEvent[] Events)[] Targets =
        {
            (typeof(DisconnectPatch), "GameNetworkManager.Disconnect",
                new[] { RoundEvent.Disconnecting, RoundEvent.Disconnected }),
            (typeof(ShipLeavePatch), "StartOfRound.ShipLeave",
                new[] { RoundEvent.ShipLeft }),
            (typeof(ShipLeaveAutomaticallyPatch), "StartOfRound.ShipLeaveAutomatically",
                new[] { RoundEvent.ShipLeftAutomatically }),
            (typeof(SetShipReadyToLandPatch), "StartOfRound.SetShipReadyToLand",
                new[] { RoundEvent.ShipReadyToLand }),
            (typeof(StartPatch), "StartOfRound.Start",
                new[] { RoundEvent.SessionStarted }),
            (typeof(ResetShipPatch), "StartOfRound.ResetShip",
                new[] { RoundEvent.RunReset }),
            (typeof(ResetSavedGameValuesPatch), "GameNetworkManager.ResetSavedGameValues",
                new[] { RoundEvent.SavedValuesReset }),
            (typeof(EndOfGamePatch), "StartOfRound.EndOfGame",
                new[] { RoundEvent.EndOfGame })
        };

        internal static void Install()
        {
            if (_harmony != null)
            {
                return;
            }

            // The instance is stored first, so a second call returns at the guard above instead of
            // patching again.
            _harmony = new Harmony("com.zenririx.core.roundevents");
            int patchedMethods = 0;
            int liveEvents = 0;
            foreach ((Type patchType, string target, RoundEvent[] events) in Targets)
            {
                try
                {
                    // Reads the HarmonyPatch attributes on this one class and patches its target;
                    // any exception it throws only skips this entry.
                    _harmony.CreateClassProcessor(patchType).Patch();
                    patchedMethods++;
                    liveEvents += events.Length;
                }
                catch (Exception ex)
                {
                    // The warning names the target, the exception and the events that stay silent,
                    // so a single changed game method can be traced to its missing events.
                    CorePlugin.Log?.LogWarning(
                        "[TelleTec.Lifecycle] Round event patch failed on " + target +
                        " (" + ex.GetType().Name + ": " + ex.Message + "); " +
                        string.Join(", ", events) +
                        " will not fire this session; check the game version.");
                    CorePlugin.Log?.LogDebug(ex);
                }
            }

            // With every patch applied this logs 9 of 9 live (8 of 8 methods); if only the
            // disconnect patch fails it logs 7 of 9 live (7 of 8), because that entry carries two
            // events.
            CorePlugin.Log?.LogInfo(
                "[TelleTec.Lifecycle] Round events: " + liveEvents + " of " +
                Enum.GetValues(typeof(RoundEvent)).Length + " live (" +
                patchedMethods + " of " + Targets.Length + " vanilla methods patched).");
        }

        /// <summary>
        /// Raises <see cref="RoundEvent.Disconnecting"/> before and
        /// <see cref="RoundEvent.Disconnected"/> after the disconnect, only when
        /// the network manager was not already disconnecting and
        /// StartOfRound still exists.
        /// </summary>
        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
        private static class DisconnectPatch
        {
            /// <summary>
            /// Priority.First runs this prefix ahead of other prefixes on Disconnect, so
            /// subscribers see Disconnecting before other code reacts.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(GameNetworkManager __instance, out bool __state)
            {
                // The decision is made once, before the vanilla method runs, and handed to the
                // postfix through __state. Because the postfix never re-checks, Disconnecting and
                // Disconnected fire as a pair or not at all.
                __state = !__instance.isDisconnecting && StartOfRound.Instance != null;
                if (__state)
                {
                    RoundEvents.Raise(RoundEvent.Disconnecting);
                }
            }

            /// <summary>
            /// Priority.Last runs this postfix after other postfixes, so Disconnected comes after
            /// them.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(bool __state)
            {
                if (__state)
                {
                    RoundEvents.Raise(RoundEvent.Disconnected);
                }
            }
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeaveAutomatically))]
        private static class ShipLeaveAutomaticallyPatch
        {
            /// <summary>
            /// The flags are read before the vanilla method runs, so a call made while the ship is
            /// already leaving, or has already left automatically, raises nothing.
            /// </summary>
            private static void Prefix(StartOfRound __instance)
            {
                if (!__instance.shipLeftAutomatically && !__instance.shipIsLeaving)
                {
                    RoundEvents.Raise(RoundEvent.ShipLeftAutomatically);
                }
            }
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
        private static class ShipLeavePatch
        {
            /// <summary>
            /// Each call raises ShipLeft, which also re-arms the EndOfGame latch in
            /// RoundEvents.Raise.
            /// </summary>
            private static void Postfix()
            {
                RoundEvents.Raise(RoundEvent.ShipLeft);
            }
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetShipReadyToLand))]
        private static class SetShipReadyToLandPatch
        {
            private static void Postfix()
            {
                RoundEvents.Raise(RoundEvent.ShipReadyToLand);
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "Start")]
        private static class StartPatch
        {
            private static void Postfix()
            {
                RoundEvents.Raise(RoundEvent.SessionStarted);
            }
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ResetShip))]
        private static class ResetShipPatch
        {
            private static void Postfix()
            {
                RoundEvents.Raise(RoundEvent.RunReset);
            }
        }

        /// <summary>
        /// Raised only on the hosting side.
        /// </summary>
        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ResetSavedGameValues))]
        private static class ResetSavedGameValuesPatch
        {
            private static void Postfix(GameNetworkManager __instance)
            {
                // Clients also run ResetSavedGameValues, but only the host raises the event.
                if (__instance.isHostingGame)
                {
                    RoundEvents.Raise(RoundEvent.SavedValuesReset);
                }
            }
        }

        /// <summary>
        /// The three int parameter types pick this exact EndOfGame overload for Harmony.
        /// </summary>
        [HarmonyPatch(
            typeof(StartOfRound),
            "EndOfGame",
            new Type[] { typeof(int), typeof(int), typeof(int) })]
        private static class EndOfGamePatch
        {
            private static void Postfix()
            {
                // Repeat calls before the next ship leave, landing or session start are dropped by
                // RoundEvents.Raise.
                RoundEvents.Raise(RoundEvent.EndOfGame);
            }
        }
    }
}
