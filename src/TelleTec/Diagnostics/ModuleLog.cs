/*
 * Holds six optional log sources, one per module, as static fields that start unset. A single
 * setter changes one module, BindAll points all six at one source, and ResetForTests clears all
 * six. Each getter checks its field on every read and uses CoreDiagnostics.Log whenever the field
 * is null.
 */
namespace TelleTec.Diagnostics
{
    // A logger-per-module lookup. Each split DLL can keep the short owner names it already used.
    // Until a host binds its own source, each property falls back to the shared Core source.
    public static class ModuleLog
    {
        private static BepInEx.Logging.ManualLogSource? _contracts;
        private static BepInEx.Logging.ManualLogSource? _bundy;
        private static BepInEx.Logging.ManualLogSource? _shipSystems;
        private static BepInEx.Logging.ManualLogSource? _store;
        private static BepInEx.Logging.ManualLogSource? _terminal;
        private static BepInEx.Logging.ManualLogSource? _takeover;

        public static BepInEx.Logging.ManualLogSource Contracts
        {
            get => _contracts ?? CoreDiagnostics.Log;
            // Assigning null here returns only this property to the fallback; the other five are
            // unchanged.
            set => _contracts = value;
        }

        public static BepInEx.Logging.ManualLogSource Bundy
        {
            get => _bundy ?? CoreDiagnostics.Log;
            set => _bundy = value;
        }

        public static BepInEx.Logging.ManualLogSource ShipSystems
        {
            get => _shipSystems ?? CoreDiagnostics.Log;
            set => _shipSystems = value;
        }

        public static BepInEx.Logging.ManualLogSource Store
        {
            get => _store ?? CoreDiagnostics.Log;
            set => _store = value;
        }

        public static BepInEx.Logging.ManualLogSource Terminal
        {
            get => _terminal ?? CoreDiagnostics.Log;
            set => _terminal = value;
        }

        public static BepInEx.Logging.ManualLogSource Takeover
        {
            get => _takeover ?? CoreDiagnostics.Log;
            set => _takeover = value;
        }

        /// <summary>
        /// Overwrites every source set earlier through the individual setters. A setter called
        /// afterwards changes only its own module.
        /// </summary>
        public static void BindAll(BepInEx.Logging.ManualLogSource source)
        {
            // Null is refused here, so ResetForTests is the way to send all six back to the
            // fallback.
            if (source is null)
                throw new System.ArgumentNullException(nameof(source));
            _contracts = source;
            _bundy = source;
            _shipSystems = source;
            _store = source;
            _terminal = source;
            _takeover = source;
        }

        /// <summary>
        /// Afterwards each getter reads CoreDiagnostics.Log at call time, so a later change to that
        /// source shows up without binding again.
        /// </summary>
        public static void ResetForTests()
        {
            _contracts = null;
            _bundy = null;
            _shipSystems = null;
            _store = null;
            _terminal = null;
            _takeover = null;
        }
    }
}
