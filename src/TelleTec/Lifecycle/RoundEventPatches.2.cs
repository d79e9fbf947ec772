/*
 * Hooks eight vanilla game methods with Harmony and turns each call into a RoundEvents.Raise for
 * the matching moment. Install walks the Targets table and patches each nested patch class on its
 * own, so one failed target only drops the moments listed beside it. It then logs how many moments
 * and methods went live. Several patches raise unconditionally in a postfix. Others check instance
 * flags first, so no moment is raised for a call already in progress or made by a client that is
 * not hosting.
 */
using System;
using HarmonyLib;

namespace TelleTec.Lifecycle
{
    internal static class RoundEventPatches
    {
        /// <summary>
        /// Non-null once Install has run, and it is the guard that makes Install a one-shot: a
        /// second call neither repatches nor retries targets that failed the first time.
        /// </summary>
        private static Harmony _harmony;

        // Patch vanilla round/session methods so subscribers hear each moment; a failed patch only silences its own moments.
        internal static void Install()
        {
            if (_harmony != null) return;
            _harmony = new Harmony("com.zenririx.core.roundevents");
            int methodsPatched = 0;
            int momentsLive = 0;
            // Each target is patched inside its own try, so an exception, such as one from a
            // missing game method, is caught and logged before the loop moves on to the next
            // target.
            foreach ((Type type, string ownerName, RoundEvent[] moments) in Targets)
            {
                try
                {
                    _harmony.CreateClassProcessor(type).Patch();
                    methodsPatched++;
                    // Counted only after Patch returns, so the summary reflects moments that can
                    // actually fire; Disconnect adds two moments for its one method.
                    momentsLive += moments.Length;
                }
                catch (Exception ex)
                {
                    CorePlugin.Log?.LogWarning($"[TelleTec.Lifecycle] Round event patch failed on " +
                        $"{ownerName} ({ex.GetType().Name}: {ex.Message}); " +
                        $"{string.Join(", ", moments)} will not fire this session; check the game version.");
                    CorePlugin.Log?.LogDebug(ex);
                }
            }
            // The total is every RoundEvent value. With all eight patches working, the line
            // reports the full enum count live and 8 of 8 methods patched; a failed Disconnect
            // patch would lower the first figure by two and the second by one.
            CorePlugin.Log?.LogInfo($"[TelleTec.Lifecycle] Round events: {momentsLive} of {Enum.GetValues(typeof(RoundEvent)).Length} live " +
                $"({methodsPatched} of {Targets.Length} vanilla methods patched).");
        }

        /// <summary>
        /// Each row pairs a nested patch class with an owner name for the warning and the moments
        /// it raises, which feed the live count; Install patches only the types listed here.
        /// </summary>
        private static readonly (Type Type, string Owner, RoundEvent[] Moments)[] Targets =
        {
            (typeof(DisconnectPatch), "GameNetworkManager.Disconnect",
                new[] { RoundEvent.Disconnecting, RoundEvent.Disconnected }),
            (typeof(ShipLeavePatch), "StartOfRound.ShipLeave", new[] { RoundEvent.ShipLeft }),
            (typeof(ShipLeaveAutomaticallyPatch), "StartOfRound.ShipLeaveAutomatically", new[] { RoundEvent.ShipLeftAutomatically }),
            (typeof(SetShipReadyToLandPatch), "StartOfRound.SetShipReadyToLand", new[] { RoundEvent.ShipReadyToLand }),
            (typeof(StartPatch), "StartOfRound.Start", new[] { RoundEvent.SessionStarted }),
            (typeof(ResetShipPatch), "StartOfRound.ResetShip", new[] { RoundEvent.RunReset }),
            (typeof(ResetSavedGameValuesPatch), "GameNetworkManager.ResetSavedGameValues", new[] { RoundEvent.SavedValuesReset }),
            (typeof(EndOfGamePatch), "StartOfRound.EndOfGame", new[] { RoundEvent.EndOfGame })
        };

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
        private static class DisconnectPatch
        {
            /// <summary>
            /// Priority.First runs this prefix ahead of prefixes with lower priority, so
            /// subscribers hear Disconnecting before those run.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(GameNetworkManager __instance, out bool __state)
            {
                // __state carries the decision to the postfix. It is true only when no disconnect
                // is already in progress and a round instance exists, so Disconnected is raised
                // only for a call that also raised Disconnecting. A repeated Disconnect while
                // isDisconnecting is set raises neither moment.
                __state = !__instance.isDisconnecting && StartOfRound.Instance != null;
                if (__state) RoundEvents.Raise(RoundEvent.Disconnecting);
            }

            /// <summary>
            /// Priority.Last places this after postfixes with higher priority, so Disconnected
            /// follows their work.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(bool __state)
            {
                if (__state) RoundEvents.Raise(RoundEvent.Disconnected);
            }
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
        private static class ShipLeavePatch
        {
            /// <summary>
            /// Runs after the original returns and raises ShipLeft on every call without further
            /// checks.
            /// </summary>
            private static void Postfix()
            {
                RoundEvents.Raise(RoundEvent.ShipLeft);
            }
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeaveAutomatically))]
        private static class ShipLeaveAutomaticallyPatch
        {
            private static void Prefix(StartOfRound __instance)
            {
                // A prefix sees the flags as they were on entry; the moment is raised only when
                // the ship is neither already leaving nor marked as having left automatically.
                if (!__instance.shipLeftAutomatically && !__instance.shipIsLeaving)
                    RoundEvents.Raise(RoundEvent.ShipLeftAutomatically);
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

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Start))]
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

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ResetSavedGameValues))]
        private static class ResetSavedGameValuesPatch
        {
            private static void Postfix(GameNetworkManager __instance)
            {
                // Only the hosting side raises SavedValuesReset; a non-hosting caller of the same
                // method stays silent.
                if (__instance.isHostingGame) RoundEvents.Raise(RoundEvent.SavedValuesReset);
            }
        }

        /// <summary>
        /// The three-int argument list pins the patch to the EndOfGame overload with that
        /// signature; RoundEvents.Raise further limits EndOfGame to one delivery per cycle.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndOfGame), new[] { typeof(int), typeof(int), typeof(int) })]
        private static class EndOfGamePatch
        {
            private static void Postfix()
            {
                RoundEvents.Raise(RoundEvent.EndOfGame);
            }
        }
    }
}
