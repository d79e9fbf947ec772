/*
 * Serves as the BepInEx entry point. Awake publishes the instance and the log, then wires core
 * hooks that other layers call back into: the module warning sink and a probe that asks whether a
 * plugin is loaded. It then runs the install steps, and last it makes a one-time JsonUtility
 * round-trip check that logs an error if a plugin-declared type does not serialize.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace TelleTec
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class CorePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.zenririx.core";
        public const string PluginName = "TelleTec";
        public const string PluginVersion = "1.0.12";
        public static CorePlugin Instance { get; private set; }

        public static ManualLogSource Log { get; private set; }

        /// <summary>
        /// This flag is static, so the serialization check runs at most once per process even if
        /// Awake runs again.
        /// </summary>
        private static bool _serializationCanaryReported;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // The lambda reads Log when each warning is raised, and by then Log has been assigned
            // on the line above.
            TelleTec.Modules.ModuleDiagnostics.WarningSink = message => Log.LogWarning(message);
            // The probe compares ownerId case-insensitively against the GUID keys of every plugin
            // the chainloader has loaded. It returns false when none match.
            TelviVia.Experience.UITheme.HudSurfaceOwnership.PluginLoadedProbe = ownerId =>
            {
                foreach (string bepGuid in BepInEx.Bootstrap.Chainloader.PluginInfos.Keys)
                {
                    if (string.Equals(bepGuid, ownerId, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                return false;
            };

            // These steps run only after Log and the warning sink are set, so any warning they
            // raise through ModuleDiagnostics reaches the BepInEx log.
            TelviVia.ShipSystems.ShipTerminal.TerminalSalesCapacity.Initialize();
            TelleTec.Modules.Monitor.MonitorArbiter.SubscribeToShipLayout();
            TelleTec.Modules.ShipSystems.ShipPresentationScopes.RegisterCapabilities();
            TelviVia.Experience.Scan.PinnedScanNodes.Install();
            TelviVia.Experience.UITheme.HudRoundEndRankPatches.Install();

            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
            ReportUnitySerializationHealth();
        }

        private static void ReportUnitySerializationHealth()
        {
            if (_serializationCanaryReported)
            {
                return;
            }

            // The flag is set before the attempt, so a throwing or failing round-trip is reported
            // once and never retried.
            _serializationCanaryReported = true;
            string failure;
            try
            {
                string json = UnityEngine.JsonUtility.ToJson(new SerializationCanary { canaryValue = 4711 });
                var restored = UnityEngine.JsonUtility.FromJson<SerializationCanary>(json);
                // Success needs all three conditions: non-empty JSON, the field name present in
                // the text, and the restored value equal to the value written. For example, output
                // of "{}" lacks the field name and takes the failure path.
                if (!string.IsNullOrEmpty(json) && json.IndexOf(nameof(SerializationCanary.canaryValue), StringComparison.Ordinal) >= 0
                    && restored != null && restored.canaryValue == 4711)
                {
                    return;
                }

                failure = "round-trip returned '" + json + "'";
            }
            catch (Exception e)
            {
                failure = "round-trip threw " + e.GetType().Name + ": " + e.Message;
            }

            // This line is reached only from the two failure paths, and failure then holds either
            // the returned JSON or the exception type and message.
            Log.LogError(
                "Unity JsonUtility is not serializing plugin-declared types in this profile (" + failure
                + "). The likely broken component is the FixPluginTypesSerialization preloader patcher "
                + "(missing, failed to run, or an incompatible version) — check BepInEx/patchers and the "
                + "preloader log. ZENRIRIX plugins read and write their own local data without JsonUtility, so they "
                + "are unaffected, but ANY other mod in this profile that saves or loads through JsonUtility "
                + "will silently lose its data with no error of its own.");
        }

        /// <summary>
        /// JsonUtility only writes public fields of types marked [Serializable], so both the
        /// attribute and the public field are needed for the canary to pass.
        /// </summary>
        [Serializable]
        private sealed class SerializationCanary
        {
            public int canaryValue;
        }
    }
}
