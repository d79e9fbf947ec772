/*
 * Harmony postfix on StartOfRound.ResetShip that bumps TerminalCreditPurse's reset counter after
 * the original method runs. The purse's next SessionGeneration read then sees a new generation.
 */
using HarmonyLib;
using TelleTec.Modules.Quota;

namespace TelleTec.Runtime.Quota
{
    /// <summary>
    /// Advances <see cref="TerminalCreditPurse"/>'s session generation when the ship
    /// resets, so a fired crew's next run is treated as a new session rather than
    /// skipped for credit milestones they already passed once.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ResetShip))]
    internal static class TerminalCreditPurseRunResetPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            TerminalCreditPurse.NoteRunReset();
        }
    }
}
