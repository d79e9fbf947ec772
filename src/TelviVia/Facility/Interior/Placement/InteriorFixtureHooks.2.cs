using System;
using TelleTec;
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement
{
    // Pre-request hook for fixture-placement: subscribers may reserve their
    // chosen poses before an external placement request runs. A failing
    // subscriber is logged and does not stop the others.
    public static class InteriorFixtureHooks
    {
        public static event Action BeforeExternalPlacementRequest;

        // Optional factory for fixture previews; a failure is logged and yields null.
        public static Func<string, string, GameObject> FixturePreviewFactory
        {
            get; set;
        }

        public static void RaiseBeforeExternalPlacementRequest()
        {
            Action handler = BeforeExternalPlacementRequest;
            if (handler == null)
            {
                return;
            }

            foreach (Delegate item in handler.GetInvocationList())
            {
                try
                {
                    ((Action)item)();
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log?.LogWarning(
                        "[Placement] Pre-request fixture reservation hook failed: " +
                        ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        public static GameObject CreateFixturePreview(string kind, string metadataJson)
        {
            Func<string, string, GameObject> factory = FixturePreviewFactory;
            if (factory == null)
            {
                return null;
            }

            try
            {
                return factory(kind, metadataJson);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log?.LogWarning(
                    "[Placement] Fixture preview factory failed for kind '" +
                    kind + "': " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }
    }
}
