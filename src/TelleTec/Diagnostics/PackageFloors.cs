/*
 * The ZENRIRIX packages that read this core, and the check that reports an installed one older than
 * the core's release line (its major.minor). A package's version is its plugin metadata version,
 * or its loaded assembly's version when the metadata is unreadable. Packages not installed are
 * skipped.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace TelleTec.Diagnostics
{
    internal static class PackageFloors
    {
        /// <summary>GUIDs of the packages built against this core.</summary>
        internal static readonly IReadOnlyList<string> Table = new[]
        {
            "com.zenririx.company.lethalcctv",
            "com.zenririx.debugtools",
            "com.zenririx.interactions",
            "com.zenririx.upgrades",
            "zenririx.lethalcompany.type05",
        };

        /// <summary>The assembly version of the loaded plugin with this GUID, or null.</summary>
        internal static Version LoadedAssemblyVersion(string guid)
        {
            return Chainloader.PluginInfos.TryGetValue(guid, out BepInEx.PluginInfo info) && info?.Instance != null
                ? info.Instance.GetType().Assembly.GetName().Version
                : null;
        }

        /// <summary>Warns once for each installed package older than the core's release line; returns how many.</summary>
        internal static int ReportOlder(ManualLogSource log, IReadOnlyList<string> table, Func<string, Version> pluginVersion,
            Func<string, Version> loadedAssemblyVersion, string coreVersion)
        {
            Version core = Version.Parse(coreVersion);
            Version floor = new Version(core.Major, core.Minor);
            int older = 0;
            foreach (string guid in table)
            {
                Version installed = pluginVersion(guid) ?? loadedAssemblyVersion(guid);
                if (installed == null || installed >= floor)
                {
                    continue;
                }

                older++;
                log.LogWarning($"[TelleTec.Versions] {guid} {installed} is older than {floor}, the line of TelleTec {coreVersion}; update it.");
            }

            return older;
        }
    }
}
