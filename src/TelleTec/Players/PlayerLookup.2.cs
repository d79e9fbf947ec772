/*
 * Finds a player controller in StartOfRound's allPlayerScripts, either by exact client id or by
 * array slot, returning null when the round or the player is missing.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace TelleTec.Players
{
    /// <summary>
    /// Resolving a player to their controller, written down once for every module.
    /// </summary>
    internal static class PlayerLookup
    {
        /// <summary>
        /// The controller whose actualClientId is exactly the given one, or null when
        /// nobody holds it.
        /// </summary>
        internal static PlayerControllerB ByActualClientId(ulong actualClientId)
        {
            // Null when StartOfRound has no instance or no array yet.
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null)
            {
                return null;
            }

            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                // Returns the first match in slot order, skipping null slots.
                if (player != null && player.actualClientId == actualClientId)
                {
                    return player;
                }
            }
            return null;
        }

        /// <summary>
        /// The controller in the given <c>allPlayerScripts</c> slot, or null when the slot
        /// is out of range. A slot is a candidate, not proof of who the player is.
        /// </summary>
        internal static PlayerControllerB BySlot(int slot)
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null || slot < 0 || slot >= players.Length)
            {
                return null;
            }
            // The slot's entry is returned as is, so a null entry comes back as null, with no
            // check of who holds the slot.
            return players[slot];
        }
    }
}
