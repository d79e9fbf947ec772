using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using TelleTec.Compat;
using TelleTec.Diagnostics;
using TelleTec.Lifecycle;
using TelleTec.Modules.Monitor;
using TelleTec.Modules.Net;
using TelleTec.Modules.Quota;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace TelleTec.Tests
{
    /// <summary>One stand-in game scene, as examples/Host lays it out, shared by the core's tests.</summary>
    [CollectionDefinition(CoreScene.Collection)]
    public sealed class CoreSceneCollection : ICollectionFixture<CoreScene>
    {
    }

    /// <summary>
    /// Built by xUnit once for the whole collection: a running host NetworkManager, the game
    /// singletons, a spawned Terminal, the ship's elevator and inner room, a floor collider, and
    /// one registered Flashlight item whose prefab carries GrabbableObject and NetworkObject.
    /// </summary>
    public sealed class CoreScene
    {
        /// <summary>
        /// The CollectionDefinition and the Collection attribute both name the collection through
        /// this constant, which is how CorePluginTests receives the shared CoreScene instance.
        /// </summary>
        public const string Collection = "core scene";

        public readonly NetworkManager Network;
        public readonly StartOfRound Round;
        public readonly Terminal Terminal;

        public CoreScene()
        {
            Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            Network.StartHost();
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().isHostingGame = true;
            new GameObject("RoundManager").AddComponent<RoundManager>();
            Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            var terminalObject = new GameObject("Terminal");
            Terminal = terminalObject.AddComponent<Terminal>();
            terminalObject.AddComponent<NetworkObject>().Spawn();
            Round.elevatorTransform = new GameObject("Elevator").transform;
            var room = new GameObject("ShipInnerRoom").AddComponent<BoxCollider>();
            room.isTrigger = true;
            room.size = new Vector3(4f, 3f, 4f);
            Round.shipInnerRoomBounds = room;
            // The floor is 0.2 high and centred at y -1.5, so its top at -1.4 lies inside the 4 by
            // 3 by 4 room trigger, which spans y -1.5 to 1.5 around the origin.
            var floor = new GameObject("ShipFloor") { layer = 11 };
            floor.transform.position = new Vector3(0f, -1.5f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(4f, 0.2f, 4f);
            var flashlight = ScriptableObject.CreateInstance<Item>();
            flashlight.itemName = "Flashlight";
            flashlight.spawnPrefab = new GameObject("FlashlightPrefab");
            flashlight.spawnPrefab.AddComponent<GrabbableObject>().itemProperties = flashlight;
            flashlight.spawnPrefab.AddComponent<NetworkObject>();
            Round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            // The next-landing-item test offers Flashlight, which is in this list, and Crowbar,
            // which is not.
            Round.allItemsList.itemsList.Add(flashlight);
        }
    }

    [Collection(CoreScene.Collection)]
    public class CorePluginTests
    {
        private readonly CoreScene _scene;

        /// <summary>
        /// The resets and the new plugin happen before every test, but the scene does not, so each
        /// test sets the credits and round flags it checks.
        /// </summary>
        public CorePluginTests(CoreScene scene)
        {
            _scene = scene;
            RoundEvents.ResetForTests();
            MonitorArbiter.ResetForTests();
            new GameObject("TelleTec").AddComponent<CorePlugin>();
        }

        /// <summary>
        /// SetShipReadyToLand raises ShipReadyToLand first, then the landed flags are set by hand;
        /// the round-event test expects that event once per Land.
        /// </summary>
        private void Land()
        {
            _scene.Round.SetShipReadyToLand();
            _scene.Round.shipHasLanded = true;
            _scene.Round.inShipPhase = false;
            _scene.Round.shipIsLeaving = false;
        }

        [Fact]
        public void Awake_LogsLoaded_AndRegistersBothQuotaRewardProviders()
        {
            Assert.Contains(Logger.Lines, line => line.EndsWith("TelleTec 1.0.18 loaded."));
            Assert.True(QuotaRewardBroker.IsProviderAvailable("credits"));
            Assert.True(QuotaRewardBroker.IsProviderAvailable("next_landing_item"));
        }

        [Fact]
        public void ShipReadyToLand_ClearsRoundLogKeys_ButNotSessionKeys()
        {
            // Once is true only the first time a key is seen in its scope; the ship-ready-to-land
            // call below clears Round keys, so test.round is new again while test.session stays
            // seen.
            Assert.True(LogGate.Once("test.round", LogScope.Round));
            Assert.True(LogGate.Once("test.session", LogScope.Session));
            Assert.False(LogGate.Once("test.round", LogScope.Round));

            _scene.Round.SetShipReadyToLand();

            Assert.True(LogGate.Once("test.round", LogScope.Round));
            Assert.False(LogGate.Once("test.session", LogScope.Session));
        }

        [Fact]
        public void CreditsReward_PaysEachActionOnce_AndAgainAfterResetShip()
        {
            _scene.Terminal.groupCredits = 100;
            var grant = new QuotaRewardGrant("credits", "test.milestone", 1, 50.9);

            // Offering the same action twice reports Granted both times but pays only once: 100
            // plus 50.9 ends at 150, so the amount is cut to 50 rather than rounded to 51.
            Assert.Equal(QuotaRewardResult.Granted, QuotaRewardBroker.Offer(grant));
            Assert.Equal(QuotaRewardResult.Granted, QuotaRewardBroker.Offer(grant));
            Assert.Equal(150, _scene.Terminal.groupCredits);
            // An amount of 0.7 comes to less than one whole credit and is deferred.
            Assert.Equal(QuotaRewardResult.Deferred, QuotaRewardBroker.Offer(new QuotaRewardGrant("credits", "test.small", 1, 0.7)));

            // After ResetShip the same action pays again, taking the credits from 150 to 200.
            _scene.Round.ResetShip();

            Assert.Equal(QuotaRewardResult.Granted, QuotaRewardBroker.Offer(grant));
            Assert.Equal(200, _scene.Terminal.groupCredits);
        }

        [Fact]
        public void NextLandingItemReward_WaitsForALandedShip_ThenSpawnsTheItemsInIt()
        {
            var grant = new QuotaRewardGrant("next_landing_item", "test.items", 1, 2, false, "Flashlight");
            _scene.Round.SetShipReadyToLand();
            // Counted after SetShipReadyToLand, so the comparison below covers only what the grant
            // spawns; the 2 in the grant is the number of items expected.
            int before = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Length;

            // The ship is only ready to land and has not landed, so the grant is deferred; the
            // Crowbar grant is deferred at this point too.
            Assert.Equal(QuotaRewardResult.Deferred, QuotaRewardBroker.Offer(grant));
            Assert.Equal(QuotaRewardResult.Deferred,
                QuotaRewardBroker.Offer(new QuotaRewardGrant("next_landing_item", "test.unknown", 1, 1, false, "Crowbar")));

            Land();
            Assert.Equal(QuotaRewardResult.Granted, QuotaRewardBroker.Offer(grant));
            GrabbableObject[] spawned = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
            Assert.Equal(before + 2, spawned.Length);
            // Skip(before) relies on the new objects coming last in FindObjectsOfType's order;
            // each must lie inside the inner-room trigger.
            Assert.All(spawned.Skip(before), item => Assert.True(_scene.Round.shipInnerRoomBounds.bounds.Contains(item.transform.position)));
        }

        [Fact]
        public void EndOfGame_ReleasesTheMonitorLeases()
        {
            Assert.True(MonitorArbiter.RegisterSurface("test.monitor", new TestSurface()));
            MonitorLease lease = MonitorArbiter.Acquire(new MonitorLeaseRequest("test.owner", "test.monitor", MonitorPriority.Banner), out MonitorLeaseOutcome outcome);
            Assert.Equal(MonitorLeaseOutcome.Granted, outcome);
            Assert.Equal(1, MonitorArbiter.HolderCount("test.monitor"));

            // EndOfGame must drop every holder, so the count goes to 0 and releasing the old lease
            // afterwards returns false.
            _scene.Round.EndOfGame(0, 1, 0);

            Assert.Equal(0, MonitorArbiter.HolderCount("test.monitor"));
            Assert.False(MonitorArbiter.Release(lease));
        }

        [Fact]
        public void RoundEventPatches_RaiseAutomaticLeaveOnlyBeforeTheShipLeaves_AndSavedValuesOnlyOnTheHost()
        {
            var seen = new List<RoundEvent>();
            foreach (RoundEvent moment in Enum.GetValues<RoundEvent>())
            {
                // One recorder for each RoundEvent value, so seen lists every raised event in the
                // order it was raised.
                RoundEvents.Subscribe(moment, "test", 0, "record", () => seen.Add(moment));
            }

            // Traced against the expected list: Land gives ShipReadyToLand, ShipLeave gives
            // ShipLeft, leaving automatically after that gives only ShipLeft, and EndOfGame gives
            // EndOfGame; after the second Land, leaving automatically gives ShipLeftAutomatically
            // and then ShipLeft.
            Land();
            _scene.Round.ShipLeave();
            _scene.Round.ShipLeaveAutomatically();
            _scene.Round.EndOfGame(0, 1, 0);
            Land();
            _scene.Round.ShipLeaveAutomatically();
            // On a non-host ResetSavedGameValues raises nothing, and only the host call adds
            // SavedValuesReset; hosting is switched back on because the scene is shared.
            GameNetworkManager.Instance.isHostingGame = false;
            GameNetworkManager.Instance.ResetSavedGameValues();
            GameNetworkManager.Instance.isHostingGame = true;
            GameNetworkManager.Instance.ResetSavedGameValues();

            Assert.Equal(new[]
            {
                RoundEvent.ShipReadyToLand, RoundEvent.ShipLeft, RoundEvent.ShipLeft, RoundEvent.EndOfGame,
                RoundEvent.ShipReadyToLand, RoundEvent.ShipLeftAutomatically, RoundEvent.ShipLeft, RoundEvent.SavedValuesReset,
            }, seen);
        }

        [Fact]
        public void PackageFloors_WarnsOnlyForInstalledPackagesOlderThanTheCoreLine()
        {
            var versions = new Dictionary<string, Version> { ["old"] = new Version(0, 9, 5), ["same"] = new Version(1, 0, 0) };
            var log = new ManualLogSource("test.floors");
            int before = Logger.Lines.Count;

            // The core version 1.0.18 gives the floor 1.0, as the message shows: old (0.9.5) is
            // older, same (1.0.0) is not, absent has no version from either lookup, and assembly
            // gets 0.1 from the second lookup because the first gives null, so the count is 2.
            int older = PackageFloors.ReportOlder(log, new[] { "old", "same", "absent", "assembly" },
                guid => versions.TryGetValue(guid, out Version v) ? v : null,
                guid => guid == "assembly" ? new Version(0, 1) : null, "1.0.18");

            Assert.Equal(2, older);
            string[] lines = Logger.Lines.Skip(before).ToArray();
            Assert.Contains(lines, l => l.Contains("old 0.9.5 is older than 1.0"));
            Assert.Contains(lines, l => l.Contains("assembly 0.1"));
        }

        [Fact]
        public void Type05Guard_RecordsWhetherTheLoadedLevelListsType05()
        {
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            var type05 = ScriptableObject.CreateInstance<EnemyType>();
            // The name is padded with spaces and still counts once its rarity is 5, while at
            // rarity 0 the level is treated as not listing it.
            type05.enemyName = " type-05 ";
            level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = type05, rarity = 0 });

            RoundManager.Instance.LoadNewLevel(1, level);
            Assert.False(Type05SpawnListGuard.ActiveOnLoadedLevel);

            level.Enemies[0].rarity = 5;
            RoundManager.Instance.LoadNewLevel(2, level);
            Assert.True(Type05SpawnListGuard.ActiveOnLoadedLevel);
        }

        [Fact]
        public void Handshake_HostRejectsAClientWithAnOlderModuleRevision_AndKeepsAMatchingOne()
        {
            // The constructor resets only RoundEvents and MonitorArbiter, so this test clears
            // these static registries itself.
            ModuleHandshakeService.ResetForTests();
            ModuleTickRegistry.ResetForTests();
            ModuleHandshakeService.Publish("zenririx.test", 2, "2.0.0");
            // Advancing one frame runs Start, Update and LateUpdate on the scene's behaviours
            // after Publish and before any client announces.
            Time.Advance(1f / 60f);

            // A client announcing revision 2 matches the published one and stays connected; one
            // announcing revision 1 is disconnected, and the host logs its client id with both
            // revisions, r2 and r1.
            Assert.True(Announce(2).IsConnectedClient);
            NetworkManager older = Announce(1);

            Assert.False(older.IsConnectedClient);
            Assert.Contains(Logger.Lines, l => l.Contains("Rejecting client " + older.LocalClientId) && l.Contains("protocol r2") && l.Contains("r1"));
        }

        [Fact]
        public void ScanPass_PutsCreatureNodesFirst_WhenHitsOutnumberTheScanElements()
        {
            var hud = new GameObject("HUD").AddComponent<HUDManager>();
            hud.scanElements = new[] { new GameObject("Scan0").AddComponent<RectTransform>(), new GameObject("Scan1").AddComponent<RectTransform>() };
            var player = new GameObject("Player").AddComponent<GameNetcodeStuff.PlayerControllerB>();
            player.gameplayCamera = new GameObject("Eye").AddComponent<Camera>();
            player.gameplayCamera.transform.position = new Vector3(0f, 50f, 0f);
            ScanNodeProperties enemy = null;
            // Four nodes lie straight ahead of the camera at z 5, 10, 15 and 20; only the
            // farthest, Node3, has nodeType 1, and enemy ends up holding it because the last pass
            // assigns it.
            for (int i = 0; i < 4; i++)
            {
                var node = new GameObject("Node" + i) { layer = 22 };
                node.transform.position = new Vector3(0f, 50f, 5f + 5f * i);
                node.AddComponent<BoxCollider>();
                var properties = node.AddComponent<ScanNodeProperties>();
                properties.nodeType = i == 3 ? 1 : 2;
                enemy = properties;
            }

            // There are two scan elements for four hits: the nodeType 1 node takes the first slot
            // although it is the farthest, and the nearest remaining node, Node0, takes the
            // second.
            hud.AssignNewNodes(player);

            Assert.Equal(2, hud.nodesOnScreen.Count);
            Assert.Same(enemy, hud.nodesOnScreen[0]);
            Assert.Equal("Node0", hud.nodesOnScreen[1].name);
        }

        [Fact]
        public void SetItemSales_GrowsTheSalesArrayToEveryItemAndVehicleFirst()
        {
            var item = ScriptableObject.CreateInstance<Item>();
            _scene.Terminal.buyableItemsList = new[] { item, item, item };
            _scene.Terminal.buyableVehicles = new[] { new BuyableVehicle() };
            _scene.Terminal.itemSalesPercentages = new[] { 80 };

            // Three items plus one vehicle need four entries, so the one-entry array grows to 4,
            // and entry 2, which is new, holds 100.
            _scene.Terminal.SetItemSales();

            Assert.Equal(4, _scene.Terminal.itemSalesPercentages.Length);
            Assert.Equal(100, _scene.Terminal.itemSalesPercentages[2]);
        }

        [Fact]
        public void ModuleTickWarnings_GoToTheOwningPluginsLogSource()
        {
            ModuleTickRegistry.ResetForTests();
            // The owner GUIDs given to RegisterTick belong to these two plugins: test.other
            // through OtherPlugin's BepInPlugin attribute, and PluginGuid through CorePlugin.
            new GameObject("TelleTec").AddComponent<CorePlugin>();
            new GameObject("OtherPlugin").AddComponent<OtherPlugin>();
            ModuleTickRegistry.RegisterTick("test.other", 0, "faulty", () => throw new InvalidOperationException("tick fault"));
            ModuleTickRegistry.RegisterTick(CorePlugin.PluginGuid, 1, "core faulty", () => throw new InvalidOperationException("core fault"));

            // Both faults must reach the log, so a throwing tick does not stop the other from
            // running, and each warning carries its owning plugin's name.
            ModuleTickRegistry.Tick();

            Assert.Contains(Logger.Lines, l => l.Contains("Other Plugin]") && l.Contains("tick fault"));
            Assert.Contains(Logger.Lines, l => l.Contains("TelleTec]") && l.Contains("core fault"));
        }

        /// <summary>
        /// An empty plugin whose attribute supplies the GUID test.other and the name Other Plugin,
        /// which the log line is checked for.
        /// </summary>
        [BepInEx.BepInPlugin("test.other", "Other Plugin", "1.0.0")]
        private sealed class OtherPlugin : BepInEx.BaseUnityPlugin
        {
        }

        /// <summary>
        /// Connects a new client to the scene's host and sends an announce message with a one-entry
        /// manifest whose version is built from the revision, so 1 gives 1.0.0; the payload is an
        /// int length followed by the UTF-8 bytes, which is why the writer is sized 4 plus the
        /// manifest length.
        /// </summary>
        private NetworkManager Announce(int revision)
        {
            var client = new GameObject("Client").AddComponent<NetworkManager>();
            client.StartClient(_scene.Network);
            byte[] manifest = System.Text.Encoding.UTF8.GetBytes(
                ModuleManifest.Create(new[] { new ModuleManifestEntry("zenririx.test", revision, revision + ".0.0") }).Encode());
            var writer = new FastBufferWriter(4 + manifest.Length, Unity.Collections.Allocator.Temp);
            writer.WriteValueSafe(manifest.Length);
            writer.WriteBytesSafe(manifest);
            client.CustomMessagingManager.SendNamedMessage(ModuleHandshakeMessages.AnnounceMessage, NetworkManager.ServerClientId, writer);
            return client;
        }

        /// <summary>
        /// Always available, and does nothing when applied or restored; its Info id matches
        /// test.monitor, the name it is registered under.
        /// </summary>
        private sealed class TestSurface : IMonitorSurfaceBinding
        {
            public object CaptureSnapshot() => "stock";
            public void RestoreSnapshot(object snapshot) { }
            public void Apply(MonitorLease lease) { }
            public bool IsAvailable => true;
            public MonitorSurfaceInfo Info => new MonitorSurfaceInfo("test.monitor", MonitorSurfaceBacking.OwnedTexture);
        }
    }
}
