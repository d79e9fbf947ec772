/*
 * Finds a player controller in the round's live player array, either by scanning for a matching
 * actualClientId or by direct index. It returns null when the round, the array or a match is
 * missing.
 */
using GameNetcodeStuff;

namespace TelleTec.Players
{
    /// <summary>
    /// Player-array lookups shared by the modules. No caching: every call re-reads
    /// the live array.
    /// </summary>
    internal static class PlayerLookup
    {
        /// <summary>
        /// The player whose <c>actualClientId</c> is <paramref name="actualClientId"/>.
        /// Null when nobody in the current roster carries that id.
        /// </summary>
        internal static PlayerControllerB ByActualClientId(ulong actualClientId)
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null) return null;
            for (int index = 0; index < players.Length; index++)
            {
                PlayerControllerB player = players[index];
                // Null slots are skipped; if two players shared an id, the lower array index would
                // win.
                if (player != null && player.actualClientId == actualClientId)
                {
                    return player;
                }
            }
            return null;
        }

        internal static PlayerControllerB BySlot(int slot)
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            // Bounds are checked before indexing, so -1 or a slot past the end gives null instead
            // of throwing; an in-range slot can still hold null.
            if (players == null || slot < 0 || slot >= players.Length) return null;
            return players[slot];
        }
    }
}
