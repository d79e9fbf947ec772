/*
 * Locates the moon name in a terminal row and checks whether an alias sits there as a complete
 * token. It also orders alias candidates so that longer aliases come first, with ambiguous ones
 * removed. A row must start, after whitespace and any <...> tag runs, with '*', and the name
 * follows after more of the same. Other helpers find a named loaded assembly and screen reflected
 * properties and displayed names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TelleTec.Moons
{
    /// <summary>
    /// Terminal moon-row text helpers. They read and filter rows and never mutate
    /// catalogue or terminal data; row policy stays with callers.
    /// </summary>
    internal static class MoonRowText
    {
        /// <summary>
        /// Pairs an alias with a conflict key and a caller payload. DedupeLongestFirst uses the key
        /// to tell harmless repeats of an alias from ambiguous ones.
        /// </summary>
        internal readonly struct Candidate<TPayload>
        {
            internal Candidate(string alias, string conflictKey, TPayload payload)
            {
                Alias = alias;
                ConflictKey = conflictKey;
                Payload = payload;
            }

            internal string Alias
            {
                get;
            }

            internal string ConflictKey
            {
                get;
            }

            internal TPayload Payload
            {
                get;
            }
        }

        private const string TerminalStuffAssemblyName = "darmuhsTerminalStuff";

        internal static readonly string[] CatalogueTypeNames = new[]
        {
            "TerminalUtils.Nodes.MoonCatalogue",
            "TerminalFormatter.Nodes.Moons"
        };

        /// <summary>
        /// Example: for "  &lt;color=red&gt;* &lt;b&gt;Experimentation" the result is the index of
        /// 'E'. A row whose first visible character is not '*', or that has nothing visible after
        /// the '*', gives -1.
        /// </summary>
        internal static int FindMoonNameStart(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return -1;
            int cursor = SkipWhitespaceAndRichTextTags(line, 0);
            if (cursor >= line.Length || line[cursor] != '*') return -1;
            cursor = SkipWhitespaceAndRichTextTags(line, cursor + 1);
            return cursor < line.Length ? cursor : -1;
        }

        /// <summary>
        /// Alternates between skipping whitespace and skipping one &lt;...&gt; run until a visible
        /// character appears. Any '&lt;' counts as a tag start, and one with no closing '&gt;'
        /// consumes the rest of the line, so the result can equal line.Length.
        /// </summary>
        private static int SkipWhitespaceAndRichTextTags(string line, int index)
        {
            while (index < line.Length)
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

            return index;
        }

        /// <summary>
        /// Example: in "* Assurance 120" the name starts at index 2. Alias "Ass" finds the text but
        /// fails because 'u' follows it, while "Assurance" succeeds because a space follows.
        /// </summary>
        internal static bool MatchesAtMoonName(string line, int moonNameStart, string alias)
        {
            // Checking the length first keeps the IndexOf start in range and rejects aliases
            // longer than the rest of the row.
            if (moonNameStart < 0 || moonNameStart + alias.Length > line.Length)
            {
                return false;
            }

            // IndexOf searches onward from the start, so comparing its result with the start
            // rejects hits found later in the row.
            if (line.IndexOf(alias, moonNameStart, StringComparison.OrdinalIgnoreCase) != moonNameStart)
            {
                return false;
            }

            // A moon name owns its complete token. This keeps shorter aliases from
            // matching a longer node's prefix: @kge is not @kgedyodiv.
            int end = moonNameStart + alias.Length;
            return end >= line.Length || !IsNameCharacter(line[end]);
        }

        /// <summary>
        /// '_' and '-' count as part of a name, so "Vow-2" is one token and the alias "Vow" does
        /// not match it.
        /// </summary>
        private static bool IsNameCharacter(char value)
        {
            return char.IsLetterOrDigit(value)
                || value == '_'
                || value == '-';
        }

        /// <summary>
        /// Keeps the first candidate for each alias, compared ignoring case. A later candidate with
        /// the same alias but a different conflict key marks the alias ambiguous, and its kept
        /// entry is dropped. Example: ("Vow","A"), ("vow","B"), ("Ex","C"), ("Ex","C") leaves only
        /// one "Ex", because "Vow" conflicts and the second "Ex" is a plain repeat.
        /// </summary>
        internal static List<Candidate<TPayload>> DedupeLongestFirst<TPayload>(
            List<Candidate<TPayload>> candidates,
            StringComparer conflictComparer)
        {
            var unique = new List<Candidate<TPayload>>();
            var indexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var conflicting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < candidates.Count; index++)
            {
                Candidate<TPayload> candidate = candidates[index];
                int existing;
                if (!indexes.TryGetValue(candidate.Alias, out existing))
                {
                    indexes.Add(candidate.Alias, unique.Count);
                    unique.Add(candidate);
                }
                else if (!conflictComparer.Equals(unique[existing].ConflictKey, candidate.ConflictKey))
                {
                    conflicting.Add(candidate.Alias);
                }
            }

            if (conflicting.Count > 0)
            {
                // Removal waits until the loop ends so that every conflict is seen before the kept
                // entry goes.
                unique.RemoveAll(candidate => conflicting.Contains(candidate.Alias));
            }

            // The order is longest alias first, then alphabetical ignoring case. The surviving
            // aliases are unique ignoring case, so the comparer never ties and the unstable
            // List.Sort gives a fixed order.
            unique.Sort((left, right) =>
            {
                int length = right.Alias.Length.CompareTo(left.Alias.Length);
                return length != 0
                    ? length
                    : string.Compare(left.Alias, right.Alias, StringComparison.OrdinalIgnoreCase);
            });
            return unique;
        }

        internal static Assembly FindTerminalStuffAssembly()
        {
            // Compares the simple assembly name ordinally and case-sensitively against loaded
            // assemblies; null when none matches.
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a =>
                a.GetName().Name == TerminalStuffAssemblyName);
        }

        /// <summary>
        /// Accepts only readable, non-indexed properties of exactly type string, so the property
        /// can be read with no index arguments and its value treated as a string.
        /// </summary>
        internal static bool IsStringProperty(PropertyInfo property)
        {
            return property != null
                && property.CanRead
                && property.PropertyType == typeof(string)
                && property.GetIndexParameters().Length == 0;
        }

        /// <summary>
        /// Null or empty also counts as concealed; the two placeholder labels are compared exactly
        /// and case-sensitively.
        /// </summary>
        internal static bool IsConcealed(string name)
        {
            return string.IsNullOrEmpty(name)
                || name == "[ ??? ]"
                || name == "[ROUTE LOCKED]";
        }
    }
}
