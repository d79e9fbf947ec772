using System;

namespace TelleTec.Modules.ShipSystems
{
    /// <summary>
    /// Ship power/status publication points. Producers fire these; consumers subscribe.
    /// Kept free of the game's Unity/game assemblies via raw System.Action delegates.
    /// </summary>
    public static class ShipStatusSignals
    {
        public static event Action<bool> PowerVisualChanged;

        public static event Action StatusDisplayDirty;

        public static void PublishPowerVisual(bool powered)
        {
            Action<bool> handlers = PowerVisualChanged;
            if (handlers == null)
            {
                return;
            }

            // Walk the invocation list by hand so one throwing subscriber cannot
            // skip the subscribers registered after it.
            Delegate[] invocations = handlers.GetInvocationList();
            for (int i = 0; i < invocations.Length; i++)
            {
                try
                {
                    ((Action<bool>)invocations[i])(powered);
                }
                catch (Exception e)
                {
                    ModuleDiagnostics.WarnOnce("shipsystems.signals.powerVisual", $"[ShipSystems] Power visual subscriber failed: {e.GetType().Name}: {e.Message}");
                }
            }
        }

        public static void PublishStatusDisplayDirty()
        {
            Action handlers = StatusDisplayDirty;
            if (handlers == null)
            {
                return;
            }

            // See PublishPowerVisual above for why this is not a plain Invoke.
            Delegate[] invocations = handlers.GetInvocationList();
            for (int i = 0; i < invocations.Length; i++)
            {
                try
                {
                    ((Action)invocations[i])();
                }
                catch (Exception e)
                {
                    ModuleDiagnostics.WarnOnce("shipsystems.signals.statusDirty", $"[ShipSystems] Status display subscriber failed: {e.GetType().Name}: {e.Message}");
                }
            }
        }

        public static void ResetForTests()
        {
            PowerVisualChanged = null;
            StatusDisplayDirty = null;
        }
    }
}
