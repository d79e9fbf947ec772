using System;
using System.Collections.Generic;
using System.Text;

namespace TelleTec.Modules.Hud {
  // Suppress-and-restore claim registry for UI elements, keyed by reference identity
  // with one captured snapshot per target.
  //
  // RULES: one entry per target; the first Suppress captures the snapshot; restore
  // runs only on the transition to unclaimed, so holders release in any order.
  public sealed class RefCountedSuppressionRegistry<TTarget> where TTarget : class {
    private sealed class Entry {
      internal TTarget Target;
      internal object Snapshot;
      internal readonly HashSet<string> Holders = new HashSet<string>(StringComparer.Ordinal);
    }

    private readonly string _label;
    private readonly List<Entry> _entries = new List<Entry>();

    public RefCountedSuppressionRegistry(string label = null) {
      _label = string.IsNullOrWhiteSpace(label) ? typeof(TTarget).Name : label.Trim();
    }

    public int SuppressedCount {
      get { return _entries.Count; }
    }

    // The snapshot OBJECT itself (as returned by capture), not a copy.
    public object SnapshotAt(int index) {
      return _entries[index].Snapshot;
    }

    // capture runs only for a new entry (before anything is done to the target);
    // apply runs on every call. Returns true when this call claimed the target first.
    public bool Suppress(TTarget target, string holder, Func<TTarget, object> capture, Action<TTarget, object> apply) {
      if (target == null || string.IsNullOrEmpty(holder)) {
        return false;
      }

      Entry entry = Find(target);
      bool firstHolder = entry == null;
      if (entry == null) {
        entry = new Entry {
          Target = target,
          Snapshot = capture != null ? capture(target) : null
        };
        _entries.Add(entry);
      }

      entry.Holders.Add(holder);
      if (apply != null) {
        apply(target, entry.Snapshot);
      }
      return firstHolder;
    }

    // Release one holder. Restore runs only when it was the last one.
    public bool Release(TTarget target, string holder, Action<TTarget, object> restore) {
      if (target == null || string.IsNullOrEmpty(holder)) {
        return false;
      }

      for (int i = _entries.Count - 1; i >= 0; i--) {
        Entry entry = _entries[i];
        if (entry.Target != target) {
          continue;
        }

        if (!entry.Holders.Remove(holder)) {
          return false;
        }

        if (entry.Holders.Count > 0) {
          return false;
        }

        if (restore != null) {
          restore(entry.Target, entry.Snapshot);
        }
        _entries.RemoveAt(i);
        return true;
      }

      return false;
    }

    // Removes one holder from every target it holds. Returns how many targets were restored.
    public int ReleaseAll(string holder, Action<TTarget, object> restore) {
      if (string.IsNullOrEmpty(holder)) {
        return 0;
      }

      int restored = 0;
      for (int i = _entries.Count - 1; i >= 0; i--) {
        Entry entry = _entries[i];
        if (!entry.Holders.Remove(holder) || entry.Holders.Count > 0) {
          continue;
        }

        if (restore != null) {
          restore(entry.Target, entry.Snapshot);
        }
        _entries.RemoveAt(i);
        restored++;
      }
      return restored;
    }

    public bool IsSuppressed(TTarget target) {
      return target != null && Find(target) != null;
    }

    // Number of distinct holders (0 when unclaimed).
    public int HolderCount(TTarget target) {
      Entry entry = target != null ? Find(target) : null;
      return entry != null ? entry.Holders.Count : 0;
    }

    // Is this particular holder among the holders of the target.
    public bool IsHeldBy(TTarget target, string holder) {
      if (string.IsNullOrEmpty(holder)) {
        return false;
      }

      Entry entry = target != null ? Find(target) : null;
      return entry != null && entry.Holders.Contains(holder);
    }

    // Returns the snapshot OBJECT itself (as returned by capture), not a copy.
    public bool TryGetSnapshot(TTarget target, out object snapshot) {
      Entry entry = target != null ? Find(target) : null;
      snapshot = entry != null ? entry.Snapshot : null;
      return entry != null;
    }

    // Restores every entry and drops all claims. Returns how many targets were
    // restored.
    public int ForceRestoreAll(Action<TTarget, object> restore) {
      int count = _entries.Count;
      if (count == 0) {
        return 0;
      }

      for (int i = _entries.Count - 1; i >= 0; i--) {
        if (restore != null) {
          restore(_entries[i].Target, _entries[i].Snapshot);
        }
      }
      _entries.Clear();
      return count;
    }

    public string Describe() {
      if (_entries.Count == 0) {
        return _label + ": none suppressed";
      }

      Dictionary<string, int> holders = new Dictionary<string, int>(StringComparer.Ordinal);
      foreach (Entry entry in _entries) {
        foreach (string holder in entry.Holders) {
          int existing;
          holders.TryGetValue(holder, out existing);
          holders[holder] = existing + 1;
        }
      }

      StringBuilder text = new StringBuilder();
      text.Append(_label).Append(": ").Append(_entries.Count).Append(" suppressed (");
      bool first = true;
      foreach (KeyValuePair<string, int> pair in holders) {
        if (!first) {
          text.Append(", ");
        }
        text.Append(pair.Key).Append(" x").Append(pair.Value);
        first = false;
      }
      return text.Append(')').ToString();
    }

    private Entry Find(TTarget target) {
      for (int i = 0; i < _entries.Count; i++) {
        if (_entries[i].Target == target) {
          return _entries[i];
        }
      }
      return null;
    }
  }
}
