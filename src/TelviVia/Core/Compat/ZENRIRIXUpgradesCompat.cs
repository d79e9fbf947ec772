/*
 * Detects the optional ZENRIRIXUpgrades plugin once, when this type is initialized, and exposes an
 * Initialize entry point that does nothing unless that plugin is present.
 */
using BepInEx.Bootstrap;

namespace TelviVia.Core.Compat
{
    /// <summary>
    /// Optional runtime bridge for ZENRIRIXUpgrades. Detection is a single static
    /// Chainloader presence check.
    /// </summary>
    public static class ZENRIRIXUpgradesCompat
    {
        public const string PLUGIN_GUID = "com.zenririx.upgrades";
        public const string ASSEMBLY_NAME = "ZENRIRIXUpgrades";

        /// <summary>
        /// Evaluated by the static initializer, so the answer reflects the Chainloader plugin table
        /// at first use of this type. Plugins registered later are not seen.
        /// </summary>
        private static readonly bool _isLoaded
            = Chainloader.PluginInfos.ContainsKey(PLUGIN_GUID);

        /// <summary>
        /// Whether ZENRIRIXUpgrades is present this session. Detected once at type
        /// load (a single dictionary probe), stable for the session.
        /// </summary>
        public static bool IsLoaded => _isLoaded;

        /// <summary>
        /// No-op when ZENRIRIXUpgrades isn't present, so every caller can call it
        /// unconditionally without soft-dependency guards.
        /// </summary>
        public static void Initialize()
        {
            if (!_isLoaded) return;

            // InitializeImpl currently has an empty body, so Initialize has no effect even when
            // the plugin is loaded.
            InitializeImpl();
        }

        private static void InitializeImpl()
        {

        }
    }
}
