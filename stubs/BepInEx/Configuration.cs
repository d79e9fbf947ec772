// Stand-in for BepInEx.Configuration: a config file named by its path. It keeps no entries, so
// Reload has nothing to re-read.
namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
        }

        public string ConfigFilePath { get; }

        public void Reload()
        {
        }
    }
}
