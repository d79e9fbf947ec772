/*
 * Keeps label overrides for scanned nodes, plus a single slot for one attached reader. Set and
 * Clear bump Version only when the stored map really changes, so a reader can compare Version with
 * a saved value instead of diffing entries. Attaching or detaching the reader raises ReaderChanged
 * but leaves Version untouched.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Experience.UITheme
{
    public static class ScanNodeLabelOverrides
    {
        /// <summary>
        /// Keys compare by object identity and hash with RuntimeHelpers.GetHashCode, so any Equals
        /// or GetHashCode override on the node type is ignored and two distinct nodes never share
        /// an entry.
        /// </summary>
        private static readonly Dictionary<ScanNodeProperties, ScanNodeLabel> Labels = new(new ReferenceComparer());
        private static object reader;

        public static event Action ReaderChanged;

        public static bool HasReader => reader != null;
        public static int Version { get; private set; }
        public static int Count => Labels.Count;

        public static bool Set(ScanNodeProperties node, ScanNodeLabel label)
        {
            if (node == null)
                return false;
            // Storing a label equal to the current one returns false and leaves Version unchanged.
            if (Labels.TryGetValue(node, out ScanNodeLabel current) && current.Equals(label))
                return false;

            Labels[node] = label;
            Version++;
            return true;
        }

        public static bool Clear(ScanNodeProperties node)
        {
            // The object cast makes this a plain reference null check, bypassing any overloaded ==
            // on the node type.
            if ((object)node == null || !Labels.Remove(node))
                return false;
            Version++;
            return true;
        }

        public static bool TryGet(ScanNodeProperties node, out ScanNodeLabel label)
        {
            if ((object)node == null)
            {
                label = default;
                return false;
            }

            return Labels.TryGetValue(node, out label);
        }

        public static bool AttachReader(object newReader)
        {
            // Only one reader at a time: a second attach fails until the first one detaches.
            if (newReader == null || reader != null)
                return false;
            reader = newReader;
            RaiseReaderChanged();
            return true;
        }

        public static bool DetachReader(object oldReader)
        {
            // Only the very instance that attached can detach, because comparison on object is by
            // reference.
            if (oldReader == null || reader != oldReader)
                return false;
            reader = null;
            RaiseReaderChanged();
            return true;
        }

        public static void ResetForTests()
        {
            Labels.Clear();
            reader = null;
            ReaderChanged = null;
            Version = 0;
        }

        private static void RaiseReaderChanged()
        {
            Action handlers = ReaderChanged;
            if (handlers == null)
                return;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                // Each handler runs on its own; an exception from one is swallowed without logging
                // and the others still run.
                try { ((Action)handler).Invoke(); } catch (Exception) { }
            }
        }

        private sealed class ReferenceComparer : IEqualityComparer<ScanNodeProperties>
        {
            public bool Equals(ScanNodeProperties x, ScanNodeProperties y) => ReferenceEquals(x, y);
            public int GetHashCode(ScanNodeProperties obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}
