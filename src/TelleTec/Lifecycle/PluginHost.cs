/*
 * Gives a plugin a hidden GameObject that survives scene loads. Once Activate supplies the Harmony
 * instance and log, it ticks the module registry from LateUpdate. When the object is destroyed
 * after activation, it logs an error unless the application is quitting and then calls the
 * subclass's TearDownPlugin. The teardown flag is static per closed THost type, so BeginTearDown
 * returns true once per subclass, however many hosts that subclass creates.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TelleTec.Lifecycle
{
    /// <summary>
    /// A hidden, persistent host object for a plugin: drives the module ticks each
    /// frame once activated and tears the plugin down when destroyed.
    /// </summary>
    internal abstract class PluginHost<THost> : MonoBehaviour where THost : PluginHost<THost>
    {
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

        internal bool IsActivated
        {
            get { return _activated; }
        }

        internal static THost Create(string objectName)
        {
            // HideAndDontSave keeps the object out of the hierarchy and scene saves, and
            // DontDestroyOnLoad keeps it across scene changes.
            var hostObject = new GameObject(objectName) { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(hostObject);
            return hostObject.AddComponent<THost>();
        }

        internal void Activate(Harmony harmony, ManualLogSource log)
        {
            _harmony = harmony;
            _log = log;
            _activated = true;
        }

        /// <summary>True the first time only; later calls return false.</summary>
        protected static bool BeginTearDown()
        {
            if (_tornDown) return false;
            _tornDown = true;
            return true;
        }

        protected static void UnpatchSelf(Harmony harmony, ManualLogSource log, string package)
        {
            // A null Harmony does nothing; a failing UnpatchSelf becomes a warning so teardown can
            // go on.
            if (harmony == null) return;
            try
            {
                harmony.UnpatchSelf();
            }
            catch (Exception exception)
            {
                log?.LogWarning(package + " shutdown warning: UnpatchSelf failed for Harmony id '" + harmony.Id + "': " + exception.Message);
            }
        }

        private void LateUpdate()
        {
            // Nothing ticks before Activate, so callbacks registered earlier first run on the
            // frame after activation.
            if (!_activated) return;
            ModuleTickRegistry.Tick(Time.frameCount);
        }

        private void OnApplicationQuit()
        {
            // Unity calls OnApplicationQuit before destroying objects at shutdown, so this flag
            // tells a normal exit from an unexpected destroy.
            _applicationQuitting = true;
        }

        private void OnDestroy()
        {
            // An unactivated host logs nothing and runs no teardown.
            if (!_activated) return;
            if (!_applicationQuitting)
            {
                GameObject host = gameObject;
                string hostName = host != null ? host.name : "<null>";
                string sceneName = host != null ? host.scene.name : "<null>";
                _log?.LogError("[" + Package + "] Host destroyed outside application shutdown (frame=" + Time.frameCount
                    + ", host='" + hostName + "', scene='" + sceneName + "'). " + DestroyedEffect);
            }
            // Teardown runs on both paths; TearDownPlugin can use BeginTearDown to act only once.
            TearDownPlugin(_harmony, _log);
        }
    }
}
