/*
 * Hooks the game's level-up and round-end calls through Harmony for two jobs: recording the local
 * player's XP gain and level move for the rank card, and clearing that entry before the next
 * round. It also crops the all-dead overlay after each report fill. Install creates one Harmony
 * instance and installs two patch groups that do not depend on each other. Each group looks up all
 * of its targets first and patches nothing if any is absent. The SetPlayerLevel prefix and postfix
 * share a capture counter with the SetPlayerLevelSmoothly prefix to tell whether the animated path
 * ran inside one call. Every hook catches its own exceptions and logs at most once per fault flag,
 * so the game's own code carries on.
 */
using System;
using System.Reflection;
using DunGen;
using HarmonyLib;
using UnityEngine.UI;
using TelleTec;

namespace TelviVia.Experience.UITheme
{
    // Captures vanilla's level-up XP entry for the round-end rank card and applies the
    // end-of-round wipe stamps. It does not change vanilla's state. Failures are contained
    // and reported once per surface.
    internal static class HudRoundEndRankPatches
    {
        private const string LogPrefix = "[RoundEndRank]";

        /// <summary>
        /// Set by the first Install and never cleared, so every later Install returns at once, even
        /// when the first one's patches could not be installed.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// Shared by the capture, no-XP and XP-clearing hooks; after the first of these faults is
        /// logged, later ones of any of those kinds are silent.
        /// </summary>
        private static bool _faultReported;
        private static bool _cardFaultReported;
        private static bool _stampFaultReported;
        /// <summary>
        /// Counts entries into SetPlayerLevelSmoothly. Only whether it changes during one
        /// SetPlayerLevel call is read, never its absolute value.
        /// </summary>
        private static int _captures;

        internal static void Install()
        {
            if (_harmony is not null) return;
            _harmony = new Harmony("com.zenririx.core.roundendrank");
            InstallRankCapture();
            InstallStamps();
        }

        private static void InstallRankCapture()
        {
            try
            {
                // Each lookup fixes the exact parameter list, so an overload with other parameters
                // yields null here and stops the whole group rather than binding a different
                // method.
                var setLevel = typeof(HUDManager).GetMethod(
                    "SetPlayerLevel",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null,
                    new[] { typeof(bool), typeof(bool), typeof(bool) },
                    null);
                var animate = AccessTools.Method(typeof(HUDManager), "SetPlayerLevelSmoothly", new[] { typeof(int) });
                var shipLeave = typeof(StartOfRound).GetMethod(
                    "ShipLeave",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null,
                    Type.EmptyTypes,
                    null);
                var resetShip = typeof(StartOfRound).GetMethod(
                    "ResetShip",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null,
                    Type.EmptyTypes,
                    null);
                var disconnect = typeof(GameNetworkManager).GetMethod(
                    "Disconnect",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null,
                    Type.EmptyTypes,
                    null);

                // Collects every absent member into one message; for example, a missing ShipLeave
                // and Disconnect give "StartOfRound.ShipLeave(), GameNetworkManager.Disconnect()".
                // Any entry skips all patching in this group.
                string missing = null;
                if (setLevel is null) missing = AddMissing(missing, "HUDManager.SetPlayerLevel(bool, bool, bool)");
                if (animate is null) missing = AddMissing(missing, "HUDManager.SetPlayerLevelSmoothly(int)");
                if (shipLeave is null) missing = AddMissing(missing, "StartOfRound.ShipLeave()");
                if (resetShip is null) missing = AddMissing(missing, "StartOfRound.ResetShip()");
                if (disconnect is null) missing = AddMissing(missing, "GameNetworkManager.Disconnect()");
                if (missing is not null)
                {
                    CorePlugin.Log?.LogWarning($"[RoundEndRank] Vanilla members not found ({missing}); the round-end rank detail shows only what a provider publishes.");
                    return;
                }

                // Clear the entry when the ship leaves, when it resets and on disconnect, so no
                // entry survives into the next round.
                _harmony.Patch(shipLeave, prefix: Method(nameof(ResetEntryPrefix), 800));
                // ResetShip is cleared after it runs, while ShipLeave and Disconnect are cleared
                // before. On ShipLeave this prefix at priority 800 runs ahead of the stamp prefix
                // at 400 from InstallStamps, because Harmony runs higher priorities first.
                _harmony.Patch(resetShip, postfix: Method(nameof(ResetEntryPostfix), 400));
                _harmony.Patch(disconnect, prefix: Method(nameof(ResetEntryPrefix), 800));

                // The animated level-up receives the real XP gain, so the capture with a nonzero
                // gain happens here.
                _harmony.Patch(
                    animate,
                    prefix: Method(nameof(SetPlayerLevelSmoothlyPrefix), 400));

                // The prefix snapshots the capture counter and the postfix compares against it.
                // This covers level changes that never reach SetPlayerLevelSmoothly.
                _harmony.Patch(
                    setLevel,
                    prefix: Method(nameof(SetPlayerLevelPrefix), 800),
                    postfix: Method(nameof(SetPlayerLevelPostfix), 800));

                CorePlugin.Log?.LogInfo("[RoundEndRank] Round-end rank capture active.");
            }
            catch (Exception e)
            {
                CorePlugin.Log?.LogWarning($"[RoundEndRank] Round-end rank capture could not be installed ({e.GetType().Name}: {e.Message}); the round-end rank detail shows only what a provider publishes.");
            }
        }

        // The wipe stamps are installed independently of the rank capture above, so a failure in
        // one leaves the other working.
        private static void InstallStamps()
        {
            try
            {
                // These lookups go by name through AccessTools. FillEndGameStats is matched by
                // name alone, with no parameter list.
                var shipLeave = AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.ShipLeave), Type.EmptyTypes);
                var resetShip = AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.ResetShip), Type.EmptyTypes);
                var fillEndGameStats = AccessTools.Method(typeof(HUDManager), nameof(HUDManager.FillEndGameStats));

                string missing = null;
                if (shipLeave is null) missing = AddMissing(missing, "StartOfRound.ShipLeave()");
                if (resetShip is null) missing = AddMissing(missing, "StartOfRound.ResetShip()");
                if (fillEndGameStats is null) missing = AddMissing(missing, "HUDManager.FillEndGameStats");
                if (missing is not null)
                {
                    CorePlugin.Log?.LogWarning(
                        $"[RoundEndRank] Vanilla members not found ({missing}); vanilla draws the end-of-round wipe stamps under every theme.");
                    return;
                }

                _harmony.Patch(shipLeave,
                               prefix: Method(nameof(EndStamps), 400));
                _harmony.Patch(resetShip,
                               postfix: Method(nameof(EndStamps), 400));

                // The postfix applies the stamps after every report fill; the subscription
                // reapplies them when the theme or the surface ownership changes.
                _harmony.Patch(fillEndGameStats,
                               postfix: Method(nameof(FillEndGameStatsPostfix), 0));
                // Runs only after all three patches are in place, so theme and ownership events
                // reapply stamps only when the report-fill hook exists too.
                HudRoundEndStamps.Subscribe();
            }
            catch (Exception e)
            {
                CorePlugin.Log?.LogWarning(
                    $"[RoundEndRank] End-of-round wipe stamps could not be installed ({e.GetType().Name}: {e.Message}); vanilla draws them under every theme.");
            }
        }

        /// <summary>
        /// Resolves one of this class's private static hooks by name and wraps it with a Harmony
        /// priority; nameof at each call keeps the names in step with the methods.
        /// </summary>
        private static HarmonyMethod Method(string name, int priority)
            => new HarmonyMethod(AccessTools.Method(typeof(HudRoundEndRankPatches), name)) { priority = priority };

        /// <summary>
        /// Builds the comma-separated list: starting from null, "A" becomes the list, and a
        /// following "B" gives "A, B".
        /// </summary>
        private static string AddMissing(string list, string member)
            => list is null ? member : $"{list}, {member}";

        /// <summary>
        /// Two thin wrappers let the same reset body serve as a prefix and as a postfix; neither
        /// takes Harmony parameters, so one body fits every target.
        /// </summary>
        private static void ResetEntryPrefix() => ResetEntry();
        private static void ResetEntryPostfix() => ResetEntry();

        // Each side is isolated, so a failure clearing the XP entry does not keep the card from
        // ending its round, and the other way round.
        private static void ResetEntry()
        {
            try
            {
                HudRoundEndRank.ResetEntry();
            }
            catch (Exception e)
            {
                ReportFault("Clearing the XP entry", e);
            }

            try
            {
                // Runs even when clearing the XP entry threw, because the first try block has
                // already contained that fault.
                HudRoundEndCard.EndRound();
            }
            catch (Exception e)
            {
                ReportCardFault(e);
            }
        }

        // Stamp failures are contained so they cannot break vanilla's round end.
        private static void EndStamps()
        {
            try
            {
                HudRoundEndStamps.EndRound();
            }
            catch (Exception e)
            {
                ReportStampFault("Restoring vanilla's all-dead picture", e);
            }
        }

        /// <summary>
        /// __instance is the HUDManager whose report was just filled; the stamps read its overlay
        /// and its filled rows.
        /// </summary>
        private static void FillEndGameStatsPostfix(HUDManager __instance)
        {
            try
            {
                HudRoundEndStamps.OnReportFilled(__instance);
            }
            catch (Exception e)
            {
                ReportStampFault("Applying the wipe stamps", e);
            }
        }

        private static void SetPlayerLevelSmoothlyPrefix(HUDManager __instance, int XPGain)
        {
            try
            {
                // The counter moves before Capture runs, so even a failing capture stops the
                // SetPlayerLevel postfix from adding a no-XP entry for the same call.
                _captures++;
                HudRoundEndVanillaRankCapture.Capture(__instance, XPGain);
            }
            catch (Exception e)
            {
                ReportFault("Recording the XP entry", e);
            }
        }

        // When SetPlayerLevel runs without reaching SetPlayerLevelSmoothly, the postfix records
        // a no-XP entry instead.
        private static void SetPlayerLevelPrefix(out int __state)
        {
            // An out parameter must be assigned on every path; this 0 only survives if reading the
            // counter throws.
            __state = 0;
            try
            {
                __state = _captures;
            }
            catch (Exception e)
            {
                ReportFault("Starting the level-up", e);
            }
        }

        private static void SetPlayerLevelPostfix(HUDManager __instance, bool __runOriginal, int __state)
        {
            try
            {
                // Nothing is recorded when another prefix skipped SetPlayerLevel or when the
                // counter moved. For example, if the prefix saw 3 and SetPlayerLevelSmoothly ran,
                // the counter is 4 and this returns; if it is still 3, a zero-gain entry is
                // recorded.
                if (!__runOriginal || _captures != __state) return;
                HudRoundEndVanillaRankCapture.Capture(__instance, 0);
            }
            catch (Exception e)
            {
                ReportFault("Recording the no-XP entry", e);
            }
        }

        /// <summary>
        /// Logs only the first fault, with the full exception text; the message says vanilla
        /// continues because the exception never leaves the hook.
        /// </summary>
        private static void ReportFault(string action, Exception e)
        {
            if (_faultReported) return;
            _faultReported = true;
            CorePlugin.Log?.LogWarning($"{LogPrefix} {action} failed; vanilla's level-up continues. {e}");
        }

        /// <summary>
        /// A separate flag per surface means a card fault is still logged after a capture fault,
        /// and the same holds for stamp faults.
        /// </summary>
        private static void ReportCardFault(Exception e)
        {
            if (_cardFaultReported) return;
            _cardFaultReported = true;
            CorePlugin.Log?.LogWarning($"{LogPrefix} Ending the round-end card's report and XP failed; the cards may stay drawn until their next Show. {e}");
        }

        private static void ReportStampFault(string action, Exception e)
        {
            if (_stampFaultReported) return;
            _stampFaultReported = true;
            CorePlugin.Log?.LogWarning($"{LogPrefix} {action} failed; vanilla's all-dead picture may stay cut until the next report. {e}");
        }
    }
}
