/*
 * Builds and edits the facility security line inside multi-line summary text. Current turns the
 * status port's answer into one of two fixed lines. WithoutStatus strips such a line from a
 * summary, and WithStatus strips it then appends the new line as the last row, so repeated calls
 * never stack lines.
 */
using System;

namespace TelleTec.Modules.Security
{
    /// <summary>
    /// The facility security status line and the one discipline every caller paints it
    /// through: the line stands on its own row below the caller's summary.
    /// </summary>
    public static class FacilitySecurityText
    {
        public const string Active = "FACILITY SECURITY: ACTIVE";
        public const string Inactive = "FACILITY SECURITY: INACTIVE";

        /// <summary>The current status line while the port has a known answer, empty
        /// otherwise.</summary>
        public static string Current
        {
            get
            {
                // An unknown answer is treated like an absent port: callers get empty, and
                // WithStatus then only removes an old line.
                return FacilitySecurityStatus.TryGetStatus(out bool known, out bool active) && known
                    ? active ? Active : Inactive
                    : string.Empty;
            }
        }

        /// <summary>
        /// Removes the first status line found in the summary - exact-line match, with either
        /// line ending - together with its line break. Returns the summary unchanged when no
        /// status line is present.
        /// </summary>
        public static string WithoutStatus(string summary)
        {
            summary = summary ?? string.Empty;
            int index = 0;
            while (index < summary.Length)
            {
                // Scans line by line; end is the next newline's index, or the text length for the
                // last line.
                int end = summary.IndexOf('\n', index);
                if (end < 0)
                {
                    end = summary.Length;
                }

                int length = end - index;
                bool hadTrailingNewline = end < summary.Length;
                // A carriage return before the newline is left out of the compared length, so a
                // CRLF line still matches exactly.
                if (hadTrailingNewline && length > 0 && summary[end - 1] == '\r')
                {
                    length--;
                }

                bool matched = (length == Active.Length
                        && string.CompareOrdinal(summary, index, Active, 0, length) == 0)
                    || (length == Inactive.Length
                        && string.CompareOrdinal(summary, index, Inactive, 0, length) == 0);
                if (matched)
                {
                    // A matched line that has its own newline is removed together with it.
                    // Example: A, newline, the active line, newline, B becomes A, newline, B.
                    if (hadTrailingNewline)
                    {
                        return summary.Remove(index, end - index + 1);
                    }

                    // A match on the last line has no newline after it, so the break before it,
                    // with any preceding carriage return, is cut instead; this leaves no trailing
                    // break, and a match that is the whole text gives empty.
                    int newStart = index == 0 ? 0 : index - 1;
                    if (newStart > 0 && summary[newStart - 1] == '\r')
                    {
                        newStart--;
                    }

                    return summary.Substring(0, newStart);
                }

                index = end + 1;
            }

            return summary;
        }

        /// <summary>
        /// Paints the status on its own row below the caller's summary, replacing any status
        /// line already present. An empty status just removes the old line.
        /// </summary>
        public static string WithStatus(string summary, string status)
        {
            string remainder = WithoutStatus(summary);
            if (!string.IsNullOrEmpty(status))
            {
                // No leading newline is added when nothing remains, so a status on an empty
                // summary is just the status line.
                return remainder.Length == 0 ? status : remainder + "\n" + status;
            }

            return remainder;
        }
    }
}
