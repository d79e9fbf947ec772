/*
 * Hooks the game's level-up, round-end, disconnect and end-of-game methods with Harmony so the
 * round-end report can record the XP entry, fines and wipe stamps, and clear them again. Patches
 * are installed in three groups, each inside its own try, so a missing member or failure in one
 * group leaves the others working. Leaving the ship, resetting it and disconnecting all clear the
 * fines, XP entry and card, and the last two also clear the ghost HUD registry.
 * SetPlayerLevelSmoothly records an XP entry with its gain and bumps a counter, and the
 * SetPlayerLevel prefix and postfix compare that counter to add a zero-gain entry only when no
 * smooth capture happened during the call. Warnings are logged once per fault category.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine.UI;
using TelleTec;

namespace TelviVia.Experience.UITheme
{
    internal static class HudRoundEndRankPatches
    {
        private const string LogPrefix = "[RoundEndRank]";

        /// <summary>
        /// Non-null once Install has run, which makes later Install calls return at once.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// These three flags are set on the first fault of their category and never cleared, so
        /// each category logs at most one warning per process.
        /// </summary>
        private static bool _faultReported;
        private static bool _cardFaultReported;
        private static bool _stampFaultReported;
        /// <summary>
        /// Counts SetPlayerLevelSmoothly captures; SetPlayerLevel snapshots it to tell whether a
        /// smooth capture happened while it ran.
        /// </summary>
        private static int _captures;

        internal static void Install()
        {
            if (_harmony != null) return;
            _harmony = new Harmony("com.zenririx.core.roundendrank");
            InstallRankCapture();
            InstallStamps();
            InstallFinesCapture();
        }

        private static void InstallRankCapture()
        {
            try
            {
                // Looks up the exact overload taking three bools; GetMethod returns null when it
                // is absent, which the missing-member check below reports.
                MethodInfo setPlayerLevel = typeof(HUDManager).GetMethod(
                    "SetPlayerLevel",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new Type[] { typeof(bool), typeof(bool), typeof(bool) },
                    null);
                MethodInfo setPlayerLevelSmoothly = AccessTools.Method(
                    typeof(HUDManager), "SetPlayerLevelSmoothly", new Type[] { typeof(int) });
                MethodInfo shipLeave = typeof(StartOfRound).GetMethod(
                    "ShipLeave",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);
                MethodInfo resetShip = typeof(StartOfRound).GetMethod(
                    "ResetShip",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);
                MethodInfo disconnect = typeof(GameNetworkManager).GetMethod(
                    "Disconnect",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);

                // If any member is missing, none of this group's patches are applied, so the reset
                // hooks and the capture hooks are never installed partially.
                string missing = null;
                if (setPlayerLevel == null) missing = AddMissing(missing, "HUDManager.SetPlayerLevel(bool, bool, bool)");
                if (setPlayerLevelSmoothly == null) missing = AddMissing(missing, "HUDManager.SetPlayerLevelSmoothly(int)");
                if (shipLeave == null) missing = AddMissing(missing, "StartOfRound.ShipLeave()");
                if (resetShip == null) missing = AddMissing(missing, "StartOfRound.ResetShip()");
                if (disconnect == null) missing = AddMissing(missing, "GameNetworkManager.Disconnect()");
                if (missing != null)
                {
                    CorePlugin.Log?.LogWarning($"{LogPrefix} Vanilla members not found ({missing}); the round-end rank detail shows only what a provider publishes.");
                    return;
                }
                // Harmony runs higher priorities first, so on ShipLeave this 800 prefix clears the
                // entry before the stamps prefix at 400 runs.
                _harmony.Patch(shipLeave, prefix: Method(nameof(ResetEntryPrefix), 800));
                _harmony.Patch(resetShip, postfix: Method(nameof(ResetShipPostfix), 400));
                _harmony.Patch(disconnect, prefix: Method(nameof(DisconnectPrefix), 800));
                _harmony.Patch(setPlayerLevelSmoothly, prefix: Method(nameof(SetPlayerLevelSmoothlyPrefix), 400));
                // The prefix and postfix share the __state value that Harmony carries from one to
                // the other within a single call.
                _harmony.Patch(setPlayerLevel, prefix: Method(nameof(SetPlayerLevelPrefix), 800),
                    postfix: Method(nameof(SetPlayerLevelPostfix), 800));
                CorePlugin.Log?.LogInfo($"{LogPrefix} Round-end rank capture active.");
            }
            catch (Exception ex)
            {
                CorePlugin.Log?.LogWarning($"{LogPrefix} Round-end rank capture could not be installed ({ex.GetType().Name}: {ex.Message}); the round-end rank detail shows only what a provider publishes.");
            }
        }

        private static void InstallStamps()
        {
            try
            {
                // These lookups are repeated here so the stamps can still install when the rank
                // group bailed out.
                MethodInfo shipLeave = AccessTools.Method(typeof(StartOfRound), "ShipLeave", Type.EmptyTypes);
                MethodInfo resetShip = AccessTools.Method(typeof(StartOfRound), "ResetShip", Type.EmptyTypes);
                MethodInfo fillEndGameStats = AccessTools.Method(typeof(HUDManager), "FillEndGameStats");
                string missing = null;
                if (shipLeave == null) missing = AddMissing(missing, "StartOfRound.ShipLeave()");
                if (resetShip == null) missing = AddMissing(missing, "StartOfRound.ResetShip()");
                if (fillEndGameStats == null) missing = AddMissing(missing, "HUDManager.FillEndGameStats");
                if (missing != null)
                {
                    CorePlugin.Log?.LogWarning($"{LogPrefix} Vanilla members not found ({missing}); vanilla draws the end-of-round wipe stamps under every theme.");
                    return;
                }

                // EndStamps is hooked twice, once as the ShipLeave prefix and once as the
                // ResetShip postfix; a second run finds nothing cut and restores nothing.
                _harmony.Patch(shipLeave, prefix: Method(nameof(EndStamps), 400));
                _harmony.Patch(resetShip, postfix: Method(nameof(EndStamps), 400));
                // Priority 0 places this postfix after postfixes that have a higher priority.
                _harmony.Patch(fillEndGameStats, postfix: Method(nameof(FillEndGameStatsPostfix), 0));
                // Theme and ownership events are subscribed only after the patches succeed, so
                // they only reapply cuts made by this hook.
                HudRoundEndStamps.Subscribe();
            }
            catch (Exception ex)
            {
                CorePlugin.Log?.LogWarning($"{LogPrefix} End-of-round wipe stamps could not be installed ({ex.GetType().Name}: {ex.Message}); vanilla draws them under every theme.");
            }
        }

        private static void InstallFinesCapture()
        {
            try
            {
                // The overload is not pinned, and a null result is still checked before patching.
                MethodInfo endOfGame = AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.EndOfGameClientRpc));
                if (endOfGame == null)
                {
                    CorePlugin.Log?.LogWarning($"{LogPrefix} Vanilla member not found (StartOfRound.EndOfGameClientRpc); the report's fines row shows no recovered bodies.");
                    return;
                }
                _harmony.Patch(endOfGame, prefix: Method(nameof(EndOfGameClientRpcPrefix), 400));
            }
            catch (Exception ex)
            {
                CorePlugin.Log?.LogWarning($"{LogPrefix} The report's fines facts could not be installed ({ex.GetType().Name}: {ex.Message}); the fines row shows no recovered bodies.");
            }
        }

        /// <summary>
        /// Builds a HarmonyMethod for a private static method of this class looked up by name.
        /// </summary>
        private static HarmonyMethod Method(string name, int priority)
        {
            return new HarmonyMethod(AccessTools.Method(typeof(HudRoundEndRankPatches), name))
            {
                priority = priority,
            };
        }

        /// <summary>
        /// Joins missing member names, for example null plus "A" gives "A" and "A" plus "B" gives
        /// "A, B".
        /// </summary>
        private static string AddMissing(string list, string member)
        {
            return list == null ? member : list + ", " + member;
        }

        private static void ResetEntryPrefix()
        {
            ResetEntry();
        }

        private static void ResetShipPostfix()
        {
            ResetEntry();
            ClearGhostHud();
        }

        private static void DisconnectPrefix()
        {
            ResetEntry();
            ClearGhostHud();
        }

        /// <summary>
        /// Any exception from clearing the registry is swallowed without a log.
        /// </summary>
        private static void ClearGhostHud()
        {
            try
            {
                GhostHudRegistry.Clear();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fines are reset first and outside the try blocks; the rank and card steps each have
        /// their own try, so a fault in one still lets the other run.
        /// </summary>
        private static void ResetEntry()
        {
            HudRoundEndFines.Reset();
            try
            {
                HudRoundEndRank.ResetEntry();
            }
            catch (Exception ex)
            {
                ReportFault("Clearing the XP entry", ex);
            }

            try
            {
                HudRoundEndCard.EndRound();
            }
            catch (Exception ex)
            {
                ReportCardFault(ex);
            }
        }

        private static void EndStamps()
        {
            try
            {
                HudRoundEndStamps.EndRound();
            }
            catch (Exception ex)
            {
                ReportStampFault("Restoring vanilla's all-dead picture", ex);
            }
        }

        private static void EndOfGameClientRpcPrefix(int bodiesInsured)
        {
            HudRoundEndFines.Capture(bodiesInsured);
        }

        private static void FillEndGameStatsPostfix(HUDManager __instance)
        {
            try
            {
                HudRoundEndStamps.OnReportFilled(__instance);
            }
            catch (Exception ex)
            {
                ReportStampFault("Applying the wipe stamps", ex);
            }
        }

        /// <summary>
        /// Harmony binds XPGain by matching the original method's parameter name. The counter is
        /// bumped before Capture, so even a failed capture stops the postfix from adding a no-XP
        /// entry.
        /// </summary>
        private static void SetPlayerLevelSmoothlyPrefix(HUDManager __instance, int XPGain)
        {
            try
            {
                _captures++;
                HudRoundEndVanillaRankCapture.Capture(__instance, XPGain);
            }
            catch (Exception ex)
            {
                ReportFault("Recording the XP entry", ex);
            }
        }

        /// <summary>
        /// __state starts at 0 so the out parameter is assigned even if reading the counter throws.
        /// </summary>
        private static void SetPlayerLevelPrefix(out int __state)
        {
            __state = 0;
            try
            {
                __state = _captures;
            }
            catch (Exception ex)
            {
                ReportFault("Starting the level-up", ex);
            }
        }

        /// <summary>
        /// __runOriginal is false when another prefix skipped the original. A counter of 3 that is
        /// still 3 here gets a zero-gain entry, but if it moved to 4 during the call it gets none.
        /// </summary>
        private static void SetPlayerLevelPostfix(HUDManager __instance, bool __runOriginal, int __state)
        {
            try
            {
                if (__runOriginal && _captures == __state)
                {
                    HudRoundEndVanillaRankCapture.Capture(__instance, 0);
                }
            }
            catch (Exception ex)
            {
                ReportFault("Recording the no-XP entry", ex);
            }
        }

        /// <summary>
        /// Only the first rank fault is logged; later ones are dropped silently.
        /// </summary>
        private static void ReportFault(string action, Exception e)
        {
            if (_faultReported) return;
            _faultReported = true;
            CorePlugin.Log?.LogWarning($"{LogPrefix} {action} failed; vanilla's level-up continues. {e}");
        }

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
