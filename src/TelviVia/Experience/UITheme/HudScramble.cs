/*
 * Decides which characters a reveal leaves untouched, and supplies a seeded hash that picks
 * replacement glyphs, so the same seed, index and step always yield the same character.
 */
namespace TelviVia.Experience.UITheme
{
    // A deterministic kept-character filter and its glyph hash.
    internal static class HudScramble
    {
        internal const string Glyphs = "#%&@$?!<>/=+*ABCDEFGHJKLMNPQRSTUVWXYZ0123456789";
        internal const string Digits = "0123456789";

        /// <summary>
        /// Spaces and the listed punctuation are shown as they are during a scramble, and
        /// HudDecodeLine does not count them as glyphs.
        /// </summary>
        internal static bool IsKept(char c)
        {
            switch (c)
            {
                case ' ': case '#': case '-': case ':': case '[': case ']': case ',': case '.':
                case '·': case '×':
                    return true;
                default:
                    return false;
            }
        }

        // A multiplicative seed keeps different rows from needing different constants by
        // hand, and the xorshift-multiply finish spreads the low bits.
        internal static uint Hash(int seed, int index, int step)
        {
            // Each input is multiplied by its own constant and folded through Mix in turn;
            // unchecked lets the products wrap.
            uint h = Mix((uint)(seed * unchecked((int)0x9E3779B1)));
            h = Mix(h + (uint)(index * unchecked((int)0x85EBCA77)));
            h = Mix(h + (uint)(step * unchecked((int)0xC2B2AE3D)));
            return h;
        }

        internal static char Pick(string set, int seed, int index, int step)
        {
            // The modulo maps the hash onto the set, so the set must not be empty.
            return set[(int)(Hash(seed, index, step) % (uint)set.Length)];
        }

        /// <summary>
        /// Xor-shift and multiply rounds that fold the high bits into the low bits the modulo in
        /// Pick reads.
        /// </summary>
        static uint Mix(uint h)
        {
            h ^= h >> 16;
            h *= 0x85ebca6bu;
            h ^= h >> 13;
            h *= 0xc2b2ae35u;
            h ^= h >> 16;
            return h;
        }
    }
}
