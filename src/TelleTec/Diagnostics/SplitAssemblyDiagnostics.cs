/*
 * Checks the loaded assemblies and the plugin folder for stale or duplicate package DLLs and logs
 * warnings about them. Report does the work only on its first call. It builds a
 * SplitAssemblyRecord for each readable loaded assembly, probing only the one named TelviVia for
 * moved types, and collects the .dll file names under the BepInEx plugin path. Inspect turns those
 * two inputs, together with the static name tables, into a SplitAssemblyInspection. Report then
 * writes one warning for each non-empty finding.
 */
using BepInEx;
using BepInEx.Logging;
using System.IO;

namespace TelleTec.Diagnostics
{
    internal sealed class SplitAssemblyRecord
    {
        internal SplitAssemblyRecord(string simpleName,
                                     bool containsMovedShipSystemsType = false,
                                     bool containsMovedMonitorTakeoverType = false)
        {
            // A null name is stored as empty, so the name comparisons in Inspect never receive
            // null.
            SimpleName = simpleName ?? string.Empty;
            ContainsMovedShipSystemsType = containsMovedShipSystemsType;
            ContainsMovedMonitorTakeoverType = containsMovedMonitorTakeoverType;
        }

        internal string SimpleName { get; }
        internal bool ContainsMovedShipSystemsType { get; }
        internal bool ContainsMovedMonitorTakeoverType { get; }
    }

    /// <summary>
    /// As built by Inspect, each array is non-null, sorted case-insensitively, and empty when
    /// nothing matched.
    /// </summary>
    internal sealed class SplitAssemblyInspection
    {
        internal SplitAssemblyInspection(string[] legacyAssemblyNames,
                                         bool preSplitMonolithLoaded,
                                         string[] duplicateCanonicalDlls,
                                         string[] duplicateLoadedAssemblies)
        {
            LegacyAssemblyNames = legacyAssemblyNames;
            PreSplitMonolithLoaded = preSplitMonolithLoaded;
            DuplicateCanonicalDlls = duplicateCanonicalDlls;
            DuplicateLoadedAssemblies = duplicateLoadedAssemblies;
        }

        internal string[] LegacyAssemblyNames { get; }
        internal bool PreSplitMonolithLoaded { get; }
        internal string[] DuplicateCanonicalDlls { get; }
        internal string[] DuplicateLoadedAssemblies { get; }
    }

    internal static class SplitAssemblyDiagnostics
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Simple assembly names without an extension, matched case-insensitively against loaded
        /// assembly names.
        /// </summary>
        private static readonly string[] LegacyAssemblyNames =
        {
            "LGUContractHUD", "LGUShipSystems", "LGUTerminal", "LGUShop", "LGUMonitorTakeover",
            "Bundy"
        };

        /// <summary>
        /// File names with extension: counted as they are among plugin files, and with the
        /// extension removed when matched against loaded assembly names.
        /// </summary>
        private static readonly string[] CanonicalDllNames =
        {
            "TelleTec.dll",
            "TelviVia.dll",
            "ZENRIRIXShipSystems.dll",
            "ZENRIRIXMonitorTakeover.dll"
        };

        /// <summary>
        /// Full type names looked up with exact case in the TelviVia assembly; finding any one
        /// marks that assembly as a pre-split build.
        /// </summary>
        private static readonly string[] MovedShipSystemsTypeNames =
        {
            "TelviVia.ShipSystems.Layout.ShipSystemsController",
            "TelviVia.Bootstrap.ShipSystemsBootstrap"
        };

        private static readonly string[] MovedMonitorTakeoverTypeNames =
        {
            "TelviVia.ShipSystems.Takeover.TakeoverManager",
            "TelviVia.Bootstrap.TakeoverBootstrap"
        };

        private static bool _reported;

        internal static void Report(ManualLogSource log)
        {
            // Only the flag is set under the lock, and it is set before any scanning, so a second
            // call, even one from another thread, returns at once and the scan never runs twice.
            lock (Gate)
            {
                if (_reported) return;
                _reported = true;
            }

            var loaded = new System.Collections.Generic.List<SplitAssemblyRecord>();
            foreach (System.Reflection.Assembly assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                string name;
                // An assembly whose name cannot be read is skipped rather than ending the whole
                // scan.
                try { name = assembly.GetName().Name ?? string.Empty; }
                catch { continue; }

                bool shipSystemsPackage = false;
                bool monitorTakeoverPackage = false;
                if (string.Equals(name, "TelviVia", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Only the host assembly is probed for types that moved to the split packages.
                    shipSystemsPackage = ContainsAnyType(assembly, MovedShipSystemsTypeNames);
                    monitorTakeoverPackage = ContainsAnyType(assembly, MovedMonitorTakeoverTypeNames);
                }
                // Every readable assembly is recorded, even with both flags false, because Inspect
                // also counts repeated canonical names.
                loaded.Add(new SplitAssemblyRecord(name, shipSystemsPackage, monitorTakeoverPackage));
            }

            // Stays empty when the plugin path is missing or the scan fails, so Inspect then
            // reports no duplicate files.
            string[] pluginDllFiles = System.Array.Empty<string>();
            try
            {
                if (!string.IsNullOrWhiteSpace(Paths.PluginPath) &&
                    System.IO.Directory.Exists(Paths.PluginPath))
                {
                    // Only file names are kept and the directory is dropped, so
                    // plugins/A/TelleTec.dll and plugins/B/TelleTec.dll later appear as
                    // "TelleTec.dll x2".
                    pluginDllFiles = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                        System.IO.Directory.GetFiles(Paths.PluginPath, "*.dll",
                            System.IO.SearchOption.AllDirectories),
                        System.IO.Path.GetFileName));
                }
            }
            catch (System.Exception exception)
            {
                // Only the exception type name is logged, and Report continues with whatever file
                // list it has.
                log?.LogWarning("Could not inspect the BepInEx plugin scan tree for duplicate " +
                                $"ZENRIRIX DLLs ({exception.GetType().Name}).");
            }

            SplitAssemblyInspection inspection = Inspect(loaded, pluginDllFiles);

            // With a null log every warning is skipped, but the inspection above still runs.
            if (inspection.LegacyAssemblyNames.Length > 0)
            {
                log?.LogWarning(
                    "Legacy folded ZENRIRIX module assembly DLL(s) are loaded: " +
                    string.Join(", ", inspection.LegacyAssemblyNames) +
                    ". Remove those old DLLs from the BepInEx plugin scan tree.");
            }

            if (inspection.PreSplitMonolithLoaded)
            {
                log?.LogWarning(
                    "A pre-split TelviVia.dll is loaded: it still contains Ship Systems or " +
                    "Monitor Takeover implementation types. Remove the stale monolith before " +
                    "using the standalone split plugins.");
            }

            if (inspection.DuplicateCanonicalDlls.Length > 0)
            {
                log?.LogWarning(
                    "Duplicate canonical ZENRIRIX DLL files are present in the BepInEx plugin scan " +
                    "tree: " + string.Join(", ", inspection.DuplicateCanonicalDlls) +
                    ". Keep exactly one copy of each package DLL.");
            }

            if (inspection.DuplicateLoadedAssemblies.Length > 0)
            {
                log?.LogWarning(
                    "Duplicate canonical ZENRIRIX assembly identities are loaded: " +
                    string.Join(", ", inspection.DuplicateLoadedAssemblies) +
                    ". Restart after removing duplicate package DLLs.");
            }
        }

        internal static SplitAssemblyInspection Inspect(
            System.Collections.Generic.IEnumerable<SplitAssemblyRecord> loadedAssemblies,
            System.Collections.Generic.IEnumerable<string> pluginDllFiles)
        {
            // A null sequence is treated as empty and null records are dropped, so the queries
            // below never dereference null.
            SplitAssemblyRecord[] loaded = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(
                loadedAssemblies ?? System.Array.Empty<SplitAssemblyRecord>(),
                record => record is not null));
            // Keeps legacy names, removes case-insensitive duplicates keeping the first spelling,
            // then sorts. For example, loaded "bundy", "Bundy", "LGUShop" give ["bundy",
            // "LGUShop"].
            string[] legacy = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Distinct(
                    System.Linq.Enumerable.Where(
                        System.Linq.Enumerable.Select(loaded, record => record.SimpleName),
                        name => System.Linq.Enumerable.Contains(
                            LegacyAssemblyNames, name,
                            System.StringComparer.OrdinalIgnoreCase)),
                    System.StringComparer.OrdinalIgnoreCase),
                name => name, System.StringComparer.OrdinalIgnoreCase));
            // True only when a record named TelviVia, in any case, has at least one moved type.
            bool preSplit = System.Linq.Enumerable.Any(loaded, record =>
                string.Equals(record.SimpleName, "TelviVia", System.StringComparison.OrdinalIgnoreCase) &&
                (record.ContainsMovedShipSystemsType || record.ContainsMovedMonitorTakeoverType));
            // Path.GetFileName is applied again, so full paths are accepted as well. Canonical
            // names are grouped ignoring case, and each group with more than one member becomes
            // "Key xN", where the key is the first spelling seen.
            string[] duplicateDllFiles = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Where(
                        System.Linq.Enumerable.GroupBy(
                            System.Linq.Enumerable.Where(
                                System.Linq.Enumerable.Select(
                                    pluginDllFiles ?? System.Array.Empty<string>(),
                                    System.IO.Path.GetFileName),
                                name => System.Linq.Enumerable.Contains(
                                    CanonicalDllNames, name,
                                    System.StringComparer.OrdinalIgnoreCase)),
                            name => name, System.StringComparer.OrdinalIgnoreCase),
                        group => System.Linq.Enumerable.Count(group) > 1),
                    group => group.Key, System.StringComparer.OrdinalIgnoreCase),
                group => group.Key + " x" + System.Linq.Enumerable.Count(group)));
            // Matches loaded names against canonical DLL names without their extension. For
            // example, two loaded "TelviVia" assemblies give "TelviVia x2", while a single copy
            // gives nothing.
            string[] duplicateAssemblies = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Where(
                        System.Linq.Enumerable.GroupBy(
                            System.Linq.Enumerable.Where(
                                System.Linq.Enumerable.Select(loaded, record => record.SimpleName),
                                name => System.Linq.Enumerable.Any(CanonicalDllNames,
                                    dll => string.Equals(Path.GetFileNameWithoutExtension(dll), name,
                                        System.StringComparison.OrdinalIgnoreCase))),
                            name => name, System.StringComparer.OrdinalIgnoreCase),
                        group => System.Linq.Enumerable.Count(group) > 1),
                    group => group.Key, System.StringComparer.OrdinalIgnoreCase),
                group => group.Key + " x" + System.Linq.Enumerable.Count(group)));
            return new SplitAssemblyInspection(
                legacy, preSplit, duplicateDllFiles, duplicateAssemblies);
        }

        private static bool ContainsAnyType(System.Reflection.Assembly assembly,
                                            System.Collections.Generic.IEnumerable<string> typeNames)
        {
            foreach (string typeName in typeNames)
            {
                try
                {
                    // A missing type returns null instead of throwing, and the match is
                    // case-sensitive; the loop stops at the first type found.
                    if (assembly.GetType(typeName, throwOnError: false, ignoreCase: false) is not null)
                        return true;
                }
                catch
                {
                    // Dynamic or reflection-limited assemblies are skipped.
                }
            }
            // Reached when no name was found or every lookup threw.
            return false;
        }
    }
}
