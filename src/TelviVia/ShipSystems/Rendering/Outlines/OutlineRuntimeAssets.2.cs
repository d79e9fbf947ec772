/*
 * Finds the outline mask and halo shaders by asset name, first in any asset bundle already loaded
 * and then in the add-on's own bundle file beside its assembly. Found shaders are cached by name.
 * A miss is not cached, so later calls search again, but the warning for that name is logged once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace TelviVia.ShipSystems.Rendering.Outlines;

internal static class OutlineRuntimeAssets
{
    internal const string BundleName = "zenririx-outlinehalo.bundle";
    internal const string MaskShaderName = "ZENRIRIXOutlineHaloMaskShader";
    internal const string HaloShaderName = "ZENRIRIXOutlineHaloShader";

    private static readonly Dictionary<string, Shader> ShaderCache = new(StringComparer.Ordinal);
    private static readonly HashSet<string> WarnedShaders = new(StringComparer.Ordinal);
    private static AssetBundle _bundle;
    private static bool _loadAttempted;

    internal static bool HasShaders()
    {
        Shader mask = LoadShader(MaskShaderName);
        Shader halo = LoadShader(HaloShaderName);
        return mask != null && halo != null;
    }

    internal static Shader LoadShader(string shaderName)
    {
        if (string.IsNullOrWhiteSpace(shaderName)) return null;
        // A cached entry that has become null is looked up again.
        if (ShaderCache.TryGetValue(shaderName, out Shader cached) && cached != null) return cached;

        Shader shader = LoadShaderFromBundles(shaderName);
        if (shader != null)
        {
            ShaderCache[shaderName] = shader;
            return shader;
        }

        if (WarnedShaders.Add(shaderName))
        {
            TelleTec.Diagnostics.ModuleLog.ShipSystems.LogWarning(
                $"[Outline] Shader '{shaderName}' could not be loaded. Missing {BundleName}?");
        }
        return null;
    }

    internal static bool ReceiptLoaded => _bundle != null;

    internal static bool ReceiptFilePresent()
    {
        return File.Exists(BundlePath());
    }

    internal static bool ReceiptLoadAttempted => _loadAttempted;

    private static Shader LoadShaderFromBundles(string shaderName)
    {
        // Streamed-scene bundles are skipped, and the first bundle holding the name wins, so an
        // already loaded bundle takes priority over the own file.
        AssetBundle[] loaded = AssetBundle.GetAllLoadedAssetBundles();
        foreach (AssetBundle bundle in loaded)
        {
            if (bundle == null || bundle.isStreamedSceneAssetBundle) continue;
            Shader shader = bundle.LoadAsset<Shader>(shaderName);
            if (shader != null) return shader;
        }

        EnsureBundleLoaded();
        if (_bundle == null) return null;
        return _bundle.LoadAsset<Shader>(shaderName);
    }

    private static void EnsureBundleLoaded()
    {
        // The attempt flag is set before the file check, so a missing or unreadable bundle is
        // tried once per run and later calls keep returning null.
        if (_loadAttempted) return;
        _loadAttempted = true;
        string path = BundlePath();
        if (!File.Exists(path))
        {
            TelleTec.Diagnostics.ModuleLog.ShipSystems.LogWarning($"[Outline] Bundle is missing at {path}.");
            return;
        }

        _bundle = AssetBundle.LoadFromFile(path);
        if (_bundle == null)
        {
            TelleTec.Diagnostics.ModuleLog.ShipSystems.LogWarning($"[Outline] Failed to load outline bundle at {path}.");
        }
    }

    private static string BundlePath()
    {
        // If the assembly location has no directory, the bare file name is used and resolves
        // against the working directory.
        string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
        return Path.Combine(dir, BundleName);
    }
}
