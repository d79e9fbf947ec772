/*
 * Answers whether a plugin guid is installed, and with which name and version, by asking the
 * BepInEx chainloader unless a test lookup is set. IsLoaded caches only positive answers, so a
 * guid that was absent or unreadable is asked again on the next call. TryGetVersion returns false
 * instead of throwing whenever no version can be read. WarnShapeChanged relies on TryGetVersion to
 * warn only while the other plugin is present, and only once per session for each tag and bridge.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using TelleTec.Diagnostics;

namespace TelleTec.Interop
{
    // Shared installed-package checks used by optional ZENRIRIX bridges and core receipts plus warning only for identified shape drift.
    internal static class PluginPresence
    {
        /// <summary>
        /// Holds positive answers only; entries are removed only by ResetForTests.
        /// </summary>
        private static readonly HashSet<string> LoadedByGuid = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// When set, these replace the chainloader queries in IsLoaded and TryGetVersion
        /// respectively.
        /// </summary>
        internal static Func<string, bool> LookupForTests { get; set; }
        internal static Func<string, (string Name, Version Version)?> VersionLookupForTests { get; set; }

        internal static bool IsLoaded(string guid, ManualLogSource log)
        {
            if (string.IsNullOrEmpty(guid)) return false;
            if (LoadedByGuid.Contains(guid)) return true;
            bool loaded;
            // The hook is read once into a local, so the null check and the call use the same
            // delegate.
            Func<string, bool> lookup = LookupForTests;
            try
            {
                loaded = lookup != null ? lookup(guid) : ChainloaderHasPlugin(guid);
            }
            catch (Exception ex)
            {
                loaded = false;
                // The warning is gated per guid for the session, so a guid that keeps failing logs
                // only once.
                if (LogGate.Once("TelleTec.Interop.pluginPresence." + guid, LogScope.Session))
                    log?.LogWarning($"[TelleTec.Interop] Could not read whether plugin '{guid}' is loaded ({ex.GetType().Name}: {ex.Message}); " +
                        "it reads as absent until a later ask succeeds; check LogOutput.log for a BepInEx chainloader error.");
            }

            if (loaded) LoadedByGuid.Add(guid);
            return loaded;
        }

        /// <summary>
        /// Kept out of line so the chainloader reference sits in its own method, which runs only
        /// when no test lookup is set.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool ChainloaderHasPlugin(string guid)
        {
            return BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(guid);
        }

        /// <summary>Reads an installed plugin's name and version; false when it is absent or the chainloader is unreadable. (Name, Version).</summary>
        internal static bool TryGetVersion(string guid, out string name, out Version version)
        {
            name = null;
            version = null;
            if (string.IsNullOrEmpty(guid)) return false;
            (string Name, Version Version)? installed;
            Func<string, (string Name, Version Version)?> lookup = VersionLookupForTests;
            try
            {
                installed = lookup != null ? lookup(guid) : ChainloaderVersion(guid);
            }
            catch (Exception)
            {
                return false;
            }

            // A missing entry and an entry without a version both read as not installed.
            if (installed?.Version == null) return false;
            // A null plugin name falls back to the guid, so callers always get a printable name.
            name = installed.Value.Name ?? guid;
            version = installed.Value.Version;
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static (string Name, Version Version)? ChainloaderVersion(string guid)
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) || info?.Metadata == null)
                return null;
            return (info.Metadata.Name, info.Metadata.Version);
        }

        // Name both versions once per bridged sentence when this adapter expected a host or package member it did not find.
        internal static void WarnShapeChanged(ManualLogSource log, string tag, string bridge, string otherGuid,
            string member, string effect, string ownName, string ownVersion)
        {
            // Nothing is logged when the other plugin's version cannot be read, so the warning
            // appears only while that plugin is installed.
            if (!TryGetVersion(otherGuid, out string otherName, out Version otherVersion)) return;
            // The gate key is tag plus bridge, not member, so a second missing member under the
            // same bridge adds no warning this session.
            if (!LogGate.Once("TelleTec.Interop.bridge." + tag + "." + bridge, LogScope.Session)) return;
            log?.LogWarning($"[{tag}] {bridge}: {otherName} {otherVersion} is loaded but {member} was not found " +
                $"({ownName} {ownVersion}); {effect}; update {ownName} and {otherName} together.");
        }

        /// <summary>
        /// Restores the chainloader lookups and forgets the cached positive answers.
        /// </summary>
        internal static void ResetForTests()
        {
            LoadedByGuid.Clear();
            LookupForTests = null;
            VersionLookupForTests = null;
        }
    }
}
