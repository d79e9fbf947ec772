/*
 * Gives the host read and write access to the shared Terminal's groupCredits for the quota credits
 * reward. It also exposes a session generation that advances when the network messaging manager
 * changes or when a ship reset has been counted. Writes happen only on a listening server with a
 * spawned terminal. Each write is pushed to clients through SyncGroupCreditsClientRpc and reverted
 * if that call throws. TerminalCreditPurseRunResetPatch feeds the reset counter through
 * NoteRunReset.
 */
using Unity.Netcode;
using UnityEngine;
using TelleTec.Modules.Quota;
using TelleTec.Modules.Net;

namespace TelleTec.Runtime.Quota
{
    /// <summary>
    /// The host's one handle on the shared ship terminal's credits, for Core's internal
    /// quota-credit reward provider; never exported as a general credits API.
    ///
    /// The session generation advances when the network messaging session changes or
    /// the ship resets (<see cref="TerminalCreditPurseRunResetPatch"/>). Host-authoritative
    /// by construction: groupCredits is written on the server and
    /// SyncGroupCreditsClientRpc fans it out.
    /// </summary>
    internal sealed class TerminalCreditPurse : IQuotaCreditPurse
    {
        internal static TerminalCreditPurse Shared { get; } = new TerminalCreditPurse();

        /// <summary>
        /// Cached on first successful lookup. Unity's null check lets a destroyed terminal be
        /// looked up again.
        /// </summary>
        private Terminal _terminal;
        /// <summary>
        /// The messaging manager last seen, compared through NamedMessageLatch.ShouldRelatch to
        /// detect a new network session.
        /// </summary>
        private object _latchedMessaging;
        /// <summary>
        /// Copy of _runResets as of the last generation read. A mismatch means at least one reset
        /// happened since then.
        /// </summary>
        private int _seenRunResets;
        private int _generation;

        /// <summary>
        /// Generation changes only when read, and it rises by at most one per read even if both
        /// triggers fired. For example, with _runResets 3, _seenRunResets 2 and generation 5, a
        /// read returns 6 and the next read returns 6 again.
        /// </summary>
        public int SessionGeneration
        {
            get
            {
                bool restarted = false;
                NetworkManager manager = NetworkManager.Singleton;
                object messaging = manager != null ? manager.CustomMessagingManager : null;
                if (NamedMessageLatch.ShouldRelatch(messaging, _latchedMessaging))
                {
                    _latchedMessaging = messaging;
                    restarted = true;
                }

                int runResets = _runResets;
                if (runResets != _seenRunResets)
                {
                    _seenRunResets = runResets;
                    restarted = true;
                }

                if (restarted)
                {
                    _generation++;
                }

                return _generation;
            }
        }

        // Incremented by <see cref="TerminalCreditPurseRunResetPatch"/>'s ResetShip
        // postfix; a non-atomic static ++ is safe because both writer and every reader
        // run on Unity's main thread.
        private static int _runResets;

        // Class-scope static so a repeated install is a no-op.
        private static HarmonyLib.Harmony _harmony;

        internal static void InstallRunResetHook()
        {
            if (_harmony != null)
            {
                return;
            }

            // _harmony is assigned before patching, so a failed PatchAll is not retried on a later
            // call.
            _harmony = new HarmonyLib.Harmony("com.zenririx.core.creditsreward");
            try
            {
                _harmony.PatchAll(typeof(TerminalCreditPurseRunResetPatch));
            }
            catch (System.Exception ex)
            {
                CorePlugin.Log?.LogWarning($"[QuotaRewards] Run-reset hook for the credits reward could not be installed ({ex.GetType().Name}: {ex.Message}); a fired crew's next run may not be paid credit milestones it already earned once this session.");
            }
        }

        /// <summary>Called by <see cref="TerminalCreditPurseRunResetPatch"/>'s ResetShip postfix.</summary>
        internal static void NoteRunReset()
        {
            _runResets++;
        }

        public bool TryGetBalance(out int credits)
        {
            // Reports false with zero credits off-host or with no spawned terminal, so callers
            // cannot tell a zero balance from an unavailable one except by the return value.
            Terminal terminal = ResolveHostTerminal();
            if (terminal == null)
            {
                credits = 0;
                return false;
            }

            credits = terminal.groupCredits;
            return true;
        }

        public bool TrySetBalance(int credits)
        {
            Terminal terminal = ResolveHostTerminal();
            if (terminal == null)
            {
                return false;
            }

            // The prior balance is kept so the catch can restore it if the client sync throws.
            int previous = terminal.groupCredits;
            terminal.groupCredits = credits;
            try
            {
                // Sends the value just written together with the unchanged dropship item count.
                terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
                return true;
            }
            catch (System.Exception ex)
            {
                // Revert so balance, sync, and retry state cannot disagree.
                terminal.groupCredits = previous;
                CorePlugin.Log?.LogWarning($"[QuotaRewards] Credits reward sync failed ({ex.GetType().Name}: {ex.Message}); the reward stays owed.");
                return false;
            }
        }

        private Terminal ResolveHostTerminal()
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Null for clients and for a manager that is not listening, which makes both
            // TryGetBalance and TrySetBalance refuse.
            if (manager == null || !manager.IsListening || !manager.IsServer)
            {
                return null;
            }

            if (_terminal == null)
            {
                // Funding is host-scoped, so the terminal found in the scene is the shared one.
                _terminal = Object.FindObjectOfType<Terminal>();
            }

            Terminal cached = _terminal;
            // A cached terminal that is not network-spawned is treated as absent but is still kept
            // in the cache.
            return cached != null && cached.IsSpawned ? cached : null;
        }
    }
}
