/*
 * Reads one fixed config file under the BepInEx config folder and turns its ManualSetupListing
 * lines into entries, each with a display name, a normalized key and a moon list. NeedsRead
 * compares the file's write time with the time a caller recorded for its parsed copy, so the file
 * is re-parsed only on change. ReadSegments returns every segment in file order, while
 * ReadListings runs the same parse and then merges repeated keys. A missing file reads as no
 * lines, so both return an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TelleTec.Moons
{
    /// <summary>
    /// Whole-file access to Constellations' stock config file: callers keep their
    /// own copy and re-read the file when it changed since that copy.
    /// </summary>
    internal static class ConstellationConfigFile
    {
        private static string _filePath;

        internal static string FilePath
        {
            get
            {
                // The path is built on first use and reused afterwards; building it does not check
                // that the file exists.
                return _filePath ?? (_filePath = Path.Combine(
                    BepInEx.Paths.ConfigPath, "com.github.darmuh.LethalConstellations.cfg"));
            }
        }

        /// <summary>
        /// The cache check. The caller passes its copy's recorded write time and
        /// whether it holds a copy at all; true when it has no copy or the write
        /// time moved. Time resolution is the filesystem's, so this is a change
        /// signal, no stronger.
        /// </summary>
        internal static bool NeedsRead(bool hasCopy, DateTime copyWriteTimeUtc,
            out DateTime writeTimeUtc, out bool fileExists)
        {
            string path = FilePath;
            fileExists = File.Exists(path);
            // A missing file reports DateTime.MinValue, so a copy recorded with MinValue for an
            // absent file shows no change until the file appears.
            writeTimeUtc = fileExists ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            // Any difference counts as a change, including an older time after a file is restored;
            // an edit that leaves the write time equal goes unseen.
            return !hasCopy || writeTimeUtc != copyWriteTimeUtc;
        }

        /// <summary>
        /// The manual-setup listing with one entry per constellation key
        /// (normalized via <paramref name="normalizeKey"/>, case-insensitive); a
        /// later duplicate replaces the earlier entry in its position.
        /// </summary>
        internal static List<ConstellationListing> ReadListings(Func<string, string> normalizeKey)
        {
            return ConstellationListing.ParseManualSetupListing(ReadLines(), normalizeKey);
        }

        /// <summary>
        /// The listing entries in file order, duplicates kept.
        /// </summary>
        internal static List<ConstellationListing> ReadSegments(Func<string, string> normalizeKey)
        {
            return ConstellationListing.ParseManualSetupSegments(ReadLines(), normalizeKey);
        }

        private static string[] ReadLines()
        {
            string path = FilePath;
            // A missing file yields an empty array, which both parsers turn into an empty list.
            // Read errors are not caught here and reach the caller.
            return File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>();
        }
    }

    /// <summary>
    /// One constellation's manual setup: its normalized <see cref="Key"/>, the
    /// spelling <see cref="DisplayName"/> to show, and its member moons in file
    /// order.
    /// </summary>
    internal sealed class ConstellationListing
    {
        /// <summary>
        /// Key is normalizeKey applied to DisplayName; merging compares keys ignoring case.
        /// </summary>
        internal string Key;
        internal string DisplayName;
        /// <summary>
        /// For parsed entries this holds trimmed, non-blank names and is never empty, since the
        /// parser skips memberless segments.
        /// </summary>
        internal List<string> Moons;

        /// <summary>
        /// Collapses the parsed segments to one entry per key (OrdinalIgnoreCase).
        /// A later duplicate replaces the earlier entry but keeps its position.
        /// </summary>
        internal static List<ConstellationListing> ParseManualSetupListing(IEnumerable<string> cfgLines,
            Func<string, string> normalizeKey)
        {
            // Example with an identity normalizer: segments Alpha:[a], Beta:[b], alpha:[c] give
            // [alpha:[c], Beta:[b]]. The last "alpha" replaces the first at index 0.
            var listings = new List<ConstellationListing>();
            var indexByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (ConstellationListing listing in ParseManualSetupSegments(cfgLines, normalizeKey))
            {
                if (indexByKey.TryGetValue(listing.Key, out int existing))
                {
                    // The replacement keeps the first position but takes the later display name
                    // and moons whole; moon lists are not merged.
                    listings[existing] = listing;
                }
                else
                {
                    indexByKey.Add(listing.Key, listings.Count);
                    listings.Add(listing);
                }
            }
            return listings;
        }

        /// <summary>
        /// The raw segment parse: lines starting with <c>ManualSetupListing</c>
        /// (OrdinalIgnoreCase), the text after the first '=' split by ';' into
        /// <c>name:moon,moon</c> segments. One entry per segment in file order,
        /// duplicates kept; segments without a name or without members are skipped.
        /// </summary>
        internal static List<ConstellationListing> ParseManualSetupSegments(IEnumerable<string> cfgLines,
            Func<string, string> normalizeKey)
        {
            // Example: "ManualSetupListing = Inner:Vow, Ex ; Outer: ; :Adam" yields one entry,
            // Inner with [Vow, Ex]. Outer is dropped because its members are blank, and ":Adam" is
            // dropped because it has no name.
            var listings = new List<ConstellationListing>();
            foreach (string rawLine in cfgLines)
            {
                string line = rawLine.Trim();
                // This is a prefix test, so keys such as "ManualSetupListingExtra" are parsed too,
                // while lines starting with '#' fail it and are skipped.
                if (!line.StartsWith("ManualSetupListing", StringComparison.OrdinalIgnoreCase)) continue;
                int equals = line.IndexOf('=');
                if (equals < 0) continue;
                // Only the first '=' splits the line, so later '=' signs stay in the value text.
                string rhs = line.Substring(equals + 1).Trim();
                foreach (string segment in rhs.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // The first ':' separates the name from the members; further colons remain
                    // part of the member text.
                    int colon = segment.IndexOf(':');
                    if (colon < 0) continue;
                    string name = segment.Substring(0, colon).Trim();
                    var members = new List<string>();
                    foreach (string raw in segment.Substring(colon + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string moon = raw.Trim();
                        if (!string.IsNullOrWhiteSpace(moon)) members.Add(moon);
                    }
                    if (string.IsNullOrWhiteSpace(name) || members.Count == 0) continue;
                    // normalizeKey runs only for kept segments, and DisplayName keeps the trimmed
                    // original spelling.
                    listings.Add(new ConstellationListing { Key = normalizeKey(name), DisplayName = name, Moons = members });
                }
            }
            return listings;
        }
    }
}
