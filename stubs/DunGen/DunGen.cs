// Stand-in for DunGen, the dungeon generator the game uses: only the types and members src/ calls.
// Nothing here generates a dungeon: a host lays one out by hand (tiles with bounds and doorways,
// each tile's placement data) and hands it to the game's RoundManager through its RuntimeDungeon.
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public partial class Tile : MonoBehaviour
    {
        public Bounds Bounds;
        public Dungeon Dungeon;
        public TilePlacementData Placement = new TilePlacementData();
        public List<Doorway> UsedDoorways = new List<Doorway>();
    }

    public partial class TilePlacementData
    {
        public Vector3 Position;
        public Quaternion Rotation = Quaternion.identity;
        public bool IsOnMainPath;
        public float NormalizedPathDepth;
        public float NormalizedBranchDepth;
        public TileSet TileSet;
        public DungeonArchetype Archetype;
    }

    public partial class Dungeon : MonoBehaviour
    {
        public List<Tile> AllTiles = new List<Tile>();
        public Graph.DungeonFlow DungeonFlow;
    }

    public partial class Doorway : MonoBehaviour
    {
        public Doorway ConnectedDoorway;
        public Tile Tile;
    }

    public partial class TileSet : ScriptableObject
    {
        public GameObjectChanceTable TileWeights = new GameObjectChanceTable();
        public List<LockedDoorwayAssociation> LockPrefabs = new List<LockedDoorwayAssociation>();
    }

    public partial class GameObjectChanceTable
    {
        public List<GameObjectChance> Weights = new List<GameObjectChance>();
    }

    public partial class GameObjectChance
    {
        public GameObject Value;
        public float MainPathWeight;
        public float BranchPathWeight;
        public TileSet TileSet;

        public GameObjectChance(GameObject value, float mainPathWeight, float branchPathWeight, TileSet tileSet)
        {
            Value = value;
            MainPathWeight = mainPathWeight;
            BranchPathWeight = branchPathWeight;
            TileSet = tileSet;
        }
    }

    public partial class LockedDoorwayAssociation
    {
    }

    public partial class DungeonArchetype : ScriptableObject
    {
        public List<TileSet> TileSets = new List<TileSet>();
        public List<TileSet> BranchStartTileSets = new List<TileSet>();
        public List<TileSet> BranchCapTileSets = new List<TileSet>();
    }

    public partial class TileInjectionRule
    {
        public TileSet TileSet;
        public FloatRange NormalizedPathDepth;
        public FloatRange NormalizedBranchDepth;
        public bool CanAppearOnMainPath;
        public bool CanAppearOnBranchPath;
        public bool IsRequired;
        public bool IsLocked;
        public int LockID;
    }

    public partial struct FloatRange
    {
        public float Min;
        public float Max;

        public FloatRange(float min, float max)
        {
            Min = min;
            Max = max;
        }
    }

    public partial class DungeonGenerator
    {
        public Dungeon CurrentDungeon;
        public Graph.DungeonFlow DungeonFlow;
    }

    public partial class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
    }
}

namespace DunGen.Graph
{
    public partial class DungeonFlow : ScriptableObject
    {
        public List<TileInjectionRule> TileInjectionRules = new List<TileInjectionRule>();
        public List<GraphNode> Nodes = new List<GraphNode>();
        public List<GraphLine> Lines = new List<GraphLine>();
    }

    public partial class GraphNode
    {
        public List<TileSet> TileSets = new List<TileSet>();
    }

    public partial class GraphLine
    {
        public List<DungeonArchetype> DungeonArchetypes = new List<DungeonArchetype>();
    }
}
