/*
 * Keeps an ordered list of targets, each carrying a channel and an opacity, matched by reference
 * identity rather than Equals. Set either replaces an existing entry in place, keeping its
 * position, or appends a new one. Lookups are linear scans, so each call costs time in proportion
 * to the count, and the indexes used by the indexer shift when entries are removed.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.ShipSystems.Rendering.Outlines
{
    internal sealed class OutlineTargetSet<T> where T : class
    {
        internal int Count => _entries.Count;
        internal Entry this[int index] => _entries[index];

        /// <summary>
        /// Null targets are ignored.
        /// </summary>
        internal void Set(T target, int channel, float opacity = 1f)
        {
            if (target == null)
                return;
            int existing = IndexOf(target);
            // Entry is immutable, so an update writes a new one into the same slot.
            if (existing >= 0)
                _entries[existing] = new Entry(target, channel, opacity);
            else
                _entries.Add(new Entry(target, channel, opacity));
        }

        internal bool Remove(T target)
        {
            int index = IndexOf(target);
            if (index < 0)
                return false;
            _entries.RemoveAt(index);
            return true;
        }

        internal void Clear() => _entries.Clear();

        /// <summary>
        /// Removes entries in place in one stable pass: kept entries slide left over removed ones,
        /// and the tail is cut once. The predicate is called once per entry. Example: removing B
        /// from [A, B, C] writes C at index 1, trims one entry and returns 1.
        /// </summary>
        internal int RemoveAll(Predicate<T> match)
        {
            if (match == null)
                return 0;
            int write = 0;
            for (int read = 0; read < _entries.Count; read++)
            {
                Entry entry = _entries[read];
                if (!match(entry.Target))
                    _entries[write++] = entry;
            }

            int removed = _entries.Count - write;
            if (removed > 0)
                _entries.RemoveRange(write, removed);
            return removed;
        }

        private int IndexOf(T target)
        {
            if (target == null)
                return -1;
            for (int index = 0; index < _entries.Count; index++)
            {
                if (ReferenceEquals(_entries[index].Target, target))
                    return index;
            }
            return -1;
        }

        private readonly List<Entry> _entries = new List<Entry>();

        /// <summary>
        /// Immutable value; channel or opacity changes go through Set.
        /// </summary>
        internal readonly struct Entry
        {
            internal readonly T Target;
            internal readonly int Channel;
            internal readonly float Opacity;

            internal Entry(T target, int channel, float opacity)
            {
                Target = target;
                Channel = channel;
                Opacity = opacity;
            }
        }
    }
}
