/*
 * Finds where a plugin's loose asset files live and finds asset bundles that are already loaded.
 * Roots builds an ordered list of directories with case-insensitive duplicates removed. The owning
 * assemblies' folders come first, then named folders under the BepInEx plugin path that exist,
 * then optionally the plugin path itself. FindFile probes those roots in order and returns the
 * first file that exists. FindLoadedBundle returns the first loaded bundle a predicate accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace TelleTec.Assets
{
    internal static class PluginAssets
    {
        internal static List<string> Roots(Assembly[] owners, string[] folderNames, bool probePluginRoot, ManualLogSource log = null, string logTag = null)
        {
            var roots = new List<string>();
            if (owners != null)
            {
                for (int i = 0; i < owners.Length; i++)
                {
                    AddUnique(roots, DirectoryOf(owners[i], log, logTag));
                }
            }

            string pluginRoot = null;
            // A failure to read the plugin path is logged and treated like an empty path, which
            // ends the search after the assembly folders.
            try { pluginRoot = Paths.PluginPath; }
            catch (Exception e) { log?.LogWarning($"{logTag} Plugin root resolve failed: {e.Message}"); }

            // Named folders cannot be resolved without the plugin path, so only the assembly
            // folders are returned.
            if (string.IsNullOrEmpty(pluginRoot))
            {
                return roots;
            }

            if (folderNames != null)
            {
                for (int i = 0; i < folderNames.Length; i++)
                {
                    if (string.IsNullOrEmpty(folderNames[i]))
                    {
                        continue;
                    }

                    string folder = Path.Combine(pluginRoot, folderNames[i]);
                    // A named folder that does not exist is skipped instead of being returned.
                    if (Directory.Exists(folder))
                    {
                        AddUnique(roots, folder);
                    }
                }
            }

            if (probePluginRoot)
            {
                AddUnique(roots, pluginRoot);
            }

            return roots;
        }

        internal static string FindFile(Assembly owner, string fileName, string[] folderNames, bool probePluginRoot)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            // No logger is passed, so resolution failures stay silent here. The first root holding
            // the file wins, so a copy beside the assembly beats one under a named folder.
            List<string> roots = Roots(new[] { owner }, folderNames, probePluginRoot);
            for (int i = 0; i < roots.Count; i++)
            {
                string probe = Path.Combine(roots[i], fileName);
                if (File.Exists(probe))
                {
                    return probe;
                }
            }

            return null;
        }

        internal static AssetBundle FindLoadedBundle(Func<AssetBundle, bool> match)
        {
            if (match == null)
            {
                return null;
            }

            // Null bundles are skipped, and a predicate that throws counts as no match, so the
            // search moves on to the next bundle.
            foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (bundle == null)
                {
                    continue;
                }

                try
                {
                    if (match(bundle))
                    {
                        return bundle;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        private static string DirectoryOf(Assembly assembly, ManualLogSource log, string logTag)
        {
            if (assembly == null)
            {
                return null;
            }

            // An empty location, as for an assembly loaded from bytes, adds no root. A thrown
            // exception is logged and adds none either.
            try
            {
                string location = assembly.Location;
                return string.IsNullOrEmpty(location) ? null : Path.GetDirectoryName(location);
            }
            catch (Exception e)
            {
                log?.LogWarning($"{logTag} Assembly directory resolve failed: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// The scan compares roots ignoring case, so /a/B and /a/b are one root. Null and empty
        /// roots are dropped.
        /// </summary>
        private static void AddUnique(List<string> roots, string root)
        {
            if (string.IsNullOrEmpty(root))
            {
                return;
            }

            for (int i = 0; i < roots.Count; i++)
            {
                if (string.Equals(roots[i], root, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            roots.Add(root);
        }
    }
}
