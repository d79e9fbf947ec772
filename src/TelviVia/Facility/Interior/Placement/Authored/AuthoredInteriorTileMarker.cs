/*
 * Component with no behaviour that holds flow, tile and request-key strings on its object.
 */
using DunGen;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement.Authored;

public sealed class AuthoredInteriorTileMarker : MonoBehaviour
{
    public string FlowName;
    public string TileName;
    public string TileRequestKey;
}
