/*
 * Gives each plugin one hidden component that survives scene loads. Create builds it, and Activate
 * arms it with the plugin's Harmony instance and logger. Once active, its LateUpdate drives the
 * shared tick registry with the frame count. Its OnDestroy calls the subclass's TearDownPlugin,
 * and first logs an error if destruction came without an application quit. BeginTearDown and
 * UnpatchSelf are helpers for that shutdown.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TelleTec.Lifecycle
{
    /// <summary>
    /// Lifecycle host shared by every ZENRIRIX plugin. Subclasses supply the plugin-specific identity and
    /// tear-down through TearDownPlugin; the host drives the shared tick registry from LateUpdate and
    /// runs the tear-down when it is destroyed.
    /// </summary>
    internal abstract class PluginHost<THost> : MonoBehaviour where THost : PluginHost<THost>
    {
        /// <summary>
        /// Static fields are per closed generic type, so each THost has its own latch, shared by
        /// all of its instances.
        /// </summary>
        private static bool _tornDown;
        private Harmony _harmony;
        private ManualLogSource _log;
        private bool _activated;
        private bool _applicationQuitting;

        protected abstract string Package { get; }

        protected abstract string DestroyedEffect { get; }

        protected abstract void TearDownPlugin(Harmony harmony, ManualLogSource log);

        internal static bool HasTornDown
        {
            get { return _tornDown; }
        }

        /// <summary>True once Activate has run on this instance.</summary>
        internal bool IsActivated
        {
            get { return _activated; }
        }

        /// <summary>
        /// HideAndDontSave keeps the object hidden and unsaved, and DontDestroyOnLoad keeps it
        /// across scene changes. The component it returns does nothing until Activate is called.
        /// </summary>
        internal static THost Create(string objectName)
        {
            GameObject host = new GameObject(objectName)
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            DontDestroyOnLoad(host);
            return host.AddComponent<THost>();
        }

        /// <summary>
        /// Nothing guards a second call, which replaces the stored harmony and log.
        /// </summary>
        internal void Activate(Harmony harmony, ManualLogSource log)
        {
            _harmony = harmony;
            _log = log;
            _activated = true;
        }

        /// <summary>
        /// Claims the static tear-down latch. Returns false if the latch was already claimed.
        /// </summary>
        protected static bool BeginTearDown()
        {
            if (_tornDown) return false;
            _tornDown = true;
            return true;
        }

        /// <summary>Reverses this plugin's own Harmony patches.</summary>
        protected static void UnpatchSelf(Harmony harmony, ManualLogSource log, string package)
        {
            if (harmony == null) return;
            try
            {
                harmony.UnpatchSelf();
            }
            catch (Exception exception)
            {
                if (log != null)
                {
                    log.LogWarning(package + " shutdown warning: UnpatchSelf failed for Harmony id '" + harmony.Id + "': " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Every active host calls this each frame, and the frame-count token lets only the first
        /// call in a frame dispatch the registry.
        /// </summary>
        private void LateUpdate()
        {
            if (!_activated) return;

            ModuleTickRegistry.Tick(Time.frameCount);
        }

        /// <summary>
        /// Unity calls OnApplicationQuit before destroying objects at shutdown, which is how
        /// OnDestroy tells a normal quit from an early destruction.
        /// </summary>
        private void OnApplicationQuit()
        {
            _applicationQuitting = true;
        }

        private void OnDestroy()
        {
            // A host that was never activated has nothing to tear down and stays silent.
            if (!_activated)
            {
                return;
            }

            if (!_applicationQuitting)
            {
                _log?.LogError(
                    "[" + Package + "] Host destroyed outside application shutdown "
                    + "(frame=" + Time.frameCount + ", host='" + (gameObject != null ? gameObject.name : "<null>") + "', "
                    + "scene='" + (gameObject != null ? gameObject.scene.name : "<null>") + "'). " + DestroyedEffect);
            }

            // Tear-down runs on both paths. This host adds no run-once guard of its own;
            // BeginTearDown offers that latch.
            TearDownPlugin(_harmony, _log);
        }
    }
}
