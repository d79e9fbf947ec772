using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace TelviVia.Core.Compat
{
    /// <summary>
    /// Compatibility wrapper for ZENRIRIXUpgrades mod.
    /// Only acts when the mod is present.
    /// </summary>
    public static class ZENRIRIXUpgradesCompat
    {
        public const string PLUGIN_GUID = "com.zenririx.upgrades";
        public const string ASSEMBLY_NAME = "ZENRIRIXUpgrades";

        private static readonly bool _isLoaded = Chainloader.PluginInfos.ContainsKey(PLUGIN_GUID);

        /// <summary>
        /// Returns true if ZENRIRIXUpgrades is loaded.
        /// </summary>
        public static bool IsLoaded => _isLoaded;

        /// <summary>
        /// Call this when you need to ensure ZENRIRIXUpgrades is loaded.
        /// If the mod isn't present, this is a no-op.
        /// </summary>
        public static void Initialize()
        {
            if (!_isLoaded)
            {
                return;
            }

            InitializeImpl();
        }

        private static void InitializeImpl()
        {
        }
    }
}
