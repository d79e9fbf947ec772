/*
 * Lets other add-ons run code before an external placement request and supply preview objects. A
 * handler or factory that throws is logged as a warning, and the exception never reaches the
 * caller.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using TelleTec;

namespace TelviVia.Facility.Interior.Placement
{
    public static class InteriorFixtureHooks
    {
        public static event Action BeforeExternalPlacementRequest;
        public static Func<string, string, GameObject> FixturePreviewFactory { get; set; }

        public static void RaiseBeforeExternalPlacementRequest()
        {
            Action handler = BeforeExternalPlacementRequest;
            if (handler == null) return;
            // Each subscriber is called separately, so one that throws does not stop the rest. The
            // event was copied to a local first, so an unsubscribe during the loop does not affect
            // it.
            foreach (Delegate invocation in handler.GetInvocationList())
            {
                try { ((Action)invocation)(); }
                catch (Exception e)
                {
                    CoreDiagnostics.Log?.LogWarning(
                        "[Placement] Pre-request fixture reservation hook failed: " + e.GetType().Name + ": " + e.Message);
                }
            }
        }

        public static GameObject CreateFixturePreview(string kind, string metadataJson)
        {
            Func<string, string, GameObject> factory = FixturePreviewFactory;
            if (factory == null) return null;
            try { return factory(kind, metadataJson); }
            catch (Exception e)
            {
                CoreDiagnostics.Log?.LogWarning(
                    "[Placement] Fixture preview factory failed for kind '" + kind + "': " + e.GetType().Name + ": " + e.Message);
                return null;
            }
        }
    }
}
