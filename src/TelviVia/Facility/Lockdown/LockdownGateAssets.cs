/*
 * Groups what one kind of sliding gate needs. Its load priority, log tag and bundle file name are
 * fixed values. Its logger, prefab, fallback door material and slam sound are provider delegates.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace TelviVia.Facility.Lockdown
{
    // Bundle, prefab, fallback door material and slam clip providers for one kind of
    // sliding gate.
    internal sealed class LockdownGateAssets
    {
        internal LockdownGateAssets(
            int priority,
            string logTag,
            string bundleName,
            Func<ManualLogSource> log,
            Func<GameObject> prefab,
            Func<Material> fallbackDoorMaterial,
            Func<AudioClip> slamClip)
        {
            Priority = priority;
            LogTag = logTag;
            BundleName = bundleName;
            Log = log;
            Prefab = prefab;
            FallbackDoorMaterial = fallbackDoorMaterial;
            SlamClip = slamClip;
        }

        // Load priority for this gate kind's bundle.
        internal int Priority { get; }

        // Diagnostic tag for log lines.
        internal string LogTag { get; }

        // File name of the asset bundle.
        internal string BundleName { get; }
        /// <summary>
        /// These hold delegates, not values. Callers invoke them, so each result comes from the
        /// provider at the time of the call rather than at construction.
        /// </summary>
        internal Func<ManualLogSource> Log { get; }
        internal Func<GameObject> Prefab { get; }
        internal Func<Material> FallbackDoorMaterial { get; }
        internal Func<AudioClip> SlamClip { get; }
    }
}
