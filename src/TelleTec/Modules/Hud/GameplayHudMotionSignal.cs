/*
 * Holds the HUD's last published slide offset and relays it, along with a host-available notice,
 * to subscribers. Each publish walks the invocation list one delegate at a time, so a throwing
 * subscriber is logged and the others still run.
 */
using System;
using UnityEngine;

namespace TelleTec.Modules.Hud
{
    /// <summary>
    /// Publishes how far the vanilla HUD has slid away from its authored layout, and
    /// when its host becomes available.
    /// </summary>
    public static class GameplayHudMotionSignal
    {
        /// <summary>
        /// The offset last published, as an anchored position relative to where the
        /// layout authored the host.
        /// </summary>
        public static Vector2 CurrentOffset
        {
            get;
            private set;
        }

        /// <summary>Fired each time an offset is published, with that offset.</summary>
        public static event Action<Vector2> MotionSampled;

        /// <summary>Fired when the host becomes available after a HUD rebuild.</summary>
        public static event Action LayoutChanged;

        /// <summary>Publish the collapse offset.</summary>
        public static void PublishOffset(Vector2 offset)
        {
            // Stored before any subscriber runs, so a handler reading CurrentOffset sees the value
            // it was called with. Every call is relayed, even when the offset is unchanged.
            CurrentOffset = offset;
            Action<Vector2> handlers = MotionSampled;
            if (handlers == null)
            {
                return;
            }

            // Taking the invocation list from the local copy fixes who is called, even if handlers
            // add or remove subscribers during delivery.
            Delegate[] invocationList = handlers.GetInvocationList();
            for (int i = 0; i < invocationList.Length; i++)
            {
                try
                {
                    ((Action<Vector2>)invocationList[i])(offset);
                }
                catch (Exception ex)
                {
                    // This key is separate from the layout key below, so the two kinds of failure
                    // are reported under different ids.
                    ModuleDiagnostics.WarnOnce("hud.gameplayHudMotionSignal.motion",
                        "[GameplayHudMotionSignal] A motion subscriber threw: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>Tell subscribers the host became available.</summary>
        public static void PublishLayoutChanged()
        {
            Action handlers = LayoutChanged;
            if (handlers == null)
            {
                return;
            }

            Delegate[] invocationList = handlers.GetInvocationList();
            for (int i = 0; i < invocationList.Length; i++)
            {
                try
                {
                    ((Action)invocationList[i])();
                }
                catch (Exception ex)
                {
                    ModuleDiagnostics.WarnOnce("hud.gameplayHudMotionSignal.layout",
                        "[GameplayHudMotionSignal] A layout subscriber threw: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>Clear the offset at round end or scene hand-off; subscribers stay.</summary>
        public static void Reset()
        {
            // Leaves subscribers attached and raises no event, so they keep their last seen offset
            // until the next publish.
            CurrentOffset = Vector2.zero;
        }

        /// <summary>Forget everything, including subscribers, so tests start clean. Tests only.</summary>
        public static void ResetForTests()
        {
            CurrentOffset = Vector2.zero;
            MotionSampled = null;
            LayoutChanged = null;
        }
    }

}
