/*
 * Holds the latest published quota status in static fields for other code in the same process to
 * read. Publish overwrites every field and sets the published flag, and Clear resets them all.
 * TryRead copies the current values out whatever the flag says, and returns the flag so readers
 * can tell real data from the cleared defaults.
 */
using System;
using System.Linq;

namespace TelleTec.Modules.Quota
{
    /// <summary>
    /// Process-local handoff of the most recent local inspection.
    /// Never networked, never saved, never read as authority.
    /// </summary>
    public static class QuotaStatusSnapshot
    {
        /// <summary>Bumped when the published shape changes in an incompatible way.</summary>
        public const int ProtocolVersion = 1;

        private static bool _published;
        private static int _quota;
        private static bool _showsNext;
        private static int _unlockCount;
        private static int _grantCount;
        private static string _quotaName = string.Empty;
        private static string _unlocks = string.Empty;
        private static string _grants = string.Empty;

        /// <summary>
        /// Reads the latest local snapshot.
        /// </summary>
        public static bool TryRead(
            out int quota,
            out string quotaName,
            out bool showsNext,
            out int unlockCount,
            out string unlocks,
            out int grantCount,
            out string grants)
        {
            // Values are copied even when nothing is published, so callers get 0 and empty strings
            // and should check the return value.
            quota = _quota;
            quotaName = _quotaName;
            showsNext = _showsNext;
            unlockCount = _unlockCount;
            unlocks = _unlocks;
            grantCount = _grantCount;
            grants = _grants;
            return _published;
        }

        /// <summary>
        /// Engine-internal producer.
        /// </summary>
        internal static void Publish(
            int quota,
            string? quotaName,
            bool showsNext,
            int unlockCount,
            string? unlocks,
            int grantCount,
            string? grants)
        {
            // Quota is floored at 1 and the counts at 0. For example, Publish(0, ...) stores quota
            // 1, so a stored quota of 0 appears only after Clear.
            _quota = Math.Max(1, quota);
            _quotaName = quotaName ?? string.Empty;
            _showsNext = showsNext;
            _unlockCount = Math.Max(0, unlockCount);
            _unlocks = unlocks ?? string.Empty;
            _grantCount = Math.Max(0, grantCount);
            _grants = grants ?? string.Empty;
            _published = true;
        }

        internal static void Clear()
        {
            _published = false;
            _quota = 0;
            _quotaName = string.Empty;
            _showsNext = false;
            _unlockCount = 0;
            _unlocks = string.Empty;
            _grantCount = 0;
            _grants = string.Empty;
        }
    }
}
