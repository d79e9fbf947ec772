/*
 * Wraps ES3 load and save in try/catch so that each reports success as a bool and hands back any
 * exception through an out parameter instead of throwing. A failed load falls back to the caller's
 * default value. The current save name is read from the network manager instance, when there is
 * one.
 */
using System;

namespace TelleTec.Saves
{
    /// <summary>
    /// Wrappers around ES3 persistence. Every wrapper attempts the ES3 call and
    /// returns false with the exception in its error-out on failure, so a corrupt
    /// save never escapes to the caller. No logging: callers own their warning
    /// copy and channel.
    /// </summary>
    internal static class SaveFiles
    {
        /// <summary>The current save's file name, or null when there is none.</summary>
        internal static string CurrentSaveName()
        {
            string saveName = GameNetworkManager.Instance?.currentSaveFileName;
            // Null and empty both come back as null, so callers test one value before using it as
            // a save name.
            return string.IsNullOrEmpty(saveName) ? null : saveName;
        }

        internal static bool TryLoad<T>(string key, string saveName, T defaultValue, out T value, out Exception error)
        {
            try
            {
                value = ES3.Load(key, saveName, defaultValue);
                error = null;
                return true;
            }
            catch (Exception exception)
            {
                // The default is returned on failure, so value is never left unset even when the
                // result is false.
                value = defaultValue;
                error = exception;
                return false;
            }
        }

        internal static bool TrySave<T>(string key, T value, string saveName, out Exception error)
        {
            try
            {
                ES3.Save(key, value, saveName);
                error = null;
                return true;
            }
            catch (Exception exception)
            {
                error = exception;
                return false;
            }
        }
    }
}
