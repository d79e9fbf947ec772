/*
 * Checks interior placement against a small dungeon built by hand. A vault request must land on a
 * room floor, back to a wall, in a room far enough from the main entrance. Requests that no tile
 * can meet must give no plan. An authored placement recorded in a tile must resolve back to that
 * tile and make the dungeon flow require it. Tile kinds and profile JSON must be read as expected.
 * InteriorScene is an xUnit class fixture shared by these tests, and each test calls Use to point
 * the generator at one dungeon and reset the placement service's run state before it asks for a
 * plan.
 */
using DunGen;
using TelviVia.Facility.Interior.Placement;
using TelviVia.Facility.Interior.Placement.Authored;
using UnityEngine;
using Xunit;

namespace TelleTec.Tests
{
    // A dungeon of three tiles in a row, laid out as the host's generator would: an entrance hall,
    // a corridor and a storage room, each with a floor and two long walls, joined by doorways; the
    // facility's main entrance stands inside the hall. The round (StartOfRound) holds the layer mask
    // that floor probes use.
    public sealed class InteriorScene
    {
        /// <summary>
        /// The full three-tile dungeon; EntranceOnly holds just the hall, whose Dungeon field still
        /// points at this one.
        /// </summary>
        public readonly Dungeon Dungeon;
        public readonly Dungeon EntranceOnly;

        public InteriorScene()
        {
            // A new RoundManager is made on each construction, but StartOfRound is created only
            // when none exists, so an instance made elsewhere keeps its settings.
            new GameObject("RoundManager").AddComponent<RoundManager>();
            StartOfRound.Instance ??= new GameObject("StartOfRound").AddComponent<StartOfRound>();
            Dungeon = new GameObject("Dungeon").AddComponent<Dungeon>();
            EntranceOnly = new GameObject("EntranceOnlyDungeon").AddComponent<Dungeon>();
            // Tiles sit 8 units apart on x, matching their 8-unit width, so neighbours meet at x =
            // 4 and x = 12.
            Tile hall = Room(Dungeon, "EntranceHall", 0f), corridor = Room(Dungeon, "Corridor", 8f), storage = Room(Dungeon, "StorageRoom", 16f);
            Join(hall, corridor);
            Join(corridor, storage);
            EntranceOnly.AllTiles.Add(hall);
            // The entrance at (-3, -200, 0) lies inside the hall, which spans x -4 to 4; the
            // distances worked out in the tests below are taken from this point.
            var inside = new GameObject("MainEntranceInside").AddComponent<EntranceTeleport>();
            inside.transform.position = new Vector3(-3f, -200f, 0f);
        }

        public void Use(Dungeon dungeon)
        {
            // The generator object is made once and then reused; ResetRunState follows so state
            // from an earlier test does not carry into the next plan.
            RoundManager.Instance.dungeonGenerator ??= new GameObject("DungeonGenerator").AddComponent<RuntimeDungeon>();
            RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon = dungeon;
            InteriorPlacementService.ResetRunState();
        }

        private static Tile Room(Dungeon dungeon, string name, float x)
        {
            var tile = new GameObject(name).AddComponent<Tile>();
            tile.transform.position = new Vector3(x, -200f, 0f);
            // Bounds are centred 1.5 above the tile origin with height 3, so each room spans y
            // -200 to -197 and ±4 on x and z around its centre.
            tile.Bounds = new Bounds(new Vector3(x, -198.5f, 0f), new Vector3(8f, 3f, 8f));
            tile.Placement.Position = tile.transform.position;
            tile.Dungeon = dungeon;
            // The floor slab's top is -200.1 + 0.1 = -200, the room's floor height, and its 8.4
            // depth reaches under both walls.
            Slab(new Vector3(x, -200.1f, 0f), new Vector3(8f, 0.2f, 8.4f));
            // The walls stand at z = ±4.1 with 0.2 thickness, so their inner faces are at z = ±4;
            // the ends along x have no wall, which leaves the doorway edges open.
            Slab(new Vector3(x, -198.5f, 4.1f), new Vector3(8f, 3f, 0.2f));
            Slab(new Vector3(x, -198.5f, -4.1f), new Vector3(8f, 3f, 0.2f));
            dungeon.AllTiles.Add(tile);
            return tile;
        }

        private static void Slab(Vector3 center, Vector3 size)
        {
            var slab = new GameObject("Slab").AddComponent<BoxCollider>();
            slab.transform.position = center;
            slab.size = size;
        }

        private static void Join(Tile a, Tile b)
        {
            var from = new GameObject(a.name + "Door").AddComponent<Doorway>();
            var to = new GameObject(b.name + "Door").AddComponent<Doorway>();
            // Both doorways sit on the floor at the shared edge: for hall and corridor the mean of
            // (0, -198.5, 0) and (8, -198.5, 0) is (4, -198.5, 0), lowered 1.5 to (4, -200, 0).
            from.transform.position = to.transform.position = (a.Bounds.center + b.Bounds.center) * 0.5f + Vector3.down * 1.5f;
            (from.Tile, to.Tile, from.ConnectedDoorway, to.ConnectedDoorway) = (a, b, to, from);
            // The tuple above links the pair in both directions; each tile then lists its own side
            // as a used doorway.
            a.UsedDoorways.Add(from);
            b.UsedDoorways.Add(to);
        }
    }

    public class InteriorPlacementTests : IClassFixture<InteriorScene>
    {
        private readonly InteriorScene _scene;

        public InteriorPlacementTests(InteriorScene scene) => _scene = scene;

        /// <summary>
        /// A vault-role request with a 0.05 footprint; only the minimum entrance distance changes
        /// between tests.
        /// </summary>
        private static InteriorPlacementRequest Safe(float minEntranceDistance) => new InteriorPlacementRequest
        {
            Role = InteriorPlacementRole.VaultWallOrFloorSafe,
            Footprint = FixtureFootprint.Vault(0.05f),
            MinEntranceDistance = minEntranceDistance,
        };

        [Fact]
        public void Safe_GoesOnTheRoomFloor_BackToAWall_FacingIntoTheRoom()
        {
            _scene.Use(_scene.Dungeon);

            // Both the corridor (11 units from the entrance at x = -3) and the storage room (19
            // units) clear the 6-unit minimum, so distance alone does not pick StorageRoom.
            Assert.True(InteriorPlacementService.TryBuildPlan(Safe(6f), out InteriorPlacementPlan plan));

            Assert.Equal("StorageRoom", plan.Pose.TileName);
            // The pose must rest on the floor slab's top at y = -200, to two decimals, and lie
            // within 1 unit of a wall face at z = ±4.
            Assert.Equal(-200f, plan.Pose.Position.y, 2);
            Assert.True(Mathf.Abs(plan.Pose.Position.z) > 3f);
            // Facing into the room means Forward points against the sign of z: at z = 3.9 the
            // check needs -3.9 · Forward.z > 3.51, that is Forward.z < -0.9.
            Assert.True(Vector3.Dot(plan.Pose.Forward, new Vector3(0f, 0f, -plan.Pose.Position.z)) > 0.9f * Mathf.Abs(plan.Pose.Position.z));
        }

        [Fact]
        public void NoPlan_ForAnEmptyDungeon_OnlyAnEntranceTile_OrNoRoomFarEnoughFromTheEntrance()
        {
            // A dungeon with no tiles gives false and leaves the plan null.
            _scene.Use(new GameObject("EmptyDungeon").AddComponent<Dungeon>());
            Assert.False(InteriorPlacementService.TryBuildPlan(Safe(6f), out InteriorPlacementPlan plan));
            Assert.Null(plan);

            // Even with no distance limit, a dungeon holding only the entrance hall yields no
            // plan.
            _scene.Use(_scene.EntranceOnly);
            Assert.False(InteriorPlacementService.TryBuildPlan(Safe(0f), out plan));

            // The farthest room centre is 19 units from the entrance, short of 30, so no tile
            // qualifies.
            _scene.Use(_scene.Dungeon);
            Assert.False(InteriorPlacementService.TryBuildPlan(Safe(30f), out plan));
        }

        [Fact]
        public void AuthoredPlacement_RecordedInATile_ResolvesThere_AndForcesThatTileIntoItsFlow()
        {
            // The profile folder is created first so the broken profile below can be written.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(AuthoredInteriorPlacementStore.LocalProfilePath));
            // A local profile that does not parse is kept aside before anything can overwrite it.
            System.IO.File.Delete(AuthoredInteriorPlacementStore.LocalProfilePath + ".unreadable.bak");
            System.IO.File.WriteAllText(AuthoredInteriorPlacementStore.LocalProfilePath, "{\"placements\": [");
            AuthoredInteriorPlacementStore.Load();
            Assert.Equal("{\"placements\": [", System.IO.File.ReadAllText(AuthoredInteriorPlacementStore.LocalProfilePath + ".unreadable.bak"));
            // The broken profile is removed so the recording below does not meet it.
            System.IO.File.Delete(AuthoredInteriorPlacementStore.LocalProfilePath);
            // A flow whose single node offers only the storage tile, registered as flow type 0 so
            // the injection call below can reach it through id 0.
            var flow = ScriptableObject.CreateInstance<DunGen.Graph.DungeonFlow>();
            flow.name = "TestFlow";
            Tile storage = _scene.Dungeon.AllTiles[2];
            var tileSet = ScriptableObject.CreateInstance<TileSet>();
            tileSet.TileWeights.Weights.Add(new GameObjectChance(storage.gameObject, 1f, 1f, tileSet));
            flow.Nodes.Add(new DunGen.Graph.GraphNode { TileSets = { tileSet } });
            RoundManager.Instance.dungeonFlowTypes = new[] { new DungeonFlowType { dungeonFlow = flow } };
            _scene.Use(_scene.Dungeon);
            // Set after Use, which leaves DungeonFlow untouched, and cleared at the end so later
            // tests see no flow.
            RoundManager.Instance.dungeonGenerator.Generator.DungeonFlow = flow;
            var container = new GameObject("Container");
            // (17, -200, 2) lies inside the storage room, which spans x 12 to 20, so the recording
            // is expected to attach to that tile and resolve back within 0.01.
            container.transform.position = new Vector3(17f, -200f, 2f);

            Assert.True(AuthoredInteriorPlacementStore.RecordPlacement(container.transform, "blacksite-container", "c1", "", out string message), message);
            Assert.True(AuthoredInteriorPlacementStore.TryResolvePoses("blacksite-container", out var poses));
            AuthoredInteriorPlacementPose pose = Assert.Single(poses);
            Assert.Equal(storage, pose.Tile);
            Assert.True((pose.WorldPosition - container.transform.position).magnitude < 0.01f);

            // The call must add exactly one required injection rule whose tile set leads with the
            // storage tile, matched by name prefix rather than exact name.
            AuthoredInteriorTileInjectionService.ApplyForApprovedFlows(RoundManager.Instance, new[] { new IntWithRarity { id = 0, rarity = 100 } }, "blacksite-container");
            TileInjectionRule rule = Assert.Single(flow.TileInjectionRules);
            Assert.True(rule.IsRequired);
            Assert.StartsWith("StorageRoom", rule.TileSet.TileWeights.Weights[0].Value.name);
            // Restoring removes the injected rule and leaves the flow's rule list empty.
            AuthoredInteriorTileInjectionService.RestoreInjectedRules("test");
            Assert.Empty(flow.TileInjectionRules);
            RoundManager.Instance.dungeonGenerator.Generator.DungeonFlow = null;
        }

        [Fact]
        public void TileKind_ComesFromTheNameFirst_ThenTheTileSet_ThenTheShape()
        {
            var bounds = new Bounds(Vector3.zero, new Vector3(8f, 3f, 8f));
            // The name EntranceHall decides the kind even though a tile set name is also given.
            Assert.Equal(TileRoomKind.Entrance, TileRoomClassifier.Classify("EntranceHall", "Labs", null, bounds, 64f, 1, true).Kind);
            // A neutral name falls back to the tile set and, with none, to the shape; 64 is the 8
            // × 8 footprint area.
            Assert.Equal(TileRoomKind.Room, TileRoomClassifier.Classify("Tile_07", "Labs", null, bounds, 64f, 1, true).Kind);
            Assert.Equal(TileRoomKind.Room, TileRoomClassifier.Classify("Tile_07", null, null, bounds, 64f, 1, true).Kind);
            var strip = new Bounds(Vector3.zero, new Vector3(20f, 3f, 2f));
            // A 20 × 2 strip, area 40, passed 2 instead of 1, is read as a hallway.
            Assert.Equal(TileRoomKind.Hallway, TileRoomClassifier.Classify("Tile_07", null, null, strip, 40f, 2, true).Kind);
        }

        [Fact]
        public void AuthoredProfile_ReadsItsPlacements_WithDefaultsForMissingValues()
        {
            // A missing tileSourceIndex reads as -1, and text that is not JSON gives a null
            // profile rather than an exception.
            AuthoredInteriorPlacementProfile profile = AuthoredInteriorPlacementStore.ReadProfile(
                "{\"schemaVersion\": 2, \"legacyLocalImportKeys\": [\"old\"], \"placements\": [" +
                "{\"objectKind\": \"safe\", \"tileName\": \"StorageRoom\", \"tileLocalPosition\": {\"x\": 1, \"y\": 0, \"z\": -2}, \"isOnMainPath\": true}]}");

            Assert.Equal(2, profile.schemaVersion);
            Assert.Equal(new[] { "old" }, profile.legacyLocalImportKeys);
            AuthoredInteriorPlacementRecord record = Assert.Single(profile.placements);
            Assert.Equal(("safe", "StorageRoom", new Vector3(1f, 0f, -2f), true, -1), (record.objectKind, record.tileName, record.tileLocalPosition, record.isOnMainPath, record.tileSourceIndex));
            Assert.Null(AuthoredInteriorPlacementStore.ReadProfile("not json"));
        }
    }
}
