using System.IO;
using BepInEx;

namespace TelviVia.Core
{
    internal static class TelviViaPaths
    {
        /// <summary>
        /// Shared config subdirectory for mod-owned local data. Each module owns its
        /// own file name and path semantics; this constant is only the join point, so
        /// we never settle on two spellings of "where my own state goes".
        ///
        /// Modules that need the convention reach this through <see cref="LocalDataDir"/>
        /// / <see cref="LocalDataFile(string)"/> (internal, same assembly).
        /// </summary>
        internal const string LocalDataDirName = "TelviVia";

        internal static string LocalDataDir => Path.Combine(Paths.ConfigPath, LocalDataDirName);

        internal static string LocalDataFile(string fileName) => Path.Combine(LocalDataDir, fileName);
    }
}
