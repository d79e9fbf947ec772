using System;
using UnityEngine;
using TelleTec;
namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// Seam between the generic, ship-scoped placement pipeline and the kind-specific runner that
    /// actually owns those objects. The runner registers these delegates; each call reports a
    /// non-null failure reason (or <c>false</c>) when no handler is registered, when the handler
    /// declines the kind, or when it throws.
    /// </summary>
    public static class ShipScopedPlacementHooks
{
        /// <summary>
        /// Saves one placed object of the given kind and id; returns a result message, or null to
        /// decline the kind.
        /// </summary>
        public static Func<string, string, Transform, string, string> SaveHandler { get; set; }

        /// <summary>
        /// Looks up the saved world pose for an object kind and id, and reports whether a pose existed.
        /// <paramref name="objectKind"/> uses the same tokens as <see cref="SaveHandler"/>.
        /// </summary>
        public static ShipScopedSavedPoseResolver SavedPoseResolver { get; set; }

        /// <summary>
        /// Removes one saved placement; returns a result message, or null to decline the kind.
        /// </summary>
        public static Func<string, string, string> DeleteHandler { get; set; }

        /// <summary>
        /// Invokes <see cref="SaveHandler"/> when a runner has registered it; otherwise returns a
        /// "no handler" failure so callers always get an actionable result and never crash on an
        /// unwired seam. Converts handler exceptions into a failure reason for the same reason.
        /// </summary>
        public static string Save(string objectKind, string objectId, Transform sourceTransform, string metadataJson)
        {
            Func<string, string, Transform, string, string> handler = SaveHandler;
            if (handler == null)
            {
                return "save failed: no ship-scoped placement handler registered (is LethalCCTV loaded?)";
            }

            try
            {
                return handler(objectKind, objectId, sourceTransform, metadataJson)
                    ?? "save failed: handler declined the kind";
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log?.LogWarning("[Placement] Ship-scoped save handler failed for kind '"
                    + objectKind + "': " + ex.GetType().Name + ": " + ex.Message);
                return "save failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Invokes <see cref="SavedPoseResolver"/> when a runner has registered it; otherwise reports
        /// no saved pose. Resolver exceptions are logged and also reported as "no pose".
        /// </summary>
        public static bool TryGetSavedPose(string objectKind, string objectId, out Vector3 worldPosition, out Quaternion worldRotation)
        {
            worldPosition = Vector3.zero;
            worldRotation = Quaternion.identity;
            ShipScopedSavedPoseResolver resolver = SavedPoseResolver;
            if (resolver == null)
            {
                return false;
            }

            try
            {
                return resolver(objectKind, objectId, out worldPosition, out worldRotation);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log?.LogWarning("[Placement] Ship-scoped pose resolver failed for kind '"
                    + objectKind + "': " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Invokes <see cref="DeleteHandler"/> when a runner has registered it; otherwise returns a
        /// "no handler" failure so callers always get an actionable result and never crash on an
        /// unwired seam. Converts handler exceptions into a failure reason for the same reason.
        /// </summary>
        public static string Delete(string objectKind, string objectId)
        {
            Func<string, string, string> handler = DeleteHandler;
            if (handler == null)
            {
                return "delete failed: no ship-scoped placement handler registered (is LethalCCTV loaded?)";
            }

            try
            {
                return handler(objectKind, objectId)
                    ?? "delete failed: handler declined the kind";
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log?.LogWarning("[Placement] Ship-scoped delete handler failed for kind '"
                    + objectKind + "': " + ex.GetType().Name + ": " + ex.Message);
                return "delete failed: " + ex.Message;
            }
        }
    }
}
