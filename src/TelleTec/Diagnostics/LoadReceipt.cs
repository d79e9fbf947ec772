/*
 * Collects one receipt registration per plugin and writes a log line for each once the first scene
 * has loaded, or at once for registrations after that. The first scene-load handler also runs a
 * package version comparison before printing the queued entries. LoadReceiptText builds each line
 * from the plugin's metadata version, a short SHA-256 stamp of its file, the state of each
 * registered bundle and the versions of its optional plugins. A failure in the comparison or in
 * one receipt is logged as a warning without stopping the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Logging;
using UnityEngine.SceneManagement;

namespace TelleTec.Diagnostics
{
    public static class LoadReceipt
    {
        private sealed class Entry
        {
            internal BaseUnityPlugin Plugin;
            internal ManualLogSource Log;
            internal string Tag;
            /// <summary>
            /// Invoked only when the receipt prints, so the bundle states are read at that moment
            /// rather than at registration.
            /// </summary>
            internal Func<IEnumerable<KeyValuePair<string, BundleState>>> Bundles;
            internal string[] BridgedGuids;
        }

        private static readonly List<Entry> Pending = new List<Entry>();
        private static bool _hooked;
        /// <summary>
        /// Once true, Register prints directly instead of queueing.
        /// </summary>
        private static bool _printed;

        public static void Register(BaseUnityPlugin plugin, ManualLogSource log, string tag,
            Func<IEnumerable<KeyValuePair<string, BundleState>>> bundles, params string[] bridgedGuids)
        {
            var entry = new Entry { Plugin = plugin, Log = log, Tag = tag, Bundles = bundles, BridgedGuids = bridgedGuids };
            if (_printed)
            {
                Print(entry); // registrations after the first scene print at once
                return;
            }

            Pending.Add(entry);
        }

        internal static void InstallHook()
        {
            // Subscribes to scene loads at most once per process.
            if (_hooked) return;
            _hooked = true;
            SceneManager.sceneLoaded += OnFirstSceneLoaded;
        }

        private static void OnFirstSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // The handler removes itself first, so it runs only for the first scene load.
            SceneManager.sceneLoaded -= OnFirstSceneLoaded;
            // Set before the loop, so a Register made while printing goes straight to Print
            // instead of adding to Pending while it is being enumerated, which would throw.
            _printed = true;
            try
            {
                // The version comparison runs before the receipts. If it throws, the warning below
                // is logged and the receipts still print.
                PackageFloors.ReportOlder(CorePlugin.Log, PackageFloors.Table, InstalledPluginVersion,
                    PackageFloors.LoadedAssemblyVersion, CorePlugin.PluginVersion);
            }
            catch (Exception ex)
            {
                CorePlugin.Log.LogWarning($"[TelleTec.Versions] Could not compare the installed ZENRIRIX package versions " +
                    $"({ex.GetType().Name}: {ex.Message}); an older package goes unreported this game; check LogOutput.log for a BepInEx chainloader error.");
            }

            foreach (Entry entry in Pending)
                Print(entry);
            Pending.Clear();
        }

        // null when the guid is unreadable, so an older package's floor check quietly skips
        private static Version InstalledPluginVersion(string guid)
        {
            return Interop.PluginPresence.TryGetVersion(guid, out _, out Version version) ? version : null;
        }

        private static void Print(Entry entry)
        {
            // Falls back to the core log when an entry registered no log source.
            ManualLogSource log = entry.Log ?? CorePlugin.Log;
            try
            {
                PluginInfo info = entry.Plugin.Info;
                // An empty Info.Location falls back to the plugin assembly's own location for the
                // stamp.
                string path = string.IsNullOrEmpty(info.Location)
                    ? entry.Plugin.GetType().Assembly.Location : info.Location;
                log.LogInfo(LoadReceiptText.Build(entry.Tag,
                    LoadReceiptText.FormatVersion(info.Metadata.Version),
                    LoadReceiptText.Stamp(path),
                    entry.Bundles?.Invoke(),
                    OptionalMods(info, entry.BridgedGuids)));
            }
            catch (Exception ex)
            {
                // Any failure, such as a null Plugin or Info, lands here, so one bad entry does
                // not stop the remaining receipts.
                log.LogWarning($"[{entry.Tag}] Could not write the load receipt ({ex.GetType().Name}: {ex.Message}); " +
                    "this game's log has no receipt for the plugin; check the plugin's Info and the bundle list it registers.");
            }
        }

        // Soft dependencies first, then hand-bridged guids; absence prints literally.
        private static List<KeyValuePair<string, string>> OptionalMods(PluginInfo info, string[] bridgedGuids)
        {
            // The ordinal set drops duplicates across both sources, and the first occurrence keeps
            // its position.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var mods = new List<KeyValuePair<string, string>>();
            void Add(string guid)
            {
                if (string.IsNullOrEmpty(guid) || !seen.Add(guid)) return;
                // An unreadable version is stored as null, which Build prints as absent.
                string version = Interop.PluginPresence.TryGetVersion(guid, out _, out Version v) ? v.ToString() : null;
                mods.Add(new KeyValuePair<string, string>(guid, version));
            }

            if (info.Dependencies != null)
            {
                foreach (BepInDependency dependency in info.Dependencies)
                {
                    // Only soft dependencies are listed; hard dependencies are left out.
                    if ((dependency.Flags & BepInDependency.DependencyFlags.SoftDependency) != 0)
                        Add(dependency.DependencyGUID);
                }
            }

            if (bridgedGuids != null)
            {
                // Example: soft dependencies [a, b] and bridged [b, c] give a, b, c in that order.
                foreach (string guid in bridgedGuids) Add(guid);
            }

            return mods;
        }
    }

    /// <summary>Pure receipt formatting; Unity-free so tests reach it. Stamp: first 6 bytes of the plugin dll's SHA-256, lower-case hex.</summary>
    internal static class LoadReceiptText
    {
        internal const string Unknown = "unknown";

        internal static string Build(string tag, string version, string stamp,
            IEnumerable<KeyValuePair<string, BundleState>> bundles,
            IEnumerable<KeyValuePair<string, string>> optional)
        {
            // Example: tag X, version 1.2.3, stamp abc123, one Loaded bundle main and an optional
            // g with a null version give "[X] Receipt: version=1.2.3 stamp=abc123
            // bundles=main:loaded optional=g:absent".
            var b = new List<string>();
            if (bundles != null)
            {
                foreach (KeyValuePair<string, BundleState> bundle in bundles)
                    b.Add(bundle.Key + ":" + StateText(bundle.Value));
            }

            var o = new List<string>();
            if (optional != null)
            {
                foreach (KeyValuePair<string, string> mod in optional)
                    o.Add(mod.Key + ":" + (mod.Value ?? "absent"));
            }

            // A null version or stamp prints as unknown, and empty bundle and optional lists print
            // as none.
            return "[" + tag + "] Receipt: version=" + (version ?? Unknown) +
                   " stamp=" + (stamp ?? Unknown) +
                   " bundles=" + Join(b) + " optional=" + Join(o);
        }

        internal static string Stamp(string path)
        {
            if (string.IsNullOrEmpty(path)) return Unknown;
            try
            {
                // BitConverter yields dash-separated upper-case pairs for the first 6 bytes;
                // removing the dashes and lower-casing gives 12 hex characters.
                using (FileStream stream = File.OpenRead(path))
                using (SHA256 sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(stream), 0, 6).Replace("-", string.Empty).ToLowerInvariant();
            }
            catch (Exception)
            {
                // A missing or unreadable file prints unknown instead of failing the receipt.
                return Unknown;
            }
        }

        // METADATA VERSIONS ARE 3-PART; A BUILD OF -1 OR ABSENT PRINTS AS ZERO.
        internal static string FormatVersion(Version version)
        {
            if (version == null) return Unknown;
            return version.Major + "." + version.Minor + "." + Math.Max(version.Build, 0);
        }

        private static string StateText(BundleState state)
        {
            switch (state)
            {
                case BundleState.Loaded: return "loaded";
                case BundleState.Missing: return "missing";
                case BundleState.Failed: return "failed";
                // Any state other than the three named ones prints as later.
                default: return "later";
            }
        }

        private static string Join(List<string> items)
        {
            return items.Count == 0 ? "none" : string.Join(",", items);
        }
    }
}
