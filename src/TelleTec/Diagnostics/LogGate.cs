/*
 * Lets a log line through once per key. A Round key is let through again after ClearRound, which
 * the core runs when the ship is ready to land and on disconnect; a Session key only once for the
 * process.
 */
using System;
using System.Collections.Generic;

namespace TelleTec.Diagnostics
{
    public static class LogGate
    {
        private static readonly object Gate = new object();
        private static readonly HashSet<string> RoundKeys = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> SessionKeys = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>True the first time <paramref name="key"/> is seen in its scope, false after.</summary>
        public static bool Once(string key, LogScope scope)
        {
            lock (Gate)
            {
                return (scope == LogScope.Session ? SessionKeys : RoundKeys).Add(key ?? string.Empty);
            }
        }

        /// <summary>Forgets the round keys, so each logs once more in the next round.</summary>
        public static void ClearRound()
        {
            lock (Gate)
            {
                RoundKeys.Clear();
            }
        }
    }
}
