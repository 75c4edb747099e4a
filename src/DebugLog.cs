using System;
using System.IO;

namespace InstallHPSA
{
    /// <summary>
    /// Appends debug lines to a log file in the temp folder.
    /// </summary>
    public static class DebugLog
    {
        public enum IndentType
        {
            None
        }

        public static void LogDebugMessage(string message, IndentType indent)
        {
            try
            {
                File.AppendAllText(Path.GetTempPath() + "UninstallHPSA_Debug.txt", DateTime.Now + ": " + message + Environment.NewLine);
            }
            catch (Exception)
            {
                // debug logging never stops the uninstall
            }
        }
    }
}
