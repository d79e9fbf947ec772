/*
 * Describes one legacy config file to import: its name, a delegate turning two strings into a
 * SplitConfigTarget section and key pair, and a string predicate kept as PotentiallyOwnedSection.
 * Both classes are read-only once constructed.
 */
namespace TelleTec.Configuration
{
    internal sealed class SplitConfigTarget
    {
        internal SplitConfigTarget(string section, string key)
        {
            Section = section;
            Key = key;
        }

        internal string Section { get; }
        internal string Key { get; }
    }

    internal sealed class SplitConfigImportSource
    {
        internal SplitConfigImportSource(string fileName,
                                         System.Func<string, string, SplitConfigTarget> map,
                                         System.Func<string, bool> potentiallyOwnedSection)
        {
            // A null, empty or whitespace-only name is rejected before any property is set, and
            // both delegates must be non-null, so a constructed source never holds a missing file
            // name or delegate.
            if (string.IsNullOrWhiteSpace(fileName))
                throw new System.ArgumentException("A legacy config file name is required.", nameof(fileName));
            FileName = fileName;
            Map = map ?? throw new System.ArgumentNullException(nameof(map));
            PotentiallyOwnedSection = potentiallyOwnedSection ??
                                      throw new System.ArgumentNullException(nameof(potentiallyOwnedSection));
        }

        internal string FileName { get; }
        internal System.Func<string, string, SplitConfigTarget> Map { get; }
        internal System.Func<string, bool> PotentiallyOwnedSection { get; }
    }
}
