/*
 * Keeps an ordered list of outline targets, each with a colour channel and opacity, with at most
 * one entry per object reference.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.ShipSystems.Rendering.Outlines;

internal sealed class OutlineTargetSet<T> where T : class
{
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

    private readonly List<Entry> _entries = new();

    internal int Count => _entries.Count;

    internal Entry this[int index] => _entries[index];

    /// <summary>
    /// Null is ignored. Setting an existing target overwrites its channel and opacity in place,
    /// keeping its position.
    /// </summary>
    internal void Set(T target, int channel, float opacity = 1f)
    {
        if (target == null) return;

        int index = IndexOf(target);
        if (index >= 0)
        {
            _entries[index] = new Entry(target, channel, opacity);
            return;
        }

        _entries.Add(new Entry(target, channel, opacity));
    }

    internal bool Remove(T target)
    {
        int index = IndexOf(target);
        if (index < 0) return false;
        _entries.RemoveAt(index);
        return true;
    }

    internal void Clear()
    {
        _entries.Clear();
    }

    /// <summary>
    /// Compacts in one pass while keeping order: for targets A, B, C, D where B and D match, A and
    /// C are written to slots 0 and 1 and two entries are cut from the end.
    /// </summary>
    internal int RemoveAll(Predicate<T> match)
    {
        if (match == null) return 0;
        int write = 0;
        for (int read = 0; read < _entries.Count; read++)
        {
            Entry entry = _entries[read];
            if (!match(entry.Target)) _entries[write++] = entry;
        }
        int removed = _entries.Count - write;
        if (removed > 0) _entries.RemoveRange(write, removed);
        return removed;
    }

    private int IndexOf(T target)
    {
        if (target == null) return -1;
        for (int i = 0; i < _entries.Count; i++)
        {
            // Identity comparison, so two distinct objects that compare equal still get separate
            // entries.
            if (ReferenceEquals(_entries[i].Target, target)) return i;
        }
        return -1;
    }
}
