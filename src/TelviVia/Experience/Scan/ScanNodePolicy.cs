/*
 * Holds the scan layer, the node type codes and a per-role range table that Core stamps onto
 * ScanNodeProperties components. Apply reads the layer and both ranges for a role, then writes
 * them onto the node together with the caller's texts, type and creature scan ID.
 */
using System;

namespace TelviVia.Experience.Scan;

/// <summary>
/// The shape Core's map-node policies stamp on a scan node; <see cref="ScanNodePolicy"/> gives each
/// role its range.
/// </summary>
public enum ScanNodeRole
{
	/// <summary>Item- and map-sized gameplay object.</summary>
	Pickup,
	/// <summary>Large native structure - dungeon fixture or ship-side thing.</summary>
	Fixture,
	/// <summary>Small native object small enough to scan from arm's length.</summary>
	SmallFixture,
	/// <summary>Living hazard the player wants earlier warning of.</summary>
	Enemy,
	/// <summary>Very large hazard.</summary>
	GiantEnemy,
}

/// <summary>
/// Map-node presentation policy for Core's shared scan surface. All interpersonal and mod-specific
/// language is assembled by consumers; these numbers say only how close, how far, and with which
/// scan layer a gameplay object presents.
/// </summary>
public static class ScanNodePolicy
{
	public static int Layer
	{
		get
		{
			// _layer starts at -1, and NameToLayer returns -1 for an unknown name. The lookup
			// therefore runs on the first read, and its result, or the fallback, is cached for the
			// process.
			if( _layer < 0 )
			{
				// Resolved by name at run time; the fallback is used only when no layer has that name.
				int named = UnityEngine.LayerMask.NameToLayer( ScanNodeLayerName );
				_layer = named >= 0 ? named : FallbackLayer;
			}
			return _layer;
		}
	}

	public const int FallbackLayer = 22;

	/// <summary><see cref="ScanNodeProperties.nodeType"/> values.</summary>
	public const int PointOfInterest = 0;
	/// <summary>
	/// The same value ScanCreaturesFirst treats as a creature node, so nodes applied with Danger
	/// can be moved to the front of a scan.
	/// </summary>
	public const int Danger = 1;
	public const int Scrap = 2;

	/// <summary>
	/// Any value outside the five roles throws, and MinRange does the same.
	/// </summary>
	public static int MaxRange( ScanNodeRole role ) => role switch
	{
		ScanNodeRole.Pickup => 13,
		ScanNodeRole.Fixture => 20,
		ScanNodeRole.SmallFixture => 8,
		ScanNodeRole.Enemy => 32,
		ScanNodeRole.GiantEnemy => 64,
		_ => throw new ArgumentOutOfRangeException( nameof( role ), role, null ),
	};

	public static int MinRange( ScanNodeRole role ) => role switch
	{
		ScanNodeRole.Pickup => 1,
		ScanNodeRole.Fixture => 1,
		ScanNodeRole.SmallFixture => 0,
		ScanNodeRole.Enemy => 1,
		ScanNodeRole.GiantEnemy => 1,
		_ => throw new ArgumentOutOfRangeException( nameof( role ), role, null ),
	};

	/// <summary>
	/// Attach the common shape. Mutates the component in place because prefabs and runtime props both
	/// need to share the exact wiring. <paramref name="creatureScanID"/> defaults to -1.
	/// </summary>
	public static void Apply( ScanNodeProperties node, ScanNodeRole role, int nodeType,
		string headerText, string subText, int creatureScanID = -1 )
	{
		if( node == null )
			return;

		// The layer and both ranges are read before any write, so an unknown role throws while the
		// node is still unchanged.
		var layer = Layer;
		int range = MaxRange( role );
		int minimum = MinRange( role );
		node.gameObject.layer = layer;
		node.headerText = headerText;
		node.subText = subText;
		node.maxRange = range;
		node.minRange = minimum;
		node.requiresLineOfSight = true;
		// nodeType comes from the caller and is not derived from role, so any role can be paired
		// with any type.
		node.nodeType = nodeType;
		node.creatureScanID = creatureScanID;
	}

	private const string ScanNodeLayerName = "ScanNode";
	private static int _layer = -1;
}
