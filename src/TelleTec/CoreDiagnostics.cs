/*
 * Provides the shared log source and two opt-in logging switches. The log is cached on first read:
 * it takes CorePlugin.Log if that is set, otherwise it creates a new source. Each switch asks an
 * assignable provider delegate, and it reads false when no provider is set or when the provider
 * throws.
 */
using System;
using BepInEx.Logging;

namespace TelleTec
{
    public static class CoreDiagnostics
    {
        private static ManualLogSource _log;

        // Used as the fallback when CorePlugin.Log itself was never assigned
        // (test hosts, or any consumer that reaches here before CorePlugin.Awake).
        // The fallback source is named after the plugin.
        public static ManualLogSource Log
        {
            get
            {
                if (_log != null)
                {
                    return _log;
                }

                // The result is kept in _log. If CorePlugin.Log is still null at the first read,
                // the newly created source stays in use even after Awake later assigns
                // CorePlugin.Log, unless the setter replaces it.
                _log = CorePlugin.Log ?? BepInEx.Logging.Logger.CreateLogSource(CorePlugin.PluginName);
                return _log;
            }
            set
            {
                _log = value;
            }
        }

        public static Func<bool> DetailedPlacementRejectLoggingProvider { get; set; }

        public static bool DetailedPlacementRejectLogging
        {
            get
            {
                // The provider is copied to a local so the null check and the call use the same
                // delegate, even if the property is reassigned in between.
                Func<bool> provider = DetailedPlacementRejectLoggingProvider;
                if (provider == null)
                {
                    return false;
                }

                try
                {
                    return provider();
                }
                catch
                {
                    // Any exception from the provider reads as "off", so a diagnostic toggle can
                    // never break the code that consults it.
                    return false;
                }
            }
        }

        public static Func<bool> PerformanceTimingLoggingProvider { get; set; }

        public static bool PerformanceTimingLogging
        {
            get
            {
                Func<bool> provider = PerformanceTimingLoggingProvider;
                if (provider == null)
                {
                    return false;
                }

                try
                {
                    return provider();
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
