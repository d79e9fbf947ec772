using System;
using System.Collections.Generic;

namespace TelleTec.Modules
{
    /// <summary>
    /// Rate-limited warning channel for silently-degraded modules. A service that
    /// cannot reach the app it depends on must answer its neutral value, but the
    /// failure should not be invisible.
    /// Core owns no logging backend, so consumers wire one through
    /// <see cref="WarningSink"/>; the default discards, which keeps the module layer
    /// independent of BepInEx and every test host.
    /// </summary>
    public static class ModuleDiagnostics
    {
        private static readonly object Gate = new object();
        private static readonly HashSet<string> SeenKeys = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Receives each warning that <see cref="WarnOnce(string, string)"/> lets
        /// through. Assign once at plugin startup. May be null, in which case warnings
        /// are discarded.
        /// </summary>
        public static Action<string> WarningSink { get; set; }

        /// <summary>
        /// Emits <paramref name="message"/> unconditionally. For failures that are NOT
        /// expected to repeat (an adapter that could not resolve at all).
        /// </summary>
        public static void Warn(string message)
        {
            Action<string> sink = WarningSink;
            if (sink == null || string.IsNullOrEmpty(message))
            {
                return;
            }

            try
            {
                sink(message);
            }
            catch
            {
                // A sink that throws must not break the service that reported the
                // condition — degraded code paths are exactly where callers are
                // least able to absorb an exception. The warning is discarded.
            }
        }

        /// <summary>
        /// Emits <paramref name="message"/> the first time <paramref name="key"/> is
        /// seen and discards repeats, so a failure that recurs on every frame produces
        /// one line per cause and not one per frame. Returns true
        /// when the warning was emitted.
        /// </summary>
        public static bool WarnOnce(string key, string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return false;
            }

            if (string.IsNullOrEmpty(key))
            {
                Warn(message);
                return true;
            }

            if (WarningSink == null)
            {
                return false;
            }

            lock (Gate)
            {
                if (!SeenKeys.Add(key))
                {
                    return false;
                }
            }

            Warn(message);
            return true;
        }

        /// <summary>True when <paramref name="key"/> has already produced a warning.</summary>
        public static bool HasWarned(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            lock (Gate)
            {
                return SeenKeys.Contains(key);
            }
        }

        public static int DistinctWarningKeyCount
        {
            get
            {
                lock (Gate)
                {
                    return SeenKeys.Count;
                }
            }
        }

        public static void ResetForTests()
        {
            WarningSink = null;
            lock (Gate)
            {
                SeenKeys.Clear();
            }
        }
    }
}
