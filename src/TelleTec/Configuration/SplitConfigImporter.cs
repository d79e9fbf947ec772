/*
 * ImportOnceSafely runs ImportOnce and turns any exception into one error log, so a failed import
 * never stops startup. ImportOnce parses the destination and stops if its marker already holds an
 * integer of 1 or more. Otherwise every destination key is marked as claimed, each existing source
 * is parsed and its keys mapped onto destination keys, and each target goes to the first line that
 * claims it. Claimed values are appended grouped by section, the marker is appended last, and the
 * text is swapped in through a temporary file before the ConfigFile reloads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace TelleTec.Configuration;

/// <summary>
/// Imports values from legacy config files into a split destination file once, then records a migration
/// marker. Values already in the destination win, and legacy source files are never modified.
/// </summary>
internal static class SplitConfigImporter
{
    /// <summary>
    /// Written as the marker value after each completed import.
    /// </summary>
    internal const int CurrentImportVersion = 1;
    internal const string MigrationSection = "00 - Split Migration";
    internal const string MigrationVersionKey = "LegacyConfigImportVersion";

    /// <summary>
    /// Catches everything, including the ArgumentException for a bad destination name, and logs
    /// only the exception's type name; a null log makes the failure silent. A throw before
    /// WriteAtomic leaves the destination as it was.
    /// </summary>
    internal static void ImportOnceSafely(
        ConfigFile config,
        ManualLogSource log,
        string owner,
        string destinationFileName,
        params SplitConfigImportSource[] sources)
    {
        try
        {
            ImportOnce(config, log, owner, destinationFileName, sources);
        }
        catch (Exception exception)
        {
            log?.LogError(
                $"{owner} legacy config import did not finish ({exception.GetType().Name}); " +
                "startup will continue and every legacy source file remains untouched.");
        }
    }

    private static void ImportOnce(
        ConfigFile config,
        ManualLogSource log,
        string owner,
        string destinationFileName,
        IReadOnlyList<SplitConfigImportSource> sources)
    {
        // Only a bare file name passes: for "sub/a.cfg", Path.GetFileName returns "a.cfg", the
        // ordinal compare fails and the call throws, so the destination always sits directly in
        // Paths.ConfigPath.
        if (string.IsNullOrWhiteSpace(destinationFileName) ||
            !string.Equals(
                destinationFileName,
                Path.GetFileName(destinationFileName),
                StringComparison.Ordinal))
        {
            throw new ArgumentException("The destination must be a config file name.", nameof(destinationFileName));
        }

        string destinationPath = Path.Combine(Paths.ConfigPath, destinationFileName);
        // A missing destination reads as empty text, so the rewrite creates a file holding only
        // the imported values and the marker.
        string destinationText = File.Exists(destinationPath) ? File.ReadAllText(destinationPath) : string.Empty;
        var destinationValues = ReadDestinationValues(destinationText);
        // The marker must parse as an invariant integer: "1" or "3" ends the import here, while
        // "0", "x" or a missing key lets it run again.
        if (destinationValues.TryGetValue(
                new ConfigKey(MigrationSection, MigrationVersionKey),
                out string markerText) &&
            int.TryParse(
                markerText,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int markerVersion) &&
            markerVersion >= 1)
        {
            return;
        }

        // Seeding with the destination keys is what makes destination values win: a source line
        // that maps onto one of them fails claimed.Add and counts as skipped.
        var claimedKeys = new HashSet<ConfigKey>(destinationValues.Keys);
        var importedValues = new List<ImportedValue>();
        int sourcesRead = 0;
        int skippedCollisions = 0;
        int ignoredUnconsumed = 0;
        int invalidOwnedLines = 0;

        // Sources run in array order and share claimedKeys, so when two sources map onto one
        // target the earlier source's value is kept. A null array means no sources, but the marker
        // is still written.
        foreach (SplitConfigImportSource source in sources ?? Array.Empty<SplitConfigImportSource>())
        {
            string sourcePath = Path.Combine(Paths.ConfigPath, source.FileName);
            if (!File.Exists(sourcePath))
            {
                // An absent source is skipped and not counted in sourcesRead.
                continue;
            }

            string sourceText = File.ReadAllText(sourcePath);
            sourcesRead++;
            ReadSourceValues(
                sourceText,
                source,
                claimedKeys,
                importedValues,
                ref skippedCollisions,
                ref ignoredUnconsumed,
                ref invalidOwnedLines);
        }

        // Runs even when nothing was imported, so the marker is always written and the import does
        // not repeat on the next start.
        string updatedText = AppendImportedValuesAndMarker(destinationText, importedValues);
        WriteAtomic(destinationPath, updatedText);
        // Re-reads the rewritten file so bound entries see the appended values.
        config?.Reload();

        log?.LogInfo(
            $"{owner} legacy config import v{CurrentImportVersion}: " +
            $"sourcesRead={sourcesRead}, imported={importedValues.Count}, skipped={skippedCollisions}, " +
            $"ignored={ignoredUnconsumed}, invalid={invalidOwnedLines}. Destination values won and " +
            "legacy source files were left unchanged.");
    }

    /// <summary>
    /// Lines before any header fall under the empty section, and a repeated key keeps its last
    /// value. The keys seed the claims and the values serve the marker lookup.
    /// </summary>
    private static Dictionary<ConfigKey, string> ReadDestinationValues(string text)
    {
        var values = new Dictionary<ConfigKey, string>();
        string section = string.Empty;
        foreach (string rawLine in SplitLines(text))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == ';')
            {
                continue;
            }

            if (TryReadSection(line, out string currentSection))
            {
                section = currentSection;
            }
            else if (line[0] == '[')
            {
                // A bracket line that is not a valid header, such as "[ ]" or "[abc", resets to
                // the empty section so the keys after it are not filed under the previous section.
                section = string.Empty;
            }
            else if (TryReadValue(line, out string key, out string value))
            {
                values[new ConfigKey(section, key)] = value;
            }
        }

        return values;
    }

    /// <summary>
    /// Uses the same line rules as the destination reader but counts what it cannot take: unmapped
    /// keys as ignored, claimed targets as skipped, bad lines as invalid. Here the first occurrence
    /// of a target wins, because later ones fail the claim.
    /// </summary>
    private static void ReadSourceValues(
        string text,
        SplitConfigImportSource source,
        HashSet<ConfigKey> claimed,
        List<ImportedValue> imported,
        ref int skipped,
        ref int ignored,
        ref int invalid)
    {
        string section = string.Empty;
        foreach (string rawLine in SplitLines(text))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == ';')
            {
                continue;
            }

            if (TryReadSection(line, out string currentSection))
            {
                section = currentSection;
                continue;
            }

            if (line[0] == '[')
            {
                invalid++;
                section = string.Empty;
                continue;
            }

            if (!TryReadValue(line, out string key, out string value))
            {
                // A line that is not a value counts as invalid only when PotentiallyOwnedSection
                // returns true for the current section.
                if (source.PotentiallyOwnedSection(section))
                {
                    invalid++;
                }

                continue;
            }

            SplitConfigTarget target = source.Map(section, key);
            if (target is null)
            {
                ignored++;
                continue;
            }

            var targetKey = new ConfigKey(target.Section, target.Key);
            if (!claimed.Add(targetKey))
            {
                skipped++;
                continue;
            }

            // The value is the trimmed source text, with any trailing ';' or '#' text kept,
            // because TryReadValue strips no inline comments.
            imported.Add(new ImportedValue(targetKey, value));
        }
    }

    /// <summary>
    /// Uses CRLF if the destination already has any, else the platform newline. Sections keep
    /// first-seen order: imports A.x, B.y, A.z give "[A]" with x and z, a blank line, "[B]" with y,
    /// a blank line, then the marker block.
    /// </summary>
    private static string AppendImportedValuesAndMarker(string destinationText, IReadOnlyList<ImportedValue> imported)
    {
        string newline = destinationText.IndexOf("\r\n", StringComparison.Ordinal) >= 0
            ? "\r\n"
            : Environment.NewLine;
        var builder = new StringBuilder(destinationText ?? string.Empty);
        EnsureBlockBoundary(builder, newline);

        var sectionOrder = new List<string>();
        var bySection = new Dictionary<string, List<ImportedValue>>(StringComparer.Ordinal);
        foreach (ImportedValue value in imported)
        {
            if (!bySection.TryGetValue(value.Key.Section, out List<ImportedValue> values))
            {
                values = new List<ImportedValue>();
                bySection[value.Key.Section] = values;
                sectionOrder.Add(value.Key.Section);
            }

            values.Add(value);
        }

        foreach (string section in sectionOrder)
        {
            _ = builder.Append('[').Append(section).Append(']').Append(newline);
            foreach (ImportedValue value in bySection[section])
            {
                _ = builder
                    .Append(value.Key.Key)
                    .Append(" = ")
                    .Append(value.Value)
                    .Append(newline);
            }

            _ = builder.Append(newline);
        }

        _ = builder.Append('[').Append(MigrationSection).Append(']').Append(newline);
        _ = builder
            .Append(MigrationVersionKey)
            .Append(" = ")
            .Append(CurrentImportVersion.ToString(CultureInfo.InvariantCulture))
            .Append(newline);
        return builder.ToString();
    }

    /// <summary>
    /// Empty text is left alone. Otherwise the text is made to end in a blank line: "a = 1" gains
    /// two newlines, while "a = 1" followed by a line break gains one.
    /// </summary>
    private static void EnsureBlockBoundary(StringBuilder builder, string newline)
    {
        if (builder.Length == 0)
        {
            return;
        }

        char last = builder[builder.Length - 1];
        if (last != '\r' && last != '\n')
        {
            _ = builder.Append(newline);
        }
        _ = builder.Append(newline);
    }

    /// <summary>
    /// Writes BOM-less UTF-8 to a uniquely named temp file in the destination's directory, then
    /// swaps it in with File.Replace, keeping no backup, or with File.Move when there is no
    /// destination yet. The finally block deletes the temp file if the write or swap left it
    /// behind.
    /// </summary>
    private static void WriteAtomic(string destinationPath, string text)
    {
        string directory = Path.GetDirectoryName(destinationPath);
        _ = Directory.CreateDirectory(directory);
        string temporaryPath = Path.Combine(
            directory,
            Path.GetFileName(destinationPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(temporaryPath, text, new UTF8Encoding(false));
            if (File.Exists(destinationPath))
            {
                File.Replace(temporaryPath, destinationPath, null);
            }
            else
            {
                File.Move(temporaryPath, destinationPath);
            }
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Needs brackets at both ends and a name that is not blank after trimming: "[ General ]"
    /// yields "General", and "[ ]" returns false.
    /// </summary>
    private static bool TryReadSection(string line, out string section)
    {
        if (line.Length >= 2 && line[0] == '[' && line[line.Length - 1] == ']')
        {
            section = line.Substring(1, line.Length - 2).Trim();
            return section.Length > 0;
        }

        section = null;
        return false;
    }

    /// <summary>
    /// Splits at the first '=', so "a = b = c" gives key "a" and value "b = c"; a line that starts
    /// with '=' or has none is not a value.
    /// </summary>
    private static bool TryReadValue(string line, out string key, out string value)
    {
        int equals = line.IndexOf('=');
        if (equals > 0)
        {
            key = line.Substring(0, equals).Trim();
            value = line.Substring(equals + 1).Trim();
            return key.Length > 0;
        }

        key = null;
        value = null;
        return false;
    }

    private static IEnumerable<string> SplitLines(string text)
    {
        // CRLF is listed before LF and CR, so a CRLF pair ends one line, not two. A trailing
        // newline yields a final empty line, which callers skip.
        return (text ?? string.Empty).Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
    }

    private sealed class ImportedValue
    {
        internal ImportedValue(ConfigKey key, string value)
        {
            Key = key;
            Value = value;
        }

        internal ConfigKey Key { get; }
        internal string Value { get; }
    }

    /// <summary>
    /// Section and key are compared ordinally, so case matters: "General" and "general" are
    /// different keys. Null parts become empty strings.
    /// </summary>
    private sealed class ConfigKey : IEquatable<ConfigKey>
    {
        internal ConfigKey(string section, string key)
        {
            Section = section ?? string.Empty;
            Key = key ?? string.Empty;
        }

        internal string Section { get; }
        internal string Key { get; }

        public bool Equals(ConfigKey other)
        {
            return other is not null &&
                   string.Equals(Section, other.Section, StringComparison.Ordinal) &&
                   string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => Equals(obj as ConfigKey);

        public override int GetHashCode() =>
            StringComparer.Ordinal.GetHashCode(Section) * 397 ^
            StringComparer.Ordinal.GetHashCode(Key);
    }
}
