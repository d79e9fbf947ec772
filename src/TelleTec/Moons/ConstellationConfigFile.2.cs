/*
 * Locates one config file under the BepInEx config directory and turns its ManualSetupListing
 * lines into constellation records. NeedsRead lets a caller that holds a parsed copy compare the
 * write time it stored with the file's current one. ReadListings and ReadSegments read the lines
 * and hand them to the parsers on ConstellationListing. ParseManualSetupSegments yields every
 * key:moons segment in file order, and ParseManualSetupListing folds those so each normalized key
 * appears once. A missing file reads as no lines, so every result is then an empty list.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using System.IO;

namespace TelleTec.Moons
{
    // One shared file path and parser for LethalConstellations' on-disk config.
    internal static class ConstellationConfigFile
    {
        /// <summary>
        /// Filled on the first FilePath read and reused for every later call.
        /// </summary>
        private static string _filePath;

        internal static string FilePath
        {
            get { return _filePath ?? (_filePath = Path.Combine(Paths.ConfigPath, "com.github.darmuh.LethalConstellations.cfg")); }
        }

        /// <summary>
        /// Returns true when there is no copy or when the current write time differs in either
        /// direction from the stored one. A missing file reports DateTime.MinValue. A copy recorded
        /// while the file existed therefore turns stale once the file is deleted, and a copy
        /// recorded while the file was missing stays valid until the file appears.
        /// </summary>
        internal static bool NeedsRead(bool hasCopy, DateTime copyWriteTimeUtc, out DateTime writeTimeUtc, out bool fileExists)
        {
            string path = FilePath;
            fileExists = File.Exists(path);
            writeTimeUtc = fileExists ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            return !hasCopy || writeTimeUtc != copyWriteTimeUtc;
        }

        internal static List<ConstellationListing> ReadListings(Func<string, string> normalizeKey)
        {
            return ConstellationListing.ParseManualSetupListing(ReadLines(), normalizeKey);
        }

        internal static List<ConstellationListing> ReadSegments(Func<string, string> normalizeKey)
        {
            return ConstellationListing.ParseManualSetupSegments(ReadLines(), normalizeKey);
        }

        private static string[] ReadLines()
        {
            string path = FilePath;
            // A missing file gives an empty array instead of an exception, so both parsers simply
            // return empty lists.
            return File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>();
        }
    }

    // One manually configured constellation: a normalized `Key`, the `DisplayName` as written in the config
    // and the moon aliases, in the config's order.
    internal sealed class ConstellationListing
    {
        internal string Key;
        internal string DisplayName;
        internal List<string> Moons;

        // `ManualSetupListing = Key:Moon,Moon;Key:Moon` on one line. When a key repeats, the first entry keeps its
        // position and a later entry with the same key replaces it there.
        internal static List<ConstellationListing> ParseManualSetupListing(IEnumerable<string> cfgLines, Func<string, string> normalizeKey)
        {
            List<ConstellationListing> listings = new List<ConstellationListing>();
            // The lookup ignores case, so normalized keys that differ only in case also collapse.
            // Example with an identity normalizer: segments A:x, B:y, a:z map A to 0 and B to 1,
            // then a:z overwrites slot 0, giving [a:z, B:y].
            Dictionary<string, int> indexByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (ConstellationListing entry in ParseManualSetupSegments(cfgLines, normalizeKey))
            {
                int index;
                if (indexByKey.TryGetValue(entry.Key, out index))
                {
                    listings[index] = entry;
                    continue;
                }

                indexByKey.Add(entry.Key, listings.Count);
                listings.Add(entry);
            }

            return listings;
        }

        /// <summary>
        /// Takes each line whose trimmed text starts with ManualSetupListing in any case, so longer
        /// setting names with that prefix match too. It splits the text after the first '=' on ';'
        /// and cuts each segment at its first ':' into a key and comma-separated moons. Segments
        /// with no colon, a blank key or no non-blank moon are dropped, and duplicates are kept in
        /// file order. Example: 'ManualSetupListing = Alpha: Moon1 , ;Beta' gives one entry, Alpha
        /// with [Moon1].
        /// </summary>
        internal static List<ConstellationListing> ParseManualSetupSegments(IEnumerable<string> cfgLines, Func<string, string> normalizeKey)
        {
            List<ConstellationListing> listings = new List<ConstellationListing>();
            foreach (string rawLine in cfgLines)
            {
                string line = rawLine.Trim();
                if (!line.StartsWith("ManualSetupListing", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                int eq = line.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }

                string[] constellations = line.Substring(eq + 1).Trim().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string rawConstellation in constellations)
                {
                    int colon = rawConstellation.IndexOf(':');
                    if (colon < 0)
                    {
                        continue;
                    }

                    string key = rawConstellation.Substring(0, colon).Trim();
                    List<string> moons = new List<string>();
                    foreach (string rawMoon in rawConstellation.Substring(colon + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string moon = rawMoon.Trim();
                        if (!string.IsNullOrWhiteSpace(moon))
                        {
                            moons.Add(moon);
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(key) && moons.Count > 0)
                    {
                        listings.Add(new ConstellationListing { Key = normalizeKey(key), DisplayName = key, Moons = moons });
                    }
                }
            }

            return listings;
        }
    }
}
