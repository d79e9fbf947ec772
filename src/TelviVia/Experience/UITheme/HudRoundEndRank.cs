/*
 * Stores round-end rank progress in static fields from two feeds: values published through the
 * public methods and values captured internally through SetVanilla. Read returns published values
 * when any exist, then captured ones, then unknown defaults. On the way in, negative numbers are
 * folded to -1 and blank names to null, so readers test one sentinel each. Clear drops only the
 * published side, while ResetEntry drops both.
 */
namespace TelviVia.Experience.UITheme
{
    // Public entry point for a layer that owns rank progression itself: it
    // publishes the numbers the XP panel renders — gain, tier, next title,
    // remaining units, promotion — and optional level progress, and clears
    // them when they no longer apply. Published values take precedence over
    // the captured vanilla values.
    public static class HudRoundEndRank
    {
        public const int ProtocolVersion = 1;

        // Published values, held until Clear.
        private static bool _published;
        private static int _publishedGain;
        // -1 = the caller does not know.
        private static int _publishedTier = -1;
        private static string _publishedNext;
        private static int _publishedRemaining = -1;
        private static bool _publishedPromoted;

        // Last captured vanilla values; the before tier applies while the
        // displayed label still matches the before name.
        private static bool _captured;
        private static int _capturedGain;
        private static int _capturedTier = -1;
        private static int _capturedBeforeTier = -1;
        private static string _capturedBeforeName;
        private static string _capturedNext;
        private static int _capturedRemaining = -1;
        private static bool _capturedPromoted;

        // Published level progress; -1 when unknown.
        private static int _level = -1;
        private static int _levelXp = -1;

        // 0 means no span was supplied.
        private static int _levelSpan;

        public static void Publish(
            int gain, int tier, string next, int remaining, bool promoted)
        {
            // The published flag is set even when every input is unknown, so Publish(0, -1, null,
            // -1, false) still overrides captured values until Clear.
            _published = true;
            _publishedGain = gain;
            _publishedTier = Unknown(tier);
            _publishedNext = Name(next);
            _publishedRemaining = Unknown(remaining);
            _publishedPromoted = promoted;
        }

        // Level XP is capped at the span when a span is supplied.
        public static void PublishLevel(int level, int levelXp, int levelSpan)
        {
            // Example: PublishLevel(4, 150, 100) stores level 4, span 100 and XP 100.
            // PublishLevel(0, -5, 0) stores -1, -1 and span 0, because XP only passes through
            // Unknown when no span is set.
            _level = level < 1 ? -1 : level;
            _levelSpan = levelSpan < 1 ? 0 : levelSpan;
            _levelXp = _levelSpan > 0 && levelXp > _levelSpan ? _levelSpan : Unknown(levelXp);
        }

        /// <summary>
        /// Clears the published values and level progress but leaves captured values in place for
        /// Read to fall back to.
        /// </summary>
        public static void Clear()
        {
            _published = false;
            _publishedGain = 0;
            _publishedTier = -1;
            _publishedNext = null;
            _publishedRemaining = -1;
            _publishedPromoted = false;
            _level = -1;
            _levelXp = -1;
            _levelSpan = 0;
        }

        internal static void SetVanilla(
            int gain, int beforeTier, string beforeName, int tier, string next, int remaining, bool promoted)
        {
            _captured = true;
            _capturedGain = gain;
            _capturedBeforeTier = Unknown(beforeTier);
            // beforeName is stored as given and compared ordinally in Read, whereas next is
            // blank-normalized through Name.
            _capturedBeforeName = beforeName;
            _capturedTier = Unknown(tier);
            _capturedNext = Name(next);
            _capturedRemaining = Unknown(remaining);
            _capturedPromoted = promoted;
        }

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

        internal static void Read(
            string displayedLabel,
            out int gain, out int tier, out string next, out int remaining, out bool promoted)
        {
            // Published values ignore displayedLabel. For captured values, a label exactly equal
            // to the captured before name yields the before tier, and any other label yields the
            // after tier.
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
                tier = _capturedBeforeName != null
                    && string.Equals(displayedLabel, _capturedBeforeName, System.StringComparison.Ordinal)
                    ? _capturedBeforeTier
                    : _capturedTier;
                next = _capturedNext;
                remaining = _capturedRemaining;
                promoted = _capturedPromoted;
                return;
            }

            // No source: the layer's own arithmetic applies.
            gain = 0;
            tier = -1;
            next = null;
            remaining = -1;
            promoted = false;
        }

        internal static void ReadLevel(out int level, out int levelXp, out int levelSpan)
        {
            level = _level;
            levelXp = _levelXp;
            levelSpan = _levelSpan;
        }

        private static int Unknown(int value)
        {
            // Folds every negative into the single -1 sentinel: Unknown(-7) is -1 and Unknown(0)
            // stays 0.
            return value >= 0 ? value : -1;
        }

        private static string Name(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }
}
