/*
 * Wraps the host's save reads and writes through ES3, so callers get a bool and an exception
 * out-parameter instead of a throw. It also reads the current save name from the network manager.
 */
using System;

namespace TelleTec.Saves
{
    /// <summary>
    /// The host's save-file reads and writes, each wrapped so a failure comes back as a
    /// result rather than an exception thrown into gameplay.
    /// </summary>
    internal static class SaveFiles
    {
        /// <summary>
        /// The save file the host is on, read from the live networking manager.
        /// <para>Null rather than empty when unknown, so a caller that must not write to a
        /// guessed file can check first.</para>
        /// </summary>
        internal static string CurrentSaveName()
        {
            // The null-conditional covers a missing network manager; both that case and an empty
            // name come back as null.
            string saveName = GameNetworkManager.Instance?.currentSaveFileName;
            return string.IsNullOrEmpty(saveName) ? null : saveName;
        }

        /// <summary>
        /// Load <paramref name="key"/> from the named save. On failure the value is
        /// <paramref name="defaultValue"/> and the exception is returned in
        /// <paramref name="error"/>.
        /// </summary>
        internal static bool TryLoad<T>(string key, string saveName, T defaultValue, out T value, out Exception error)
        {
            try
            {
                // The value is taken from the load result only on success; any exception yields
                // defaultValue and false.
                value = ES3.Load(key, saveName, defaultValue);
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                // The out value is always assigned, so callers can use it whether or not the load
                // succeeded.
                value = defaultValue;
                error = ex;
                return false;
            }
        }

        /// <summary>
        /// Save <paramref name="value"/> under <paramref name="key"/> in the named save. On
        /// failure the exception is returned in <paramref name="error"/>.
        /// </summary>
        internal static bool TrySave<T>(string key, T value, string saveName, out Exception error)
        {
            try
            {
                // No check on the save name is done here, so a caller wanting to avoid a guessed
                // file tests CurrentSaveName for null first.
                ES3.Save(key, value, saveName);
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }
    }
}
