/*
 * Finds an audio file by name and decodes it with UnityWebRequest in a coroutine run by the
 * caller's MonoBehaviour, then hands the clip to callbacks. It looks beside the requesting
 * plugin's assembly, beside this loader's assembly, and in known package folders under the BepInEx
 * plugin path. Four static tables, keyed by file name ignoring case, hold the shared state:
 * decoded clips, callbacks waiting on a load in flight, the behaviour running each load, and names
 * that failed. Request is the single entry point: it answers from the cache, drops known failures,
 * joins an active load, or resolves a path and type and starts Load. Load fills the cache and
 * drains the waiters.
 */
namespace TelviVia.Facility.Shared
{
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using TelleTec;

/// <summary>
/// Loads runtime audio from known ZENRIRIX package sidecar folders.
/// </summary>
public static class FacilityAudioClipLoader
{
    /// <summary>
    /// Subfolders tried under each root, Audio first and then ContractAudio, before the root folder
    /// itself is tried.
    /// </summary>
    private const string AudioDirectory = "Audio";
    private const string ContractAudioDirectory = "ContractAudio";

    /// <summary>
    /// Distributions whose root folders may host sidecar audio folders.
    /// </summary>
    private static readonly string[] PackageDirectoryNames =
    {
        "TelleTec",
        "zenririx-TelleTec",
        "TelviVia",
        "zenririx-TelviVia",
        "LethalCCTV",
        "zenririx-LethalCCTV"
    };

    /// <summary>
    /// Keys compare ignoring case, so "Alarm.OGG" and "alarm.ogg" share one cache entry, one waiter
    /// list and one failure mark.
    /// </summary>
    private static readonly Dictionary<string, AudioClip> Clips = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, List<Action<AudioClip>>> Pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A name goes in here on a missing file, an unknown extension, a request error or a null clip.
    /// Nothing in this class removes it, so later Requests for that name return without calling
    /// back.
    /// </summary>
    private static readonly HashSet<string> Failed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Records which behaviour runs each in-flight coroutine, so Request can tell whether that load
    /// can still finish.
    /// </summary>
    private static readonly Dictionary<string, MonoBehaviour> PendingOwners = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Requests one facility audio clip and invokes the callback once loaded.
    /// </summary>
    public static void Request(MonoBehaviour owner, string fileName, Action<AudioClip> completed)
    {
        // With no owner there is no behaviour to run the coroutine, so the request is dropped and
        // the callback never runs.
        if (owner == null || string.IsNullOrWhiteSpace(fileName))
        {
            return;
        }

        // The null test also catches a clip that Unity has destroyed, which then falls through and
        // is loaded again.
        if (Clips.TryGetValue(fileName, out AudioClip cached) && cached != null)
        {
            completed?.Invoke(cached);
            return;
        }

        if (Failed.Contains(fileName))
        {
            return;
        }

        // A load joins the one in flight while its owner can still run it.
        if (Pending.TryGetValue(fileName, out List<Action<AudioClip>> callbacks)
            && PendingOwners.TryGetValue(fileName, out MonoBehaviour loader) && loader != null && loader.gameObject.activeInHierarchy)
        {
            if (completed != null)
            {
                callbacks.Add(completed);
            }

            return;
        }

        // The search starts from the folder of the owner's assembly, so a plugin's own sidecar
        // folders are checked first.
        string path = ResolvePath(fileName, owner.GetType().Assembly);
        if (string.IsNullOrEmpty(path))
        {
            Failed.Add(fileName);
            CoreDiagnostics.Log?.LogWarning($"[LethalCCTV][Audio] Missing facility audio '{fileName}'.");
            return;
        }

        AudioType audioType = ResolveAudioType(path);
        if (audioType == AudioType.UNKNOWN)
        {
            Failed.Add(fileName);
            CoreDiagnostics.Log?.LogWarning($"[LethalCCTV][Audio] Unsupported facility audio extension '{fileName}'.");
            return;
        }

        // When the join above fails because the earlier owner is gone or inactive, callbacks still
        // holds the earlier waiters, so they carry over into this new load.
        callbacks ??= new List<Action<AudioClip>>();
        if (completed != null)
        {
            callbacks.Add(completed);
        }

        // Both tables are filled before the coroutine starts, because Load reads Pending when the
        // request finishes.
        Pending[fileName] = callbacks;
        PendingOwners[fileName] = owner;
        owner.StartCoroutine(Load(fileName, path, audioType));
    }

    private static IEnumerator Load(string fileName, string path, AudioType audioType)
    {
        string uri = new Uri(path).AbsoluteUri;
        using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(uri, audioType);
        yield return request.SendWebRequest();

        // On either failure the name is marked as failed, and its waiters are discarded without
        // being called.
        if (request.result != UnityWebRequest.Result.Success)
        {
            Failed.Add(fileName);
            Pending.Remove(fileName);
            CoreDiagnostics.Log?.LogWarning($"[LethalCCTV][Audio] Failed loading '{fileName}': {request.error}");
            yield break;
        }

        AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
        if (clip == null)
        {
            Failed.Add(fileName);
            Pending.Remove(fileName);
            CoreDiagnostics.Log?.LogWarning($"[LethalCCTV][Audio] Decoded null clip '{fileName}'.");
            yield break;
        }

        // The clip name drops the folder and extension: for example, "sub/alarm.ogg" gives
        // "ZENRIRIX_alarm".
        clip.name = "ZENRIRIX_" + Path.GetFileNameWithoutExtension(fileName);
        // The clip is cached before the callbacks run, so a Request made from inside a callback is
        // answered at once from Clips.
        Clips[fileName] = clip;

        if (Pending.TryGetValue(fileName, out List<Action<AudioClip>> callbacks))
        {
            Pending.Remove(fileName);
            // Each callback runs in its own try, so one that throws is logged and the rest still
            // get the clip.
            for (int i = 0; i < callbacks.Count; i++)
            {
                try
                {
                    callbacks[i]?.Invoke(clip);
                }
                catch (Exception exception)
                {
                    CoreDiagnostics.Log?.LogWarning($"[LethalCCTV][Audio] Clip callback failed for '{fileName}': {exception.Message}");
                }
            }
        }

        CoreDiagnostics.Log?.LogInfo($"[LethalCCTV][Audio] Loaded '{fileName}' as {audioType}.");
    }

    private static string ResolvePath(string fileName, Assembly requester)
    {
        // The first existing file wins. For "sub/a.ogg" the checks are root/Audio/sub/a.ogg, then
        // root/ContractAudio/sub/a.ogg, then root/sub/a.ogg, and only then the next root.
        string normalized = fileName.Replace('/', Path.DirectorySeparatorChar);
        foreach (string root in EnumerateRoots(requester))
        {
            string audioPath = Path.Combine(root, AudioDirectory, normalized);
            if (File.Exists(audioPath))
            {
                return audioPath;
            }

            string contractPath = Path.Combine(root, ContractAudioDirectory, normalized);
            if (File.Exists(contractPath))
            {
                return contractPath;
            }

            string directPath = Path.Combine(root, normalized);
            if (File.Exists(directPath))
            {
                return directPath;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds the ordered search roots: the requester's assembly folder, this assembly's folder,
    /// then each listed package folder under the plugin path that exists. The seen set ignores case
    /// and skips empty entries, so a folder reached twice, such as when the requester is this
    /// assembly, appears once.
    /// </summary>
    private static IEnumerable<string> EnumerateRoots(Assembly requester)
    {
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<string> roots = new();

        void add(string candidate)
        {
            if (string.IsNullOrEmpty(candidate) || !seen.Add(candidate))
            {
                return;
            }

            roots.Add(candidate);
        }

        add(DirectoryOf(requester));
        add(DirectoryOf(typeof(FacilityAudioClipLoader).Assembly));

        // If reading the plugin path fails, the error is logged and the search goes on with the
        // assembly folders alone.
        string pluginRoot = null;
        try
        {
            pluginRoot = BepInEx.Paths.PluginPath;
        }
        catch (Exception exception)
        {
            CoreDiagnostics.Log?.LogWarning($"[TelleTec][Audio] Plugin root resolve failed: {exception.Message}");
        }

        if (!string.IsNullOrEmpty(pluginRoot))
        {
            for (int i = 0; i < PackageDirectoryNames.Length; i++)
            {
                string candidate = Path.Combine(pluginRoot, PackageDirectoryNames[i]);
                if (Directory.Exists(candidate))
                {
                    add(candidate);
                }
            }
        }

        return roots;
    }

    /// <summary>
    /// Returns null instead of throwing when the assembly is missing, has no location (as with an
    /// assembly loaded from bytes), or its location cannot be read.
    /// </summary>
    private static string DirectoryOf(Assembly assembly)
    {
        if (assembly == null)
        {
            return null;
        }

        try
        {
            string location = assembly.Location;
            return string.IsNullOrEmpty(location) ? null : Path.GetDirectoryName(location);
        }
        catch (Exception exception)
        {
            CoreDiagnostics.Log?.LogWarning($"[TelleTec][Audio] Assembly directory resolve failed: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Only .ogg, .wav and .mp3 map to a type, matched ignoring case. Anything else returns
    /// UNKNOWN, which Request records as a failure.
    /// </summary>
    private static AudioType ResolveAudioType(string path)
    {
        string extension = Path.GetExtension(path);
        if (string.Equals(extension, ".ogg", StringComparison.OrdinalIgnoreCase))
        {
            return AudioType.OGGVORBIS;
        }

        if (string.Equals(extension, ".wav", StringComparison.OrdinalIgnoreCase))
        {
            return AudioType.WAV;
        }

        if (string.Equals(extension, ".mp3", StringComparison.OrdinalIgnoreCase))
        {
            return AudioType.MPEG;
        }

        return AudioType.UNKNOWN;
    }
}
}
