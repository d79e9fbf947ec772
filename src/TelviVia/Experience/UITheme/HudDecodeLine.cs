/*
 * Builds the rich text for one line of a scrambled-text reveal. Begin sets the source text and a
 * first alpha run, and Run adds further alpha or colour runs by source index. Decode, Scramble or
 * Settle then render the line at a given step into a spare buffer. Colour and alpha tags are
 * emitted only when they change, and characters not yet locked are replaced by hashed glyphs. The
 * new buffer is swapped in only when its content differs, and Version is bumped so HudDecodeText
 * knows to push Chars and Length to the text component.
 */
using System;
using TMPro;

namespace TelviVia.Experience.UITheme
{
    // The decode's text for one line, built into a char buffer that is handed to
    // TMP_Text.SetCharArray, so a decode step allocates no string.
    internal sealed class HudDecodeLine
    {
        /// <summary>
        /// Written in place of any '&lt;' shown, so neither a scrambled glyph nor a source
        /// character can open a tag.
        /// </summary>
        const string EscapedOpen = "<noparse><</noparse>";
        const string ColourClose = "</color>";
        const int NoColour = -1;

        // Per source character in the worst case: a colour tag, an alpha tag, and an
        // escaped '<'.
        const int WorstCaseCharsPerGlyph = 46;

        // Most lines need only a few runs; more grow the arrays.
        const int InitialRuns = 4;

        /// <summary>
        /// XORed into Scramble's seed, so its hash inputs differ from Decode's for the same seed.
        /// </summary>
        const int HideSeed = 0x5bd1e995;
        const string Hex = "0123456789ABCDEF";

        /// <summary>
        /// The count of source characters that are not kept, which are the ones that scramble;
        /// LockStep spreads their lock steps over this count.
        /// </summary>
        int _glyphCount;
        int _runCount = 0;
        int[] _runStarts = new int[InitialRuns];
        float[] _runAlphas = new float[InitialRuns];
        int[] _runColours = new int[InitialRuns];

        char[] _chars;
        /// <summary>
        /// The spare buffer Emit writes into; it trades places with _chars after each emit that
        /// changes the text.
        /// </summary>
        char[] _next;
        int _length;
        string _text = string.Empty;

        internal HudDecodeLine(int capacity)
        {
            // Holds at least one character's worth, so a zero capacity still allocates; Begin
            // grows both buffers together when a longer text arrives.
            int needed = Math.Max(capacity, 1) * WorstCaseCharsPerGlyph;
            _chars = new char[needed];
            _next = new char[needed];
        }

        internal char[] Chars => _chars;
        internal int Length => _length;
        internal int Version { get; private set; }

        // A new source resets the colour runs to one run at zero.
        internal void Begin(string text, float alpha)
        {
            _text = text ?? string.Empty;
            // Example: a 10-character text needs a 460-char buffer.
            int needed = _text.Length * WorstCaseCharsPerGlyph;
            if (_chars.Length < needed)
            {
                _chars = new char[needed];
                _next = new char[needed];
            }
            _glyphCount = 0;
            for (int i = 0; i < _text.Length; i++)
            {
                if (!HudScramble.IsKept(_text[i])) _glyphCount++;
            }
            // Resets to a single run starting at 0 with the given alpha, because Emit reads run 0
            // for every line.
            _runCount = 0;
            Run(0, alpha);
            // Length goes to 0 and Version moves, so the line reads as empty until the next emit.
            _length = 0;
            Version++;
        }

        internal void Run(int start, float alpha)
        {
            Run(start, alpha, NoColour);
        }

        // A run that also carries a colour: the unlocked remainder reads out in its own colour
        // rather than fading uniformly. NoColour takes the closing tag, so every other
        // surface keeps the exact markup it always produced.
        internal void Run(int start, float alpha, int rgb)
        {
            // Doubling when full, as in 4 to 8 to 16, keeps adding runs cheap, and the three
            // arrays always stay the same length.
            if (_runCount == _runStarts.Length)
            {
                Array.Resize(ref _runStarts, _runCount * 2);
                Array.Resize(ref _runAlphas, _runCount * 2);
                Array.Resize(ref _runColours, _runCount * 2);
            }
            // Runs must be added with non-decreasing starts, because Emit only ever advances
            // through them forward.
            _runStarts[_runCount] = start;
            _runAlphas[_runCount] = alpha;
            _runColours[_runCount] = rgb;
            _runCount++;
        }

        internal bool Decode(int step, int firstLockStep, int lastLockStep, int seed, bool digitsOnly, float unlockedFactor)
        {
            // Below this step nothing is on screen yet.
            if (step < 0) return Clear();
            return Emit(Mode.Decode, step, firstLockStep, lastLockStep, seed, digitsOnly, unlockedFactor);
        }

        internal bool Scramble(int step, int seed, bool digitsOnly, float unlockedFactor)
        {
            return Emit(Mode.Scramble, step, 0, 0, seed ^ HideSeed, digitsOnly, unlockedFactor);
        }

        internal bool Settle()
        {
            // Settle shows every character as its source, and with unlockedFactor at 1 every alpha
            // stays at its run value.
            return Emit(Mode.Settle, 0, 0, 0, 0, false, 1f);
        }

        // The next show must start empty rather than flash whatever the last write left here.
        internal bool Clear()
        {
            // An already-empty line reports false, so the caller can skip a redundant write.
            if (_length == 0) return false;
            _length = 0;
            Version++;
            return true;
        }

        enum Mode { Decode, Scramble, Settle }

        bool Emit(Mode mode, int step, int firstLockStep, int lastLockStep, int seed, bool digitsOnly, float unlockedFactor)
        {
            // digitsOnly limits the scrambled glyphs to the ten digits.
            string set = digitsOnly ? "0123456789" : HudScramble.Glyphs;
            var buf = _next;
            int n = 0;
            int run = 0;
            int glyph = 0;

            int prevAlpha = -1;
            int prevColour = NoColour;

            for (int i = 0; i < _text.Length;)
            {
                while (run + 1 < _runCount && _runStarts[run + 1] <= i) run++;

                char c = _text[i];
                char glyphShown = c;
                float alpha = _runAlphas[run];

                if (!HudScramble.IsKept(c))
                {
                    // A glyph locks once step reaches its LockStep; for example, with 3 glyphs,
                    // first 2 and last 6, glyph 0 locks at 2, glyph 1 at 4 and glyph 2 at 6.
                    if (mode == Mode.Settle || (mode == Mode.Decode && step >= HudMotionStep.LockStep(glyph, _glyphCount, firstLockStep, lastLockStep)))
                    {
                        glyph++;
                    }
                    else
                    {
                        // An unlocked glyph is hashed from seed, source index and step, so it
                        // changes each step but repeats for the same inputs, and its alpha is
                        // scaled by unlockedFactor.
                        glyphShown = HudScramble.Pick(set, seed, i, step);
                        alpha *= unlockedFactor;
                        glyph++;
                    }
                }

                int colour = _runColours[run];
                if (colour != prevColour)
                {
                    if (colour != NoColour)
                    {
                        buf[n++] = '<'; buf[n++] = 'c'; buf[n++] = 'o'; buf[n++] = 'l'; buf[n++] = 'o'; buf[n++] = 'r';
                        buf[n++] = '='; buf[n++] = '#';
                        // Writes six hex digits from bit 20 down, so only the low 24 bits of rgb
                        // appear; for example, 0xFF8000 writes FF8000.
                        for (int shift = 20; shift >= 0; shift -= 4) buf[n++] = Hex[(colour >> shift) & 15];
                        buf[n++] = '>';
                    }
                    else
                    {
                        // Returning to NoColour closes the open colour tag; prevColour starts at
                        // NoColour, so a line with no colour runs never emits a closing tag.
                        for (int k = 0; k < ColourClose.Length; k++) buf[n++] = ColourClose[k];
                    }
                    prevColour = colour;
                    prevAlpha = -1;   // a colour change reopens the colour tag, so the alpha tag must be reissued
                }

                // Example: alpha 0.5 gives 128, written as <alpha=#80>.
                int a8 = AlphaByte(alpha);
                if (a8 != prevAlpha)
                {
                    buf[n++] = '<'; buf[n++] = 'a'; buf[n++] = 'l'; buf[n++] = 'p'; buf[n++] = 'h'; buf[n++] = 'a'; buf[n++] = '=';
                    buf[n++] = '#'; buf[n++] = Hex[a8 >> 4]; buf[n++] = Hex[a8 & 15]; buf[n++] = '>';
                    prevAlpha = a8;
                }

                if (glyphShown == '<')
                {
                    for (int k = 0; k < EscapedOpen.Length; k++) buf[n++] = EscapedOpen[k];
                }
                else
                {
                    buf[n++] = glyphShown;
                }

                i++;
            }

            // An identical result leaves _chars, _length and Version untouched and reports false,
            // so the text component is not rewritten.
            if (n == _length && SameChars(_chars, buf, n)) return false;

            // Swapping the two arrays avoids a copy on every decode.
            _next = _chars;
            _chars = buf;
            _length = n;
            Version++;
            return true;
        }

        static bool SameChars(char[] a, char[] b, int length)
        {
            for (int i = 0; i < length; i++)
            {
                if (a[i] != b[i]) return false;
            }
            return true;
        }

        // Round-half-up, clamped.
        static int AlphaByte(float alpha)
        {
            // Example: 1.2 gives 306 and clamps to 255, while -0.1 gives -25 and clamps to 0.
            int b = (int)(alpha * 255f + 0.5f);
            return b < 0 ? 0 : b > 255 ? 255 : b;
        }
    }
}
