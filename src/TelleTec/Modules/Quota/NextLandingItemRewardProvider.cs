/*
 * Pays next_landing_item rewards by spawning the target item through an injected spawn delegate.
 * It answers Granted only after a real delivery and Deferred in every other case, so the caller
 * keeps the reward owed and asks again on a later pass. Host status, landed state, item lookup,
 * session generation and logging all come in as delegates at construction. Checks run in a fixed
 * order: record shape, whole amount, host, generation reset, already granted, item known, ship
 * landed, then spawn. Three sets remember granted actions for the current generation and which
 * malformed actions and unknown names have already been warned about.
 */
using System;
using System.Collections.Generic;
using TelleTec.Diagnostics;

namespace TelleTec.Modules.Quota
{
    internal sealed class NextLandingItemRewardProvider : IQuotaRewardProvider
    {
        private readonly Func<bool> _isHost;
        private readonly Func<bool> _isShipLanded;
        private readonly Func<string, bool> _itemExists;
        private readonly SpawnInShipHandler _spawnInShip;
        private readonly Func<int> _sessionGeneration;
        private readonly Action<string> _warn;
        /// <summary>
        /// The last session generation seen. A change clears _grantedActions only; the two warning
        /// sets are not touched by it.
        /// </summary>
        private int _generation;

        // A guaranteed action is consumed only by a real delivery (Granted); a miss (ship still
        // away, no target item) stays Deferred and is retried every drain.
        private readonly HashSet<string> _grantedActions =
            new HashSet<string>(StringComparer.Ordinal);

        // Shape failures (a non-payable action, or no item target) are logged once per session
        // and action identity; the action stays owed regardless.
        private readonly HashSet<string> _invalidActions =
            new HashSet<string>(StringComparer.Ordinal);
        // A target may name nothing this installation knows; such a reward stays owed and
        // would otherwise log every drain. Once per name, without losing the retry.
        private readonly HashSet<string> _missingItems =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal NextLandingItemRewardProvider(
            Func<bool> isHost,
            Func<bool> isShipLanded,
            Func<string, bool> itemExists,
            SpawnInShipHandler spawnInShip,
            Func<int> sessionGeneration,
            Action<string> warn)
        {
            _isHost = isHost ?? throw new ArgumentNullException(nameof(isHost));
            _isShipLanded = isShipLanded ?? throw new ArgumentNullException(nameof(isShipLanded));
            _itemExists = itemExists ?? throw new ArgumentNullException(nameof(itemExists));
            _spawnInShip = spawnInShip ?? throw new ArgumentNullException(nameof(spawnInShip));
            _sessionGeneration = sessionGeneration
                ?? throw new ArgumentNullException(nameof(sessionGeneration));
            _warn = warn ?? throw new ArgumentNullException(nameof(warn));
        }

        public string RewardKind => ContractEffectKinds.NextLandingItem;

        public QuotaRewardResult TryGrant(QuotaRewardGrant grant)
        {
            try
            {
                if (!grant.IsPayable || string.IsNullOrWhiteSpace(grant.TargetId))
                {
                    // A non-payable action or a target-less reward is a malformed record. Warn
                    // once per action and leave it owed.
                    if (_invalidActions.Add(grant.ActionId))
                    {
                        Warn(
                            "next_landing_item: action '" + grant.ActionId
                            + "' is not payable or names no item; the reward stays owed");
                    }

                    return QuotaRewardResult.Deferred;
                }

                // Fractional amounts are truncated toward zero. Example: 2.9 spawns 2 items, while
                // 0.5 becomes 0 and is deferred without a warning.
                var amount = (int)Math.Truncate(grant.Amount);
                if (amount < 1)
                {
                    return QuotaRewardResult.Deferred;
                }

                // The host check runs before any bookkeeping, so a client never records a granted
                // action.
                if (!_isHost())
                {
                    return QuotaRewardResult.Deferred;
                }

                // HOST ONLY. The spawn mints a networked object; a client defers and lets the
                // host do the work.
                var generation = _sessionGeneration();
                // Example: when the generation moves from 3 to 4, the granted set is emptied, so
                // action ids seen in the old session can be paid again.
                if (generation != _generation)
                {
                    _grantedActions.Clear();
                    _generation = generation;
                }

                // An action already delivered in this generation answers Granted without spawning,
                // so a repeated call after success does not duplicate items.
                if (_grantedActions.Contains(grant.ActionId))
                {
                    return QuotaRewardResult.Granted;
                }

                var itemName = grant.TargetId;
                if (!_itemExists(itemName))
                {
                    // The item is not registered in this installation's item list: warn once,
                    // then keep retrying each drain, leaving the reward owed.
                    if (_missingItems.Add(itemName))
                    {
                        Warn(
                            "next_landing_item: no item named '" + itemName
                            + "' in the item list; the reward stays owed");
                    }

                    return QuotaRewardResult.Deferred;
                }

                if (!_isShipLanded())
                {
                    // No inner-ship bounds to spawn into yet: deferred silently and retried
                    // while landed.
                    return QuotaRewardResult.Deferred;
                }

                string reason;
                // Only a successful spawn marks the action granted. On failure the delegate
                // explains why through reason.
                if (_spawnInShip(itemName, amount, out reason))
                {
                    _grantedActions.Add(grant.ActionId);
                    return QuotaRewardResult.Granted;
                }

                // Retried every drain; the warning is logged once per round for each action and
                // the reason's structural prefix, so every distinct cause stays distinguishable.
                reason = reason ?? "no reason reported";
                // Example: "spawning threw InvalidOperationException: x" gives the key "spawning
                // threw InvalidOperationException". A reason with no ": ", such as "the floor
                // raycast found no floor", is used whole.
                var separator = reason.IndexOf(": ", StringComparison.Ordinal);
                var reasonKey = separator < 0 ? reason : reason.Substring(0, separator);
                if (LogGate.Once(
                    "TelleTec.Rewards.spawn." + grant.ActionId + "." + reasonKey,
                    LogScope.Round))
                {
                    Warn(
                        "next_landing_item: could not spawn '" + itemName + "' for action '"
                        + grant.ActionId + "': " + reason
                        + "; the reward stays owed and is retried while the ship is landed;"
                        + " check the ship's floor and the item's spawn setup");
                }
            }
            catch (Exception exception)
            {
                // A reward provider must never throw into the settlement; a soft failure defers.
                Warn(
                    "next_landing_item: action '" + grant.ActionId + "' failed: "
                    + exception.GetType().Name + ": " + exception.Message
                    + "; the reward stays owed");
            }

            // Every path that did not return Granted ends here, including spawn failures and
            // caught exceptions.
            return QuotaRewardResult.Deferred;
        }

        /// <summary>
        /// Exceptions from the log delegate are swallowed, so a failing logger cannot break out of
        /// TryGrant's catch block.
        /// </summary>
        private void Warn(string message)
        {
            try
            {
                _warn(message);
            }
            catch (Exception)
            {
            }
        }
    }
}
