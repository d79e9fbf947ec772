using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// A scan node's override text with an optional color hint; the color only takes part in
    /// equality when a hint is present.
    /// </summary>
    public readonly struct ScanNodeLabel : IEquatable<ScanNodeLabel>
    {
        public string Header { get; }
        public string Subtext { get; }
        public bool HasColorHint { get; }
        public Color ColorHint { get; }

        public ScanNodeLabel(string header, string subtext)
            : this(header, subtext, false, default)
        {
        }

        public ScanNodeLabel(string header, string subtext, Color colorHint)
            : this(header, subtext, true, colorHint)
        {
        }

        private ScanNodeLabel(string header, string subtext, bool hasColorHint, Color colorHint)
        {
            Header = header;
            Subtext = subtext;
            HasColorHint = hasColorHint;
            ColorHint = colorHint;
        }

        public bool Equals(ScanNodeLabel other)
        {
            return string.Equals(this.Header, other.Header, StringComparison.Ordinal)
                && string.Equals(this.Subtext, other.Subtext, StringComparison.Ordinal)
                && this.HasColorHint == other.HasColorHint
                && (!this.HasColorHint || this.ColorHint.Equals(other.ColorHint));
        }

        public override bool Equals(object obj)
        {
            return obj is ScanNodeLabel other && this.Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = this.Header != null ? StringComparer.Ordinal.GetHashCode(this.Header) : 0;
                hash = (hash * 397) ^ (this.Subtext != null ? StringComparer.Ordinal.GetHashCode(this.Subtext) : 0);
                return (hash * 397) ^ (this.HasColorHint ? this.ColorHint.GetHashCode() : 0);
            }
        }

        public static bool operator ==(ScanNodeLabel left, ScanNodeLabel right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ScanNodeLabel left, ScanNodeLabel right)
        {
            return !left.Equals(right);
        }
    }

    /// <summary>
    /// Registry of scan node label overrides, plus the single reader that currently consumes them.
    /// </summary>
    public static class ScanNodeLabelOverrides
    {
        private static readonly Dictionary<ScanNodeProperties, ScanNodeLabel> Labels =
            new Dictionary<ScanNodeProperties, ScanNodeLabel>(new ReferenceComparer());

        private static object reader;

        /// <summary>
        /// Raised when a reader attaches or detaches. Label mutations do not raise it.
        /// </summary>
        public static event Action ReaderChanged;

        /// <summary>True only while a reader is attached.</summary>
        public static bool HasReader => reader != null;

        /// <summary>Advances once per actual label change, so renderers repair stock text once per change.</summary>
        public static int Version { get; private set; }

        public static int Count => Labels.Count;

        public static bool Set(ScanNodeProperties node, ScanNodeLabel label)
        {
            if (node == null)
            {
                return false;
            }

            if (Labels.TryGetValue(node, out var existing) && existing.Equals(label))
            {
                return false;
            }

            Labels[node] = label;
            Version++;
            return true;
        }

        public static bool Clear(ScanNodeProperties node)
        {
            if (ReferenceEquals(node, null) || !Labels.Remove(node))
            {
                return false;
            }

            Version++;
            return true;
        }

        public static bool TryGet(ScanNodeProperties node, out ScanNodeLabel label)
        {
            if (ReferenceEquals(node, null))
            {
                label = default;
                return false;
            }

            return Labels.TryGetValue(node, out label);
        }

        public static bool AttachReader(object newReader)
        {
            if (newReader == null || reader != null)
            {
                return false;
            }

            reader = newReader;
            RaiseReaderChanged();
            return true;
        }

        public static bool DetachReader(object oldReader)
        {
            if (oldReader == null || !ReferenceEquals(reader, oldReader))
            {
                return false;
            }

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
            var handlers = ReaderChanged;
            if (handlers == null)
            {
                return;
            }

            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception)
                {
                    // A failing subscriber must not stop the others from being notified.
                }
            }
        }

        // ScanNodeProperties derives from UnityEngine.Object, whose == treats a destroyed object
        // like null. Reference identity keeps a destroyed key addressable so it can still be
        // cleared.
        private sealed class ReferenceComparer : IEqualityComparer<ScanNodeProperties>
        {
            public bool Equals(ScanNodeProperties x, ScanNodeProperties y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(ScanNodeProperties obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
