/*
 * Holds round-end rank state from two sources: state another mod publishes through Publish, and
 * the game's own award captured by SetVanilla. Read prefers the published state while it is set,
 * falls back to the captured award, and otherwise returns unknowns (gain 0, tier and remaining -1,
 * next null, not promoted). Incoming negative tiers and remainders collapse to -1 and blank names
 * to null, so callers test a single sentinel.
 */
using System;

namespace TelviVia.Experience.UITheme
{
    /// Lets another mod publish round-end rank state for the XP/rank panel.
    /// Tier is the 0-based rank tier, or -1 when unknown; Remaining is points
    /// until the next rank, or -1 when unknown.
    public static class HudRoundEndRank
    {
        public const int ProtocolVersion = 1;
        /// <summary>
        /// Gates the published fields: Read uses them only while this is true, whatever values they
        /// hold.
        /// </summary>
        private static bool _published;
        private static int _publishedGain;
        private static string _publishedNext;
        private static bool _publishedPromoted;
        private static int _publishedTier = -1;
        private static int _publishedRemaining = -1;

        /// <summary>
        /// Gates the captured fields the same way; published state, when present, still wins.
        /// </summary>
        private static bool _captured;
        private static int _capturedGain;
        private static int _capturedTier = -1;
        private static string _capturedBeforeName;
        private static int _capturedBeforeTier = -1;
        private static string _capturedNext;
        private static int _capturedRemaining = -1;
        private static bool _capturedPromoted;

        public static void Publish(int gain, int tier, string next, int remaining, bool promoted)
        {
            // A published state overrides any captured award until Clear or ResetEntry runs; for
            // example, tier -3 is stored as -1 and a next name of spaces as null.
            _published = true;
            _publishedGain = gain;
            _publishedTier = Unknown(tier);
            _publishedNext = Name(next);
            _publishedRemaining = Unknown(remaining);
            _publishedPromoted = promoted;
        }

        public static void Clear()
        {
            _published = false;
            _publishedGain = 0;
            _publishedTier = -1;
            _publishedNext = null;
            _publishedRemaining = -1;
            _publishedPromoted = false;
        }

        /// Captures the game's own award, paired with the rank name shown
        /// before it: while that name is still displayed, the before-tier
        /// applies.
        internal static void SetVanilla(int gain, int beforeTier, string beforeName,
            int tier, string next, int remaining, bool promoted)
        {
            _captured = true;
            _capturedGain = gain;
            _capturedBeforeTier = Unknown(beforeTier);
            _capturedBeforeName = beforeName;
            _capturedTier = Unknown(tier);
            _capturedNext = Name(next);
            _capturedRemaining = Unknown(remaining);
            _capturedPromoted = promoted;
        }

        /// A new save entry clears both the captured and the published state:
        /// another mod must republish for a new save.
        internal static void ResetEntry()
        {
            Clear();
            _captured = false;
            _capturedGain = 0;
            _capturedTier = -1;
            _capturedBeforeTier = -1;
            _capturedBeforeName = null;
            _capturedNext = null;
            _capturedRemaining = -1;
            _capturedPromoted = false;
        }

        /// <summary>
        /// displayedLabel only matters for a captured award, where it picks the tier.
        /// </summary>
        internal static void Read(string displayedLabel, out int gain, out int tier,
            out string next, out int remaining, out bool promoted)
        {
            if (_published)
            {
                gain = _publishedGain;
                tier = _publishedTier;
                next = _publishedNext;
                remaining = _publishedRemaining;
                promoted = _publishedPromoted;
                return;
            }

            if (_captured)
            {
                gain = _capturedGain;
                // With before tier 2, after tier 3 and before name "A", a label of exactly "A"
                // (ordinal, case-sensitive) gives 2 and any other gives 3. A null before name
                // always gives the after tier.
                tier = _capturedBeforeName != null
                    && string.Equals(displayedLabel, _capturedBeforeName, StringComparison.Ordinal)
                        ? _capturedBeforeTier : _capturedTier;
                next = _capturedNext;
                remaining = _capturedRemaining;
                promoted = _capturedPromoted;
                return;
            }

            gain = 0;
            tier = -1;
            next = null;
            remaining = -1;
            promoted = false;
        }

        /// <summary>
        /// Every negative maps to -1, so -5 becomes -1 while 0 stays a real tier.
        /// </summary>
        private static int Unknown(int value) => value >= 0 ? value : -1;

        /// <summary>
        /// Empty or whitespace-only names become null, so Read reports no next rank.
        /// </summary>
        private static string Name(string value) =>
            string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
