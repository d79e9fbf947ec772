/*
 * Holds whether the local player is at a terminal, starting false, and raises Changed on each real
 * transition with per-subscriber exception isolation.
 */
using System;

namespace TelleTec.Modules.Hud
{
    /// <summary>
    /// Reports whether the local player is at a terminal.
    /// </summary>
    public static class TerminalUseSignal
    {
        /// <summary>
        /// Defaults to false, so with no publisher the terminal counts as not in use.
        /// </summary>
        private static bool _inUse;

        /// <summary>Fired when IsTerminalInUse changes.</summary>
        public static event Action<bool> Changed;

        /// <summary>Whether the local player is at a terminal right now.</summary>
        public static bool IsTerminalInUse
        {
            get { return _inUse; }
        }

        /// <summary>Publish the current state.</summary>
        public static void Set(bool inUse)
        {
            // Repeat calls with the current value return early, so subscribers hear only
            // transitions.
            if (_inUse == inUse)
            {
                return;
            }

            // The new value is stored before notifying, so a handler reading IsTerminalInUse sees
            // the value it was called with.
            _inUse = inUse;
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
                    ((Action<bool>)invocationList[i])(inUse);
                }
                catch (Exception ex)
                {
                    ModuleDiagnostics.WarnOnce("hud.terminalUseSignal", "[TerminalUseSignal] A subscriber threw: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>Scene teardown: a terminal the flag says is in use may be gone already.</summary>
        public static void Reset()
        {
            if (!_inUse)
            {
                return;
            }

            // Routes through Set so subscribers hear the drop to false; when the flag is already
            // false nothing is raised.
            Set(false);
        }

        /// <summary>Back to the boot-time default and no subscribers, so tests start clean.</summary>
        public static void ResetForTests()
        {
            // Assigns directly and raises nothing.
            _inUse = false;
            Changed = null;
        }
    }

}
