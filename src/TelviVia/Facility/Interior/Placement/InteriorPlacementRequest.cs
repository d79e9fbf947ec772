/*
 * Holds the options for one equipment placement query: role, footprint, tile preferences and
 * exclusions, distance limits, and a set of requirement switches. Most switches default to the
 * stricter choice. Copy gives a duplicate that can be adjusted for a variant without touching the
 * caller's request.
 */
namespace TelviVia.Facility.Interior.Placement;

using System.Collections.Generic;
using UnityEngine;

public sealed class InteriorPlacementRequest
{
    public const float DefaultMinSeparationFromOtherFixturesMeters = 25f;

    public InteriorPlacementRole Role { get; set; }
    public FixtureFootprint Footprint { get; set; }
    public DunGen.Tile PreferredTile { get; set; }
    public bool ForcePreferredTile { get; set; }
    public DunGen.Tile ExcludedTile { get; set; }
    public IReadOnlyCollection<DunGen.Tile> ExcludedTiles { get; set; }
    public DunGen.Tile MustDifferFromTile { get; set; }

    internal Vector3 MainEntranceAnchor { get; set; }

    internal IReadOnlyList<DunGen.Tile> MainEntranceTiles { get; set; }
    /// <summary>
    /// Defaults: at least 24 m from the entrance. Wall contact, no hallway, body clearance and a
    /// reachable interaction point are required unless switched off. Every other bool starts false.
    /// </summary>
    public float MinEntranceDistance { get; set; } = 24f;
    public float MinSeparationFromOtherFixturesMeters { get; set; } = DefaultMinSeparationFromOtherFixturesMeters;
    public bool RequireWallContact { get; set; } = true;
    public bool DisallowHallway { get; set; } = true;
    public bool RequireBodyClearance { get; set; } = true;
    public bool RequireReachableInteractionPoint { get; set; } = true;

    public float FreeStandingClearanceRadiusMeters { get; set; } = 1f;
    public Vector3? PreferredTarget { get; set; }

    public bool RequireFixtureSeparation { get; set; }

    public bool AllowEntranceRoom { get; set; }
    public bool RequireStructuralWallPatch { get; set; }
    public bool RequireDoorwayApproachPath { get; set; }
    public bool RequirePlayerRoute { get; set; }
    public bool PreferDeadEndRoom { get; set; }
    public bool RequireFloorContact { get; set; }
    public bool RequireCctvLineOfSight { get; set; }
    public bool PreferImportantRoom { get; set; }
    public bool RequireImportantRoomWhenReviewed { get; set; }
    public bool EntranceReachabilityOnly { get; set; }
    public bool HardDisallowHallway { get; set; }
    public bool RequireArchitecturalBacking { get; set; }
    public float MinTileAreaSquareMeters { get; set; }
    public bool JudgeTileByFloor { get; set; }
    public int VariantIndex { get; set; }
    public string DebugLabel { get; set; }

    internal InteriorPlacementRequest Copy()
    {
        // MemberwiseClone copies shallowly. The copy shares the ExcludedTiles collection, the
        // MainEntranceTiles list and the tile references. Changing those collections affects both
        // requests; only reassigning a property separates them.
        return (InteriorPlacementRequest)MemberwiseClone();
    }
}
