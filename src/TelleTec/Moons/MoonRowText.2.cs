/*
 * Parses terminal lines to find where a moon name begins and tests whether an alias sits exactly
 * at that offset, ending on a non-name character. DedupeLongestFirst prepares a list of alias
 * candidates for matching one after another at that offset. The remaining members find an already
 * loaded assembly by simple name, list type names for reflection lookups, keep only plain readable
 * string properties and recognise empty names and two fixed literals.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace TelleTec.Moons
{
    // Text convention for terminal moon rows: optional whitespace/rich-text tags, an asterisk, optional
    // whitespace/rich-text tags, then the moon name.
    internal static class MoonRowText
    {
        /// <summary>
        /// Returns the index of the first name character after the asterisk. It returns -1 for
        /// blank lines, for lines whose first visible character is not '*', and for lines that end
        /// at or right after the asterisk. Example: in '  &lt;b&gt;* &lt;/b&gt;Moon' it skips the
        /// spaces and &lt;b&gt;, finds '*' at 5, skips ' &lt;/b&gt;' and returns 11.
        /// </summary>
        internal static int FindMoonNameStart(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return -1;
            }

            int cursor = SkipWhitespaceAndRichTextTags(line, 0);
            if (cursor >= line.Length || line[cursor] != '*')
            {
                return -1;
            }

            cursor = SkipWhitespaceAndRichTextTags(line, cursor + 1);
            return cursor < line.Length ? cursor : -1;
        }

        /// <summary>
        /// Alternately skips whitespace and any '&lt;' to '&gt;' run, which need not be a real tag,
        /// until another character appears. An unclosed '&lt;' consumes the rest of the line, so
        /// FindMoonNameStart then sees index == Length and returns -1.
        /// </summary>
        private static int SkipWhitespaceAndRichTextTags(string line, int index)
        {
            while (true)
            {
                while (index < line.Length && char.IsWhiteSpace(line[index]))
                {
                    index++;
                }

                if (index >= line.Length || line[index] != '<')
                {
                    return index;
                }

                int tagEnd = line.IndexOf('>', index + 1);
                if (tagEnd < 0)
                {
                    return line.Length;
                }

                index = tagEnd + 1;
            }
        }

        /// <summary>
        /// The alias must start exactly at moonNameStart, ignoring case, and be followed by the end
        /// of the line or a character other than a letter, digit, '_' or '-'. A later occurrence
        /// found by IndexOf gives a different index and fails. Example: alias 'Ex' matches 'Ex
        /// (Rainy)' but not 'Ex-2' or 'Exa'.
        /// </summary>
        internal static bool MatchesAtMoonName(string line, int moonNameStart, string alias)
        {
            if (moonNameStart < 0 || moonNameStart + alias.Length > line.Length)
            {
                return false;
            }

            if (line.IndexOf(alias, moonNameStart, StringComparison.OrdinalIgnoreCase) != moonNameStart)
            {
                return false;
            }

            int terminator = moonNameStart + alias.Length;
            return terminator >= line.Length || !IsNameCharacter(line[terminator]);
        }

        private static bool IsNameCharacter(char value)
        {
            return char.IsLetterOrDigit(value) || value == '_' || value == '-';
        }

        /// <summary>
        /// Pairs an alias with the key used to detect conflicts, plus a payload that deduplication
        /// carries along unchanged.
        /// </summary>
        internal readonly struct Candidate<TPayload>
        {
            internal Candidate(string alias, string conflictKey, TPayload payload)
            {
                Alias = alias;
                ConflictKey = conflictKey;
                Payload = payload;
            }

            internal string Alias { get; }
            internal string ConflictKey { get; }
            internal TPayload Payload { get; }
        }

        // Keep the first occurrence of an alias, drop aliases claimed by conflicting keys, and sort longest aliases
        // first so a longer alias wins over its prefix at the same offset.
        internal static List<Candidate<TPayload>> DedupeLongestFirst<TPayload>(List<Candidate<TPayload>> candidates, StringComparer conflictComparer)
        {
            List<Candidate<TPayload>> deduped = new List<Candidate<TPayload>>();
            Dictionary<string, int> firstByAlias = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> conflicting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // An alias seen again with an equal ConflictKey is a plain duplicate and is dropped.
            // An alias seen with a different key is marked, and after the loop every entry with
            // that alias is removed, the first one included. Example: ('Ex', k1), ('Ex', k1),
            // ('Ex', k2) leaves no 'Ex' at all.
            for (int index = 0; index < candidates.Count; index++)
            {
                Candidate<TPayload> candidate = candidates[index];
                if (!firstByAlias.TryGetValue(candidate.Alias, out int existingIndex))
                {
                    firstByAlias.Add(candidate.Alias, deduped.Count);
                    deduped.Add(candidate);
                }
                else if (!conflictComparer.Equals(deduped[existingIndex].ConflictKey, candidate.ConflictKey))
                {
                    conflicting.Add(candidate.Alias);
                }
            }

            if (conflicting.Count > 0)
            {
                deduped.RemoveAll(candidate => conflicting.Contains(candidate.Alias));
            }

            // Aliases of equal length sort alphabetically ignoring case. Aliases are unique
            // ignoring case by this point, so the result does not depend on input order.
            deduped.Sort((left, right) =>
            {
                int byLength = right.Alias.Length.CompareTo(left.Alias.Length);
                return byLength == 0 ? string.Compare(left.Alias, right.Alias, StringComparison.OrdinalIgnoreCase) : byLength;
            });

            return deduped;
        }

        internal static readonly string[] CatalogueTypeNames =
        {
            "TerminalUtils.Nodes.MoonCatalogue",
            "TerminalFormatter.Nodes.Moons"
        };

        private const string TerminalStuffAssemblyName = "darmuhsTerminalStuff";

        /// <summary>
        /// Compares the simple assembly name exactly and case-sensitively among the assemblies
        /// already loaded, and returns null if none matches.
        /// </summary>
        internal static Assembly FindTerminalStuffAssembly()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == TerminalStuffAssemblyName);
        }

        // Readable, non-indexed string properties only.
        internal static bool IsStringProperty(PropertyInfo property)
        {
            return property != null && property.CanRead && property.PropertyType == typeof(string) && property.GetIndexParameters().Length == 0;
        }

        /// <summary>
        /// Null, empty and the two exact literals count as concealed. The comparison is ordinal, so
        /// a different case or spacing does not count.
        /// </summary>
        internal static bool IsConcealed(string name)
        {
            return string.IsNullOrEmpty(name) || name == "[ ??? ]" || name == "[ROUTE LOCKED]";
        }
    }
}
