/*
 * BepInEx entry point for the shared core. Awake publishes the instance and log, then wires the
 * load receipt, diagnostic sinks, monitor arbitration, round-event hooks and HUD/scan patches. It
 * registers the credits and next-landing-item quota reward providers exactly once and finally runs
 * a JsonUtility round-trip check. Warning sinks for other plugins' modules are created per owner
 * GUID and cached so each owner logs under its own BepInEx source. CoreDiagnostics gives other
 * code a log handle that works before or after Awake, plus a guarded toggle for placement-reject
 * logging.
 */
using BepInEx;
using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using UnityEngine;
using TelleTec.Compat;
using TelleTec.Diagnostics;
using TelleTec.Lifecycle;
using TelleTec.Modules;
using TelleTec.Runtime.Quota;
using TelviVia.Experience.Scan;
using TelviVia.Experience.UITheme;
using TelviVia.ShipSystems.Rendering.Outlines;
using TelleTec.Modules.Quota;
using TelviVia.ShipSystems.ShipTerminal;
using TelleTec.Modules.Monitor;
using TelleTec.Modules.ShipSystems;

namespace TelleTec
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class CorePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.zenririx.core";
        public const string PluginName = "TelleTec";
        public const string PluginVersion = "1.0.18";
        /// <summary>
        /// Static, so it survives a second component instance. Its non-null value is the guard that
        /// prevents duplicate provider registration.
        /// </summary>
        private static QuotaCreditsRewardProvider _creditsRewardProvider;

        /// <summary>
        /// Plugins whose receipt readers this plugin bridges in its load receipt.
        /// </summary>
        private static readonly string[] ReceiptBridgedGuids =
        {
            "com.zenririx.company.lethalcctv",
            "SampleAuthor.GeneralImprovements",
            "com.zenririx.debugtools",
            "me.sampledev.facilitymeltdown",
            "com.zenririx.interactions",
            "com.zenririx.upgrades",
            "zenririx.lethalcompany.type05",
        };

        public static CorePlugin Instance { get; private set; }
        public static BepInEx.Logging.ManualLogSource Log { get; private set; }

        // Round-trip probe for Unity's JsonUtility, which silently ignores plugin-declared
        // types when the FixPluginTypesSerialization preloader patcher did not run.
        [Serializable]
        private sealed class SerializationCanary
        {
            public int canaryValue;
        }

        /// <summary>
        /// Static latch so the serialization check logs at most once per process, even if Awake
        /// runs again.
        /// </summary>
        private static bool _serializationCanaryReported;

        private static CorePluginHost _host;

        private static HarmonyLib.Harmony _containment;

        private void Awake()
        {
            // Instance and Log are set first because the sinks wired below call Log when they
            // fire.
            Instance = this;
            Log = Logger;
            // Installed as early as possible so every later receipt decision is recorded.
            LoadReceipt.InstallHook();
            // ReceiptBundles is passed as a method group, so the outline bundle state is re-read
            // each time the receipt enumerates it rather than being fixed now.
            LoadReceipt.Register(this, Log, "TelleTec.Receipt", ReceiptBundles, ReceiptBridgedGuids);
            Type05SpawnListGuard.InstallHook();
            ModuleDiagnostics.WarningSink = message => Log.LogWarning(message);
            // Each module owner gets its sink from WarningSinkFor, so ModuleTickRegistry warnings
            // land under that owner's log source.
            ModuleTickRegistry.SinkForOwner = WarningSinkFor;
            // The host object ticks the module registry each frame; one per process.
            if (_host == null) (_host = CorePluginHost.Create(PluginName + ".Host")).Activate(null, Log);
            // Probed as an ordinary BepInEx plugin-info read, never by reflecting into another assembly.
            HudSurfaceOwnership.PluginLoadedProbe = ownerId => { foreach (string key in Chainloader.PluginInfos.Keys) if (string.Equals(key, ownerId, StringComparison.OrdinalIgnoreCase)) return true; return false; };
            TerminalSalesCapacity.Initialize();
            // The containment-breach patches keep entrances shut while the facility lockdown is on.
            if (_containment == null)
            {
                _containment = new HarmonyLib.Harmony(PluginGuid + ".containment");
                _containment.PatchAll(typeof(TelviVia.Contracts.ContainmentBreach.ContainmentExitBlockPatch));
                _containment.PatchAll(typeof(TelviVia.Contracts.ContainmentBreach.ContainmentEntranceOpenBlockPatch));
            }
            MonitorArbiter.SubscribeToShipLayout();
            MonitorArbiter.SubscribeToRoundEvents();
            RoundEventPatches.Install();
            // The same LogGate.ClearRound handler is subscribed for both ship-ready-to-land and
            // disconnect, with priority int.MinValue and this plugin's GUID as owner.
            RoundEvents.Subscribe(RoundEvent.ShipReadyToLand, PluginGuid, int.MinValue, "LogGate.ClearRound", LogGate.ClearRound);
            RoundEvents.Subscribe(RoundEvent.Disconnected, PluginGuid, int.MinValue, "LogGate.ClearRound", LogGate.ClearRound);
            ShipPresentationScopes.RegisterCapabilities();
            PinnedScanNodes.Install();
            ScanCreaturesFirst.Install();
            HudRoundEndRankPatches.Install();
            // Credits as a quota reward. Guarded against double binding: an Awake that
            // runs twice must not register a second provider.
            if (_creditsRewardProvider == null)
            {
                // The reset hook is installed before the purse is handed to a provider, so
                // ResetShip calls are counted from the first run.
                TerminalCreditPurse.InstallRunResetHook();
                _creditsRewardProvider = new QuotaCreditsRewardProvider(TerminalCreditPurse.Shared);
                QuotaRewardBroker.RegisterProvider(_creditsRewardProvider);
                // Item-bearing reward kind, spawned into the ship on the next landing.
                NextLandingItemSpawner.Install();
                // The spawner's members are passed as delegates, and the provider's warnings go to
                // Core's log.
                QuotaRewardBroker.RegisterProvider(new NextLandingItemRewardProvider(
                    NextLandingItemSpawner.IsHost,
                    NextLandingItemSpawner.IsShipLanded,
                    NextLandingItemSpawner.ItemExists,
                    NextLandingItemSpawner.SpawnInShip,
                    NextLandingItemSpawner.SessionGeneration,
                    message => Log.LogWarning(message)));
            }
            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
            ReportUnitySerializationHealth();
        }

        /// <summary>Receipt-governed bundles this plugin reads.</summary>
        private static IEnumerable<KeyValuePair<string, BundleState>> ReceiptBundles()
        {
            // Iterator method: OutlineReceiptState runs only when the caller enumerates, not when
            // ReceiptBundles is called.
            yield return new KeyValuePair<string, BundleState>("zenririx-outlinehalo.bundle", OutlineReceiptState());
        }

        /// <summary>
        /// Map the outline installer's receipt state onto the hub's bundle states:
        /// Loaded, Missing when the file is absent, otherwise Failed once a load was
        /// attempted and Later before that.
        /// </summary>
        private static BundleState OutlineReceiptState()
        {
            // The check order sets precedence: Loaded wins first, then a missing file, then Failed
            // or Later depending on whether a load was attempted.
            if (OutlineRuntimeAssets.ReceiptLoaded)
            {
                return BundleState.Loaded;
            }

            if (!OutlineRuntimeAssets.ReceiptFilePresent())
            {
                return BundleState.Missing;
            }

            return OutlineRuntimeAssets.ReceiptLoadAttempted ? BundleState.Failed : BundleState.Later;
        }

        /// <summary>
        /// Cache of per-owner sinks keyed by exact GUID. It only grows, and it holds one log source
        /// per distinct external owner.
        /// </summary>
        private static readonly Dictionary<string, Action<string>> OwnerWarningSinks = new Dictionary<string, Action<string>>(StringComparer.Ordinal);

        /// <summary>
        /// The warning sink for a registered module owner: warnings route to that
        /// plugin's own named BepInEx source. <c>owner == null</c>, this plugin, and
        /// unknown owners stay on Core's source.
        /// </summary>
        private static Action<string> WarningSinkFor(string owner)
        {
            if (owner != null && OwnerWarningSinks.TryGetValue(owner, out Action<string> cached))
            {
                return cached;
            }

            // The fallback for null, Core's own GUID, or an unknown owner is not cached. Each call
            // builds a new lambda that reads Log at call time.
            if (owner == null || owner == PluginGuid || !Chainloader.PluginInfos.TryGetValue(owner, out PluginInfo info) || info?.Metadata == null)
            {
                return message => Log.LogWarning(message);
            }

            // The source is named after the owner plugin's display name, so warnings show under
            // that plugin in the BepInEx log.
            BepInEx.Logging.ManualLogSource ownerLog = BepInEx.Logging.Logger.CreateLogSource(info.Metadata.Name);
            Action<string> sink = message => ownerLog.LogWarning(message);
            OwnerWarningSinks[owner] = sink;
            return sink;
        }

        private static void ReportUnitySerializationHealth()
        {
            if (_serializationCanaryReported)
            {
                return;
            }

            // The latch is set before the check, so a throwing or failing round-trip is still
            // reported only once.
            _serializationCanaryReported = true;
            string failure;
            try
            {
                string json = JsonUtility.ToJson(new SerializationCanary { canaryValue = 4711 });
                SerializationCanary back = JsonUtility.FromJson<SerializationCanary>(json);
                // Both checks are needed. The JSON must contain the field name, and the
                // deserialized value must come back as the 4711 sent, so an output without the
                // field fails the first check.
                if (!string.IsNullOrEmpty(json) && json.IndexOf("canaryValue", StringComparison.Ordinal) >= 0 && back != null && back.canaryValue == 4711)
                {
                    return;
                }

                // Includes the raw JSON so the log shows what JsonUtility actually produced.
                failure = $"round-trip returned '{json}'";
            }
            catch (Exception ex)
            {
                failure = $"round-trip threw {ex.GetType().Name}: {ex.Message}";
            }

            Log.LogError(
                $"Unity JsonUtility is not serializing plugin-declared types in this profile ({failure}). " +
                "The likely broken component is the FixPluginTypesSerialization preloader patcher (missing, failed to run, or an incompatible version) — check BepInEx/patchers and the preloader log. " +
                "ZENRIRIX plugins read and write their own local data without JsonUtility, so they are unaffected, but ANY other mod in this profile that saves or loads through JsonUtility will silently lose its data with no error of its own.");
        }
    }

    public static class CoreDiagnostics
    {
        private static BepInEx.Logging.ManualLogSource _log;
        public static BepInEx.Logging.ManualLogSource Log
        {
            // Resolved lazily and cached. If read before Awake sets CorePlugin.Log, a standalone
            // "TelleTec" source is created and kept from then on, unless the setter replaces it.
            get => _log ?? (_log = CorePlugin.Log ?? BepInEx.Logging.Logger.CreateLogSource("TelleTec"));
            set => _log = value;
        }

        /// <summary>
        /// Provider-owned diagnostic toggle for detailed placement-reject logging. Off
        /// is the default unless a provider is assigned; a throwing delegate resolves
        /// off and logs one warning per session.
        /// </summary>
        public static Func<bool> DetailedPlacementRejectLoggingProvider { get; set; }

        public static bool DetailedPlacementRejectLogging
        {
            get
            {
                // Read into a local so a concurrent reassignment cannot swap the delegate between
                // the null check and the call.
                Func<bool> provider = DetailedPlacementRejectLoggingProvider;
                if (provider == null)
                {
                    return false;
                }

                try
                {
                    return provider();
                }
                catch (Exception ex)
                {
                    // LogGate.Once with session scope limits this warning to the first throw.
                    // Every throw still returns false.
                    if (LogGate.Once("TelleTec.Diagnostics.placementRejectProvider", LogScope.Session))
                    {
                        Log.LogWarning($"[TelleTec.Diagnostics] The placement-reject logging toggle threw {ex.GetType().Name}: {ex.Message}; detailed placement-reject logging stays off; later failures are not logged; check the plugin that registered DetailedPlacementRejectLoggingProvider.");
                    }

                    return false;
                }
            }
        }
    }
}
