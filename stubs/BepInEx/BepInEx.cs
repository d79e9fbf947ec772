// Stand-in for BepInEx (plug-in attributes, BaseUnityPlugin, Chainloader, Paths): only what src/ calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // new Version throws on text it cannot parse; the BepInEx attribute instead leaves
            // Version null for such text.
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
    }

    /// <summary>A plug-in: on creation it is entered into the chainloader's list under its attribute, as the chainloader does.</summary>
    public abstract partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location, Dependencies = GetType().GetCustomAttributes<BepInDependency>().ToArray() };
            if (metadata != null)
            {
                Bootstrap.Chainloader.PluginInfos[metadata.GUID] = Info;
            }

            Logger = Logging.Logger.CreateLogSource(metadata?.Name ?? GetType().Name);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }

    public static partial class Paths
    {
        /// <summary>
        /// Here the root is public and settable and defaults to a BepInEx folder under the
        /// process's base directory; in BepInEx the setter is not public and the root is set at
        /// startup.
        /// </summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
