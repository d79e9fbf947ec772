/*
 * Reference-counts the suppression of UI targets by named holders. Each suppressed target has one
 * Entry, holding the snapshot taken when the first holder arrived and the set of current holders.
 * The caller-supplied capture, apply and restore delegates do all the UI work, so the registry
 * only decides when each one runs. Entries are matched by reference, and restore runs only when
 * the holder set empties or a force method drops the entry. The class takes no locks.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TelleTec.Modules.Hud
{
    /// <summary>
    /// Tracks which HUD elements are suppressed, and each one's pre-suppression snapshot,
    /// so suppression is refcounted per holder.
    /// <para>
    /// Element E is suppressed IFF at least one holder H has Suppress(E, H) outstanding;
    /// each suppressed element stores exactly one snapshot, captured the first time anyone
    /// suppressed it; releasing the last holder restores E to that snapshot and forgets it.
    /// </para>
    /// <para>
    /// Parametric in the target, with the snapshot kept as an object. Pure logic: the
    /// capture, apply and restore actions the caller supplies are the only UI touch point.
    /// </para>
    /// </summary>
    public sealed class RefCountedSuppressionRegistry<TTarget> where TTarget : class
    {
        private sealed class Entry
        {
            internal TTarget Target;
            internal object Snapshot;
            /// <summary>
            /// Ordinal comparison makes holder names case-sensitive, so "Hud" and "hud" count as
            /// two holders. Because this is a set, the same holder suppressing twice counts once,
            /// and one Release undoes it.
            /// </summary>
            internal readonly HashSet<string> Holders = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// A list searched linearly by reference, so a target type that overrides equality still
        /// gets one entry per object. Suppression order is kept, and SnapshotAt indexes by it.
        /// </summary>
        private readonly List<Entry> _entries = new List<Entry>();
        private readonly string _label;

        /// <param name="label">For diagnostics only.</param>
        public RefCountedSuppressionRegistry(string label = null)
        {
            // A blank label falls back to the target type's name, which appears only in Describe
            // output.
            _label = string.IsNullOrWhiteSpace(label) ? typeof(TTarget).Name : label.Trim();
        }

        /// <summary>How many distinct targets are suppressed.</summary>
        public int SuppressedCount
        {
            get { return _entries.Count; }
        }

        /// <summary>The snapshot held for the suppressed target at <paramref name="index"/>.</summary>
        public object SnapshotAt(int index)
        {
            // Indexes follow suppression order and shift when earlier entries are removed. An
            // index outside 0 to SuppressedCount-1 throws from the list.
            return _entries[index].Snapshot;
        }

        /// <summary>
        /// Records that <paramref name="holder"/> wants <paramref name="target"/> suppressed.
        /// The snapshot is captured only on the first hold — re-capturing an already
        /// suppressed element would restore it to its own suppressed state.
        /// <paramref name="apply"/> runs on every call so enforcement is idempotent.
        /// </summary>
        /// <returns>True when this call newly suppressed the target (first holder).</returns>
        public bool Suppress(TTarget target, string holder, Func<TTarget, object> capture, Action<TTarget, object> apply)
        {
            // A null target or empty holder is ignored: nothing is captured, applied or recorded.
            if (target == null || string.IsNullOrEmpty(holder))
            {
                return false;
            }

            Entry entry = Find(target);
            bool isNew = entry == null;
            if (isNew)
            {
                // The snapshot is taken once, before apply runs, so it records the unsuppressed
                // state. With no capture delegate the stored snapshot is null, and restore later
                // receives null.
                entry = new Entry
                {
                    Target = target,
                    Snapshot = capture != null ? capture(target) : null
                };
                _entries.Add(entry);
            }

            // Adding an existing holder leaves the set unchanged, so a holder calling Suppress
            // twice still needs just one Release.
            entry.Holders.Add(holder);
            if (apply != null)
            {
                // Apply receives the first snapshot on every call, including repeat holds, so it
                // can reapply suppression after something else has changed the target.
                apply(target, entry.Snapshot);
            }

            return isNew;
        }

        /// <summary>
        /// Releases one hold. The target is restored and forgotten only when its LAST
        /// holder releases.
        /// </summary>
        /// <returns>True when this was the last holder and the target was restored.</returns>
        public bool Release(TTarget target, string holder, Action<TTarget, object> restore)
        {
            if (target == null || string.IsNullOrEmpty(holder))
            {
                return false;
            }

            // At most one entry exists per target, so the first reference match decides the
            // outcome.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                Entry entry = _entries[i];
                if (!ReferenceEquals(entry.Target, target))
                {
                    continue;
                }

                // A holder that was not holding releases nothing.
                if (!entry.Holders.Remove(holder))
                {
                    return false;
                }

                // Example: with holders A and B, A releases and this returns false with the target
                // still suppressed. When B then releases, restore runs and true is returned.
                if (entry.Holders.Count > 0)
                {
                    return false;
                }

                if (restore != null)
                {
                    restore(entry.Target, entry.Snapshot);
                }

                // Removing the entry means a later Suppress captures a fresh snapshot.
                _entries.RemoveAt(i);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Drops every hold <paramref name="holder"/> has, restoring any target it solely
        /// held — without touching a target some other holder still wants suppressed.
        /// </summary>
        /// <returns>How many targets were restored.</returns>
        public int ReleaseAll(string holder, Action<TTarget, object> restore)
        {
            if (string.IsNullOrEmpty(holder))
            {
                return 0;
            }

            int restored = 0;
            // Iterating backwards keeps the indices of unvisited entries valid while RemoveAt
            // shrinks the list.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                Entry entry = _entries[i];
                // Remove runs first, so the holder is dropped from every entry it appears in. An
                // entry is restored only when no other holder is left, and entries this holder
                // never held are skipped.
                if (!entry.Holders.Remove(holder) || entry.Holders.Count > 0)
                {
                    continue;
                }

                if (restore != null)
                {
                    restore(entry.Target, entry.Snapshot);
                }

                _entries.RemoveAt(i);
                restored++;
            }

            return restored;
        }

        /// <summary>Whether anything holds <paramref name="target"/> suppressed.</summary>
        public bool IsSuppressed(TTarget target)
        {
            // An entry exists only while it has at least one holder, so finding one means the
            // target is suppressed.
            return target != null && Find(target) != null;
        }

        /// <summary>How many holders <paramref name="target"/> has outstanding; zero when not
        /// suppressed.</summary>
        public int HolderCount(TTarget target)
        {
            Entry entry = target != null ? Find(target) : null;
            return entry != null ? entry.Holders.Count : 0;
        }

        /// <summary>Whether <paramref name="holder"/> specifically holds <paramref name="target"/>.</summary>
        public bool IsHeldBy(TTarget target, string holder)
        {
            if (string.IsNullOrEmpty(holder))
            {
                return false;
            }

            Entry entry = target != null ? Find(target) : null;
            return entry != null && entry.Holders.Contains(holder);
        }

        /// <summary>The snapshot captured the first time anyone suppressed
        /// <paramref name="target"/>.</summary>
        public bool TryGetSnapshot(TTarget target, out object snapshot)
        {
            Entry entry = target != null ? Find(target) : null;
            if (entry != null)
            {
                snapshot = entry.Snapshot;
                return true;
            }

            snapshot = null;
            return false;
        }

        /// <summary>
        /// Restores and forgets every suppressed target, whoever held it. No-op when
        /// nothing is held, so it is safe to call unconditionally.
        /// </summary>
        /// <returns>How many targets were restored.</returns>
        public int ForceRestoreAll(Action<TTarget, object> restore)
        {
            // The count is taken before clearing, so the return value counts every dropped entry
            // even when restore is null.
            int count = _entries.Count;
            if (count == 0)
            {
                return 0;
            }

            // Restores run newest first, the reverse of suppression order.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                if (restore != null)
                {
                    restore(_entries[i].Target, _entries[i].Snapshot);
                }
            }

            // Cleared in one step after all restores, so every entry is dropped whether or not
            // restore was given.
            _entries.Clear();
            return count;
        }

        /// <summary>
        /// Restores every suppressed target except the ones <paramref name="keptHolder"/>
        /// holds; those stay suppressed with <paramref name="keptHolder"/> as their only
        /// holder.
        /// </summary>
        /// <param name="kept">How many targets <paramref name="keptHolder"/> still holds.</param>
        /// <returns>How many targets were restored.</returns>
        public int ForceRestoreAllExcept(string keptHolder, Action<TTarget, object> restore, out int kept)
        {
            kept = 0;
            int restored = 0;
            // A null or empty keptHolder keeps nothing, so every target is restored, just as in
            // ForceRestoreAll.
            bool hasKeptHolder = !string.IsNullOrEmpty(keptHolder);
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                Entry entry = _entries[i];

                if (hasKeptHolder && entry.Holders.Contains(keptHolder))
                {
                    // Other holders on a kept entry are discarded without any restore. The target
                    // keeps its original snapshot, and keptHolder becomes its only holder, so its
                    // next Release restores it.
                    if (entry.Holders.Count > 1)
                    {
                        entry.Holders.Clear();
                        entry.Holders.Add(keptHolder);
                    }
                    kept++;
                    continue;
                }

                if (restore != null)
                {
                    restore(entry.Target, entry.Snapshot);
                }

                _entries.RemoveAt(i);
                restored++;
            }

            return restored;
        }

        /// <summary>Per-holder count of suppressed targets, for diagnostics.</summary>
        public string Describe()
        {
            if (_entries.Count == 0)
            {
                return _label + ": none suppressed";
            }

            // Counts per holder across all entries. Holders A and B on one target plus A alone on
            // another give "2 suppressed (A x2, B x1)", listed in the dictionary's enumeration
            // order.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < _entries.Count; i++)
            {
                foreach (string holder in _entries[i].Holders)
                {
                    int current;
                    counts.TryGetValue(holder, out current);
                    counts[holder] = current + 1;
                }
            }

            var builder = new StringBuilder();
            builder.Append(_label).Append(": ").Append(_entries.Count).Append(" suppressed (");
            bool first = true;
            foreach (KeyValuePair<string, int> pair in counts)
            {
                if (!first)
                {
                    builder.Append(", ");
                }
                builder.Append(pair.Key).Append(" x").Append(pair.Value);
                first = false;
            }
            builder.Append(')');
            return builder.ToString();
        }

        private Entry Find(TTarget target)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                // Reference equality, never Equals, decides identity here and in Release.
                if (ReferenceEquals(_entries[i].Target, target))
                {
                    return _entries[i];
                }
            }

            return null;
        }
    }
}
