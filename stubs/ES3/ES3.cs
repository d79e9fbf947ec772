// Stand-in for Easy Save 3, the save-file store the game uses: keys are kept per save name in
// memory for the process, as the game's files would keep them.
using System.Collections.Generic;

public static partial class ES3
{
    private static readonly Dictionary<string, Dictionary<string, object>> Files = new Dictionary<string, Dictionary<string, object>>();

    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        return Files.TryGetValue(filePath, out var file) && file.TryGetValue(key, out object value) ? (T)value : defaultValue;
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        if (!Files.TryGetValue(filePath, out var file))
        {
            Files[filePath] = file = new Dictionary<string, object>();
        }

        file[key] = value;
    }
}
