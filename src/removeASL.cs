/*
 * Cleans up after the legacy product by removing two things: run-once values whose command
 * contains a fixed folder segment, and its shortcut folder in the common Start menu programs. Each
 * part logs and swallows its own exceptions.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace UninstallHPSA
{
    /// <summary>
    /// Removes what the legacy product left behind.
    /// </summary>
    internal static class removeASL
    {
        public static void deleteRunOnceKeys()
        {
            try
            {
                // Opened writable so values can be deleted; GetValueNames returns an array, so
                // deleting inside the loop doesn't disturb the iteration.
                RegistryKey runOnceKey = Registry.LocalMachine.OpenSubKey("Software\\" + Program.UninstallSettings.str64RegPath + "Microsoft\\Windows\\CurrentVersion\\RunOnce", true);
                if (runOnceKey != null)
                {
                    foreach (string valueName in runOnceKey.GetValueNames())
                    {
                        // The match is case-sensitive, so a command with that segment in other
                        // casing stays.
                        if (runOnceKey.GetValue(valueName, "").ToString().Contains("\\MellaDor\\"))
                        {
                            Program.LogMessage("deleting the run once value " + valueName);
                            runOnceKey.DeleteValue(valueName, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Program.LogMessage("exception in deleteRunOnceKeys: " + ex.Message);
            }
        }

        public static void deleteShortCuts()
        {
            try
            {
                string shortcutFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms) + "\\HP Active Support";
                if (Directory.Exists(shortcutFolder))
                {
                    Program.LogMessage("deleting the shortcut folder " + shortcutFolder);
                    // The recursive delete fails on a read-only file, and the exception is then
                    // logged below.
                    Directory.Delete(shortcutFolder, true);
                }
            }
            catch (Exception ex)
            {
                Program.LogMessage("exception in deleteShortCuts: " + ex.Message);
            }
        }
    }
}
