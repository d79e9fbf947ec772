/*
 * Turns the game's free-form round notes into display lines for the report's NOTES list. Split
 * walks the text one newline-delimited line at a time, and AddLine trims each line, drops blank
 * and heading lines and strips one leading marker character. ComposeProgression fills one output
 * list in three passes: written lines that match no XP source, then award lines taken from the
 * original text, then one badge line per parseable "label: N XP" source. AppendDistinct removes
 * duplicates in the first two passes, while the XP lines are added directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// One line of the round report's NOTES section, with the XP the line shows on its own badge.
    /// </summary>
    public readonly struct HudRoundEndNoteLine
    {
        /// <summary>
        /// Zero or negative XP is stored as 0 and a null text as empty, so Text is never null and
        /// Xp never negative.
        /// </summary>
        public HudRoundEndNoteLine(string text, int xp = 0)
        {
            Text = text ?? string.Empty;
            Xp = xp > 0 ? xp : 0;
        }

        public string Text { get; }

        /// <summary>The XP the report shows on the line's own badge; zero for ordinary notes.</summary>
        public int Xp { get; }
    }

    /// <summary>
    /// The notes the round report shows: the game's notes text minus its "Notes:" and
    /// "Cause of Death:" headings and each line's leading "* " or "> " marker, plus the award
    /// lines (Most profitable / Most paranoid / Sustained the most injuries / Laziest employee).
    /// Pure text logic, kept apart from the Unity-bound renderer.
    /// </summary>
    public static class HudRoundEndNotes
    {
        private const string NotesHeading = "Notes:";
        private const string CauseOfDeathHeading = "Cause of Death:";

        /// <summary>Splits the game-authored notes text into display lines: drops its headings
        /// and each line's leading list marker (the list is drawn unmarked).</summary>
        public static void Split(string notes, List<HudRoundEndNoteLine> into)
        {
            // The list is cleared before the blank check, so blank or null notes leave it empty
            // rather than untouched.
            into.Clear();
            if (string.IsNullOrWhiteSpace(notes))
                return;
            int start = 0;
            // The loop also runs when start equals Length, so text ending in a newline yields one
            // last empty range, which AddLine drops. After the final line, start becomes Length +
            // 1 and the loop ends. For "Notes:\n* A\r\n> B" this adds "A" and "B": the heading is
            // dropped and the carriage return is trimmed as whitespace.
            while (start <= notes.Length)
            {
                int end = notes.IndexOf('\n', start);
                if (end < 0) end = notes.Length;
                AddLine(notes, start, end, into);
                start = end + 1;
            }
        }

        private static void AddLine(string notes, int start, int end, List<HudRoundEndNoteLine> into)
        {
            while (start < end && char.IsWhiteSpace(notes[start])) start++;
            while (end > start && char.IsWhiteSpace(notes[end - 1])) end--;
            // A heading matches only when it fills the whole trimmed line, case-insensitively, so
            // "notes:" is dropped but "Notes: late" is kept.
            if (end - start == 0 || IsHeading(notes, start, end, NotesHeading)
                                 || IsHeading(notes, start, end, CauseOfDeathHeading))
                return;
            // Only one marker character is removed: "** A" becomes "* A", and a line that held
            // only a marker is dropped.
            if (notes[start] == '*' || notes[start] == '>')   // the "* " entry and "> " quote markers
            {
                start++;
                while (start < end && char.IsWhiteSpace(notes[start])) start++;
                if (end - start == 0) return;
            }
            into.Add(new HudRoundEndNoteLine(notes.Substring(start, end - start)));
        }

        /// <summary>Copies only the performance-award lines of an unsplit notes text into a
        /// NOTES list, skipping any line already present.</summary>
        public static void AppendAwards(string original, List<HudRoundEndNoteLine> into)
        {
            if (string.IsNullOrWhiteSpace(original))
                return;
            // Splitting into a fresh list keeps the caller's list intact, since Split clears its
            // target.
            List<HudRoundEndNoteLine> source = new List<HudRoundEndNoteLine>();
            Split(original, source);
            foreach (HudRoundEndNoteLine line in source)
            {
                // Trailing periods are ignored but the title match is case-sensitive; the added
                // line keeps its periods.
                string title = line.Text.TrimEnd('.');
                if (title == "Most profitable" || title == "The laziest employee"
                    || title == "The most paranoid employee" || title == "Sustained the most injuries")
                    AppendDistinct(line.Text, into);
            }
        }

        /// <summary>Adds <paramref name="text"/> unless an existing line already carries it
        /// (compared case-insensitively, ignoring trailing periods).</summary>
        public static void AppendDistinct(string text, List<HudRoundEndNoteLine> into)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            // This is a linear scan over the existing lines; "Most profitable." and "most
            // profitable" count as the same line.
            for (int i = 0; i < into.Count; i++)
                if (string.Equals(into[i].Text.TrimEnd('.'), text.TrimEnd('.'), StringComparison.OrdinalIgnoreCase))
                    return;
            into.Add(new HudRoundEndNoteLine(text));
        }

        /// <summary>Composes the NOTES list: the written notes' lines that match no source line,
        /// then the original's award lines, then one XP line per source line of the form
        /// "label: N XP".</summary>
        public static void ComposeProgression(string original, string written,
            IReadOnlyList<string> sources, List<HudRoundEndNoteLine> into)
        {
            List<HudRoundEndNoteLine> written_ = new List<HudRoundEndNoteLine>();
            Split(written, written_);
            into.Clear();
            foreach (HudRoundEndNoteLine line in written_)
            {
                bool sourced = false;
                for (int i = 0; sources != null && i < sources.Count; i++)
                {
                    // Written lines are compared ordinally with the raw source strings after Split
                    // has trimmed them and stripped any marker, so a source hides only a written
                    // line it equals exactly.
                    if (line.Text == sources[i]) { sourced = true; break; }
                }

                if (!sourced) AppendDistinct(line.Text, into);
            }

            AppendAwards(original, into);

            // A "label: N XP" source line becomes a line with its XP on the badge.
            for (int i = 0; sources != null && i < sources.Count; i++)
            {
                // These lines go in with Add, not AppendDistinct, so they skip the duplicate
                // check.
                string source = sources[i];
                if (string.IsNullOrEmpty(source) || !source.EndsWith(" XP", StringComparison.Ordinal))
                    continue;
                int divider = source.LastIndexOf(": ", StringComparison.Ordinal);
                int xp;
                // For "Scrap: 120 XP" (length 13) the divider is 5 and the number is the 3
                // characters from index 7. The divider + 5 check keeps that length at least one
                // and divider > 0 keeps a non-empty label. NumberStyles.None accepts only digits,
                // so a sign, space or separator skips the line.
                if (divider > 0 && divider + 5 < source.Length
                    && int.TryParse(source.Substring(divider + 2, source.Length - divider - 5),
                        NumberStyles.None, CultureInfo.InvariantCulture, out xp) && xp > 0)
                    into.Add(new HudRoundEndNoteLine(source.Substring(0, divider), xp));
            }
        }

        /// <summary>
        /// The length check comes first, so the compare covers exactly the trimmed line.
        /// </summary>
        private static bool IsHeading(string notes, int start, int end, string heading) =>
            end - start == heading.Length
            && string.Compare(notes, start, heading, 0, heading.Length, StringComparison.OrdinalIgnoreCase) == 0;
    }
}
