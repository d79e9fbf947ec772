/*
 * Finds the outline shaders by name and keeps them in a static cache. A lookup first searches
 * every asset bundle Unity already has loaded, and only when none of them holds the shader does it
 * open the bundle file beside the add-on assembly, at most once. Shaders that are found are
 * cached, but misses are not, so later calls search again, and each missing name is logged only
 * once. The Receipt members report on that file and on its load.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using TelleTec.Diagnostics;

namespace TelviVia.ShipSystems.Rendering.Outlines
{
    internal static class OutlineRuntimeAssets
    {
        internal const string BundleName = "zenririx-outlinehalo.bundle";
        internal const string MaskShaderName = "ZENRIRIXOutlineHaloMaskShader";
        internal const string HaloShaderName = "ZENRIRIXOutlineHaloShader";

        /// <summary>
        /// Maps names to shaders; an entry destroyed by Unity compares equal to null and gets
        /// reloaded.
        /// </summary>
        private static readonly Dictionary<string, Shader> ShaderCache = new Dictionary<string, Shader>();
        /// <summary>
        /// Records the names already warned about, so repeated misses do not flood the log.
        /// </summary>
        private static readonly HashSet<string> WarnedShaders = new HashSet<string>();
        private static AssetBundle _bundle;
        private static bool _loadAttempted;

        internal static bool HasShaders()
        {
            // Both shaders are loaded before the test, so a miss on either one is logged.
            Shader mask = LoadShader(MaskShaderName);
            Shader halo = LoadShader(HaloShaderName);
            return mask != null && halo != null;
        }

        internal static Shader LoadShader(string shaderName)
        {
            if (string.IsNullOrWhiteSpace(shaderName))
                return null;

            Shader cachedShader;
            if (ShaderCache.TryGetValue(shaderName, out cachedShader) && cachedShader != null)
                return cachedShader;

            Shader loadedShader = LoadShaderFromBundles(shaderName);
            if (loadedShader != null)
            {
                ShaderCache[shaderName] = loadedShader;
            }
            else if (WarnedShaders.Add(shaderName))
            {
                ModuleLog.ShipSystems.LogWarning(
                    $"[Outline] Shader '{shaderName}' could not be loaded. Missing {BundleName}?"
                );
            }

            return loadedShader;
        }

        /// <summary>
        /// True only after the add-on's own bundle file has loaded; a shader found in some other
        /// loaded bundle leaves this false.
        /// </summary>
        internal static bool ReceiptLoaded { get { return _bundle != null; } }
        internal static bool ReceiptFilePresent() { return File.Exists(BundlePath()); }
        internal static bool ReceiptLoadAttempted { get { return _loadAttempted; } }

        private static Shader LoadShaderFromBundles(string shaderName)
        {
            var loaded = AssetBundle.GetAllLoadedAssetBundles();
            foreach (var candidate in loaded)
            {
                if (candidate == null)
                    continue;

                // LoadAsset cannot be used on streamed scene bundles, so they are skipped.
                if (candidate.isStreamedSceneAssetBundle)
                    continue;

                var shader = candidate.LoadAsset<Shader>(shaderName);
                if (shader != null)
                    return shader;
            }

            EnsureBundleLoaded();
            return _bundle != null ? _bundle.LoadAsset<Shader>(shaderName) : null;
        }

        private static void EnsureBundleLoaded()
        {
            if (_loadAttempted)
                return;

            // The flag is set before the checks, so a missing or unloadable file is tried once and
            // never again.
            _loadAttempted = true;
            string bundlePath = BundlePath();
            if (!File.Exists(bundlePath))
            {
                ModuleLog.ShipSystems.LogWarning($"[Outline] Bundle is missing at {bundlePath}.");
                return;
            }

            _bundle = AssetBundle.LoadFromFile(bundlePath);
            if (_bundle == null)
            {
                ModuleLog.ShipSystems.LogWarning($"[Outline] Failed to load outline bundle at {bundlePath}.");
            }
        }

        private static string BundlePath()
        {
            string assemblyPath = Assembly.GetExecutingAssembly().Location;
            // The bundle must sit in the assembly's directory; a null directory leaves only the
            // bundle name.
            return Path.Combine(Path.GetDirectoryName(assemblyPath) ?? string.Empty, BundleName);
        }
    }
}
