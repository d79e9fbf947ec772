/*
 * Finds audio files in plugin folders, loads each one asynchronously through UnityWebRequest, and
 * caches the clip by file name, ignoring case. Request answers from the cache at once, or queues
 * the callback when a load for that name is already running. Otherwise it resolves a path, picks a
 * decoder from the extension, and starts Load on the requester's MonoBehaviour. Load moves the
 * name from Pending into Clips or Failed and runs every queued callback. All state is static and
 * shared by every requester, and a failed name is never retried.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using TelleTec;
using TelleTec.Assets;

namespace TelviVia.Facility.Shared
{
    public static class FacilityAudioClipLoader
    {
        /// <summary>
        /// Directory names handed to PluginAssets.Roots, together with the assemblies, when
        /// collecting the search roots.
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
        private const string AudioDirectory = "Audio";
        private const string ContractAudioDirectory = "ContractAudio";

        /// <summary>
        /// The three collections use the same key and comparer. A name sits in Pending while it
        /// loads, then moves to Clips on success or to Failed on any error.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, List<Action<AudioClip>>> Pending = new Dictionary<string, List<Action<AudioClip>>>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, MonoBehaviour> PendingOwners = new Dictionary<string, MonoBehaviour>(StringComparer.OrdinalIgnoreCase);

        public static void Request(MonoBehaviour owner, string fileName, Action<AudioClip> completed)
        {
            if (owner == null || string.IsNullOrWhiteSpace(fileName))
            {
                return;
            }

            AudioClip clip;
            // A destroyed Unity clip compares equal to null, so a cached but destroyed clip falls
            // through and is loaded again.
            if (Clips.TryGetValue(fileName, out clip) && clip != null)
            {
                if (completed != null)
                {
                    completed(clip);
                }
                return;
            }
            // A failure is permanent. The callback is dropped without ever being invoked.
            if (Failed.Contains(fileName))
            {
                return;
            }

            List<Action<AudioClip>> callbacks;
            // This request joins a load already in flight. A null callback is not stored, but the
            // load is not started twice while its owner can still run it.
            if (Pending.TryGetValue(fileName, out callbacks))
            {
                MonoBehaviour loader;
                if (PendingOwners.TryGetValue(fileName, out loader) && loader != null && loader.gameObject.activeInHierarchy)
                {
                    if (completed != null)
                    {
                        callbacks.Add(completed);
                    }
                    return;
                }
            }

            // The requester's assembly is passed to the root search and named in the log messages.
            Assembly requester = owner.GetType().Assembly;
            string requesterName = requester.GetName().Name;
            string path = ResolvePath(fileName, requester);
            if (string.IsNullOrEmpty(path))
            {
                Failed.Add(fileName);
                CoreDiagnostics.Log?.LogWarning("[TelleTec][Audio] Missing facility audio '" + fileName + "' for " + requesterName + ".");
                return;
            }

            AudioType type = ResolveAudioType(path);
            if (type == AudioType.UNKNOWN)
            {
                Failed.Add(fileName);
                CoreDiagnostics.Log?.LogWarning("[TelleTec][Audio] Unsupported facility audio extension '" + fileName + "' for " + requesterName + ".");
                return;
            }

            if (callbacks == null)
            {
                callbacks = new List<Action<AudioClip>>();
            }
            if (completed != null)
            {
                callbacks.Add(completed);
            }
            // Pending is filled before the coroutine starts, so requests made while it runs join
            // this list.
            Pending[fileName] = callbacks;
            PendingOwners[fileName] = owner;
            owner.StartCoroutine(Load(fileName, path, type, requesterName));
        }

        private static string ResolvePath(string fileName, Assembly requester)
        {
            // Forward slashes are converted, so a file name may include subfolders on any
            // platform.
            string normalized = fileName.Replace('/', Path.DirectorySeparatorChar);
            List<string> roots = PluginAssets.Roots(
                new[] { requester, typeof(FacilityAudioClipLoader).Assembly },
                PackageDirectoryNames,
                false,
                CoreDiagnostics.Log,
                "[TelleTec][Audio]");
            // Roots are tried in order. Within each root the Audio folder is checked first, then
            // ContractAudio, then the root itself, and the first existing file wins.
            for (int i = 0; i < roots.Count; i++)
            {
                string root = roots[i];
                string direct = Path.Combine(root, AudioDirectory, normalized);
                if (File.Exists(direct))
                {
                    return direct;
                }

                string contract = Path.Combine(root, ContractAudioDirectory, normalized);
                if (File.Exists(contract))
                {
                    return contract;
                }

                string flat = Path.Combine(root, normalized);
                if (File.Exists(flat))
                {
                    return flat;
                }
            }

            return null;
        }

        /// <summary>
        /// Only .ogg, .wav and .mp3 are recognised. Any other extension, or none, returns UNKNOWN,
        /// and Request then marks the name failed.
        /// </summary>
        private static AudioType ResolveAudioType(string path)
        {
            string extension = Path.GetExtension(path);
            if (string.Equals(extension, ".ogg", StringComparison.OrdinalIgnoreCase)) return AudioType.OGGVORBIS;
            if (string.Equals(extension, ".wav", StringComparison.OrdinalIgnoreCase)) return AudioType.WAV;
            if (string.Equals(extension, ".mp3", StringComparison.OrdinalIgnoreCase)) return AudioType.MPEG;
            return AudioType.UNKNOWN;
        }

        private static IEnumerator Load(string fileName, string path, AudioType audioType, string ownerName)
        {
            // The local path is turned into a file URI for the request. The using block disposes
            // the request on every exit, including the early yield breaks.
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, audioType))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Failed.Add(fileName);
                    Pending.Remove(fileName);
                    CoreDiagnostics.Log?.LogWarning("[TelleTec][Audio] Failed loading '" + fileName + "' for " + ownerName + ": " + request.error);
                    yield break;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                if (clip == null)
                {
                    Failed.Add(fileName);
                    Pending.Remove(fileName);
                    CoreDiagnostics.Log?.LogWarning("[TelleTec][Audio] Decoded null clip '" + fileName + "' for " + ownerName + ".");
                    yield break;
                }

                // The clip name is a fixed prefix plus the bare file name, with folders and
                // extension removed.
                clip.name = "ZENRIRIX_" + Path.GetFileNameWithoutExtension(fileName);
                Clips[fileName] = clip;
                List<Action<AudioClip>> callbacks;
                if (Pending.TryGetValue(fileName, out callbacks))
                {
                    // The name is removed from Pending before the callbacks run, so a callback
                    // that requests the same name gets the cached clip instead of joining this
                    // list. Each callback runs in its own try, so one that throws does not stop
                    // the rest.
                    Pending.Remove(fileName);
                    for (int i = 0; i < callbacks.Count; i++)
                    {
                        try { callbacks[i]?.Invoke(clip); }
                        catch (Exception ex) { CoreDiagnostics.Log?.LogWarning("[TelleTec][Audio] Clip callback failed for '" + fileName + "' for " + ownerName + ": " + ex.Message); }
                    }
                }
                CoreDiagnostics.Log?.LogInfo("[TelleTec][Audio] Loaded '" + fileName + "' as " + audioType + " for " + ownerName + ".");
            }
        }
    }
}
