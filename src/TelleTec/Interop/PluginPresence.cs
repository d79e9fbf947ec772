/*
 * Answers whether a plugin GUID is loaded and what name and version it declares, by asking
 * BepInEx's Chainloader. Settable hooks can replace both lookups for tests. A positive presence
 * result is cached, while failures and negatives are asked again next time. WarnShapeChanged
 * builds on TryGetVersion, so it warns only when the other plugin is loaded and has a version.
 * TypeLookup resolves types by full name and caches the hits.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using TelleTec.Diagnostics;

namespace TelleTec.Interop
{
    /// <summary>
    /// Helpers for cross-plugin presence and version lookups.
    /// </summary>
    internal static class PluginPresence
    {
        /// <summary>
        /// Holds only positive answers and is case-sensitive, so a GUID differing only in case is
        /// looked up again.
        /// </summary>
        private static readonly HashSet<string> LoadedByGuid =
            new HashSet<string>(StringComparer.Ordinal);

        internal static Func<string, bool> LookupForTests
        {
            get;
            set;
        }

        internal static Func<string, (string Name, Version Version)?>
            VersionLookupForTests
        {
            get;
            set;
        }

        internal static bool IsLoaded(string guid, ManualLogSource log)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return false;
            }

            // Once observed loaded, a plugin is cached as loaded.
            if (LoadedByGuid.Contains(guid))
            {
                return true;
            }

            bool loaded;
            // Copied once, so the hook that was checked for null is the same one invoked.
            Func<string, bool> lookup = LookupForTests;
            try
            {
                loaded = lookup != null ? lookup(guid) : ChainloaderHasPlugin(guid);
            }
            catch (Exception ex)
            {
                // Not cached: a later ask may succeed. Warned once per session per guid.
                loaded = false;
                if (LogGate.Once("TelleTec.Interop.pluginPresence." + guid, LogScope.Session))
                {
                    log?.LogWarning(
                        "[TelleTec.Interop] Could not read whether plugin '" + guid + "' is loaded (" +
                            ex.GetType().Name + ": " + ex.Message +
                            "); it reads as absent until a later ask succeeds; check " +
                            "LogOutput.log for a BepInEx chainloader error.");
                }
            }

            if (loaded)
            {
                // Only a true result is cached; after that, later calls skip both the hook and the
                // Chainloader.
                LoadedByGuid.Add(guid);
            }

            return loaded;
        }

        /// <summary>
        /// A separate, non-inlined method keeps the Chainloader reference out of IsLoaded. When a
        /// test hook is set, this method never runs.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool ChainloaderHasPlugin(string guid)
        {
            return Chainloader.PluginInfos.ContainsKey(guid);
        }

        /// <summary>
        /// The provider's declared name and version, for diagnostics. Reads as
        /// absent when the plugin is not loaded, has no version, or the lookup throws.
        /// </summary>
        internal static bool TryGetVersion(string guid, out string name, out Version version)
        {
            name = null;
            version = null;
            if (string.IsNullOrEmpty(guid))
            {
                return false;
            }

            (string Name, Version Version)? entry;
            try
            {
                Func<string, (string Name, Version Version)?> versionLookup = VersionLookupForTests;
                // Any exception from the hook or the Chainloader reads as absent, without logging.
                entry = versionLookup != null ? versionLookup(guid) : ChainloaderVersion(guid);
            }
            catch (Exception)
            {
                return false;
            }

            // Covers both a missing entry and an entry whose Version is null.
            if (entry?.Version == null)
            {
                return false;
            }

            // A plugin that declares no name is reported by its GUID.
            name = entry.Value.Name ?? guid;
            version = entry.Value.Version;
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static (string Name, Version Version)? ChainloaderVersion(string guid)
        {
            if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) ||
                info?.Metadata == null)
            {
                return null;
            }

            return (info.Metadata.Name, info.Metadata.Version);
        }

        /// <summary>
        /// Warns once per session that a loaded plugin lacks a member a bridge
        /// expected, naming both plugins' versions.
        /// </summary>
        internal static void WarnShapeChanged(
            ManualLogSource log,
            string tag,
            string bridge,
            string otherGuid,
            string member,
            string effect,
            string ownName,
            string ownVersion)
        {
            // No warning is given when the other plugin is not loaded or has no version, since the
            // missing member is then expected.
            if (!TryGetVersion(otherGuid, out string otherName, out Version otherVersion))
            {
                return;
            }

            // The key holds tag and bridge but not member, so after one warning a second missing
            // member on the same bridge stays silent for the session.
            if (!LogGate.Once("TelleTec.Interop.bridge." + tag + "." + bridge, LogScope.Session))
            {
                return;
            }

            log?.LogWarning(
                "[" + tag + "] " + bridge + ": " + otherName + " " + otherVersion +
                    " is loaded but " + member + " was not found (" + ownName + " " +
                    ownVersion + "); " + effect + "; update " + ownName + " and " +
                    otherName + " together.");
        }

        /// <summary>
        /// Clears the cache along with both hooks, so the next test starts from real Chainloader
        /// lookups unless it sets new hooks.
        /// </summary>
        internal static void ResetForTests()
        {
            LoadedByGuid.Clear();
            LookupForTests = null;
            VersionLookupForTests = null;
        }
    }

    /// <summary>
    /// Full-name type lookup with a cache of hits: <c>Type.GetType</c> first,
    /// then a scan of the currently loaded assemblies. Misses are not cached.
    /// </summary>
    internal static class TypeLookup
    {
        /// <summary>
        /// Held only around cache reads and writes; resolution runs outside it, so two threads may
        /// resolve the same name at once and both store a result.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Type> Found =
            new Dictionary<string, Type>(StringComparer.Ordinal);

        internal static Type Find(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName))
            {
                return null;
            }

            lock (Gate)
            {
                if (Found.TryGetValue(fullName, out Type cached))
                {
                    return cached;
                }
            }

            // Type.GetType with a name that is not assembly-qualified searches only the calling
            // assembly and the core library, so types from other add-ons are found by the scan.
            Type resolved = Type.GetType(fullName, false) ?? FindInLoadedAssemblies(fullName);
            if (resolved != null)
            {
                lock (Gate)
                {
                    Found[fullName] = resolved;
                }
            }

            return resolved;
        }

        private static Type FindInLoadedAssemblies(string fullName)
        {
            System.Reflection.Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < loaded.Length; i++)
            {
                try
                {
                    // The first loaded assembly that defines the name wins, in GetAssemblies
                    // order.
                    Type found = loaded[i].GetType(fullName, false);
                    if (found != null)
                    {
                        return found;
                    }
                }
                catch
                {
                    // Dynamic/broken assembly: skip it and search the rest.
                }
            }

            // A miss rescans every loaded assembly on each call, which lets a type from an
            // assembly loaded later be found.
            return null;
        }
    }
}
