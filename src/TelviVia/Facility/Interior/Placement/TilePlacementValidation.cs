/*
 * Declares a resolver delegate that returns a saved world pose through out parameters.
 */
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement;

public delegate bool ShipScopedSavedPoseResolver(string objectKind, string objectId,
    out Vector3 worldPosition, out Quaternion worldRotation);
