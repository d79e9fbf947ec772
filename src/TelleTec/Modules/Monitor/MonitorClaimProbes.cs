/*
 * Keeps an ordered list of claim predicates keyed by trimmed owner id, and answers which owner, if
 * any, claims a given object. Register replaces an existing owner's entry in place or appends a
 * new one, and Unregister removes that owner's entries. TryGetClaimant copies the list under the
 * lock, then calls each predicate outside it in list order and returns the first owner whose
 * predicate returns true.
 */
using System;
using System.Collections.Generic;

namespace TelleTec.Modules.Monitor
{
    /// <summary>
    /// Late claim-identity registration for monitor surfaces.
    ///
    /// A plugin that must claim additional objects for a surface registers a predicate
    /// here; the first registered probe that accepts a target names its claimant.
    /// </summary>
    public static class MonitorClaimProbes
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// A list rather than a map, because the position of each entry decides which owner wins
        /// when several predicates accept the same target.
        /// </summary>
        private static readonly List<KeyValuePair<string, Func<object, bool>>> Probes = new List<KeyValuePair<string, Func<object, bool>>>();

        /// <summary>
        /// Registers one issuing-plugin claim predicate. Re-registering an owner
        /// replaces that owner's probe without changing the remaining probe order.
        /// </summary>
        public static bool Register(string ownerId, Func<object, bool> probe)
        {
            if (string.IsNullOrWhiteSpace(ownerId) || probe == null)
            {
                return false;
            }

            // Owner ids are trimmed here and in Unregister, so " a " and "a" name one entry; the
            // match is ordinal, so ids differing only in case stay separate.
            string owner = ownerId.Trim();
            lock (Gate)
            {
                for (int i = 0; i < Probes.Count; i++)
                {
                    if (string.Equals(Probes[i].Key, owner, StringComparison.Ordinal))
                    {
                        Probes[i] = new KeyValuePair<string, Func<object, bool>>(owner, probe);
                        return true;
                    }
                }

                Probes.Add(new KeyValuePair<string, Func<object, bool>>(owner, probe));
            }

            return true;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip an entry; a blank or unknown owner changes
        /// nothing.
        /// </summary>
        public static void Unregister(string ownerId)
        {
            if (string.IsNullOrWhiteSpace(ownerId))
            {
                return;
            }

            string owner = ownerId.Trim();
            lock (Gate)
            {
                for (int i = Probes.Count - 1; i >= 0; i--)
                {
                    if (string.Equals(Probes[i].Key, owner, StringComparison.Ordinal))
                    {
                        Probes.RemoveAt(i);
                    }
                }
            }
        }

        public static bool IsClaimed(object target)
        {
            return TryGetClaimant(target, out _);
        }

        public static bool TryGetClaimant(object target, out string ownerId)
        {
            // Set first so every false return leaves the out value empty, never null.
            ownerId = string.Empty;
            if (target == null)
            {
                return false;
            }

            KeyValuePair<string, Func<object, bool>>[] probes;
            lock (Gate)
            {
                if (Probes.Count == 0)
                {
                    return false;
                }

                // Predicates run on this copy outside the lock, so a predicate that registers or
                // unregisters changes the live list without disturbing this loop, and other
                // threads are not blocked while predicates run.
                probes = Probes.ToArray();
            }

            for (int i = 0; i < probes.Length; i++)
            {
                bool claimed;
                try
                {
                    claimed = probes[i].Value(target);
                }
                catch (Exception exception)
                {
                    // The warning key is per owner, so a predicate that keeps throwing is logged
                    // once; its entry counts as a refusal and later predicates are still asked.
                    ModuleDiagnostics.WarnOnce(
                        "monitor.claimProbe." + probes[i].Key,
                        "[MonitorArbiter] Claim probe '" + probes[i].Key + "' threw: " + exception.GetType().Name + ": " + exception.Message + ". Treating the target as unclaimed.");
                    continue;
                }

                if (claimed)
                {
                    ownerId = probes[i].Key;
                    return true;
                }
            }

            return false;
        }

        public static int ProbeCount
        {
            get
            {
                lock (Gate)
                {
                    return Probes.Count;
                }
            }
        }

        /// <summary>Clears registrations. For unit tests only.</summary>
        public static void ResetForTests()
        {
            lock (Gate)
            {
                Probes.Clear();
            }
        }
    }
}
