/*
 * Holds whether a turret has focus, starting false, and raises Changed on each real transition. It
 * also exposes a fade duration, in seconds, for the HUD hide and reveal.
 */
using System;

namespace TelleTec.Modules.Hud
{
    /// <summary>
    /// Whether a turret has focus. Boot default is false.
    /// </summary>
    public static class TurretFocusSignal
    {
        /// <summary>How long the hide/reveal fade runs.</summary>
        public const float HudFadeSeconds = 0.18f;

        /// <summary>
        /// False until published, so consumers see no focus before any Set.
        /// </summary>
        private static bool _focused;

        /// <summary>Fired when IsFocused changes.</summary>
        public static event Action<bool> Changed;

        /// <summary>Whether a turret currently has focus.</summary>
        public static bool IsFocused
        {
            get { return _focused; }
        }

        /// <summary>Publish the current state.</summary>
        public static void Set(bool focused)
        {
            // Only a change of value is stored and raised; setting the same value twice notifies
            // nobody.
            if (_focused == focused)
            {
                return;
            }

            _focused = focused;
            Raise(focused);
        }

        /// <summary>Scene teardown: a turret the flag says is focused may already be gone.</summary>
        public static void Reset()
        {
            if (!_focused)
            {
                return;
            }

            // Going through Set rather than assigning means subscribers are told focus was lost.
            Set(false);
        }

        /// <summary>Back to the boot-time default and no subscribers, so tests start clean.</summary>
        public static void ResetForTests()
        {
            // Assigns directly, so no subscriber hears this reset.
            _focused = false;
            Changed = null;
        }

        private static void Raise(bool focused)
        {
            // Copied into a local first, so the subscribers raised are the ones present at this
            // moment, even if handlers change subscriptions.
            Action<bool> handlers = Changed;
            if (handlers == null)
            {
                return;
            }

            // Snapshot and isolate: a throwing observer must not stop the next one hearing it.
            Delegate[] invocationList = handlers.GetInvocationList();
            for (int i = 0; i < invocationList.Length; i++)
            {
                try
                {
                    ((Action<bool>)invocationList[i])(focused);
                }
                catch (Exception ex)
                {
                    ModuleDiagnostics.WarnOnce("hud.turretFocusSignal", "[TurretFocusSignal] A subscriber threw: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }
    }
}
