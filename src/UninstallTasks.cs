/*
 * Carries out single uninstall steps: ending processes, deleting shortcuts and registry values,
 * granting administrators access to files and removing installer products through msiexec.
 * Registry paths are built with the view prefix of the shared settings, read from
 * Program.UninstallSettings on every use, so that object must be set before any step runs. Many
 * steps log and swallow their own exceptions; RemoveHPSAShortcuts and UnregisterTaskbar instead
 * return true when something failed. External programs run through RunHidden, which waits for them
 * to end without a time limit.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace UninstallHPSA
{
    /// <summary>
    /// The single steps of the uninstall phases: processes, shortcuts, registry entries and products.
    /// </summary>
    internal static class UninstallTasks
    {
        private static UninstallSettings UninstallSettings
        {
            get { return Program.UninstallSettings; }
        }

        private static string HPSAUninstallReportKey
        {
            // On 64-bit this is Software\Wow6432Node\ followed by the report key, otherwise
            // Software\ followed by it; it is always used under LocalMachine.
            get { return "Software\\" + UninstallSettings.str64RegPath + "MellaDor\\HPSAUninstallReport"; }
        }

        private static string HPSARegKey
        {
            get { return "Software\\" + UninstallSettings.str64RegPath + "MellaDor\\HPActiveSupport"; }
        }

        public static void HideTaskBar()
        {
            // Processes are matched by name only and killed without waiting for them to end.
            foreach (Process process in Process.GetProcessesByName("HPSFMessenger"))
            {
                try
                {
                    Program.LogMessage("ending the taskbar application, process id: " + process.Id);
                    process.Kill();
                }
                catch (Exception ex)
                {
                    Program.LogMessage("exception in HideTaskBar: " + ex.Message);
                }
            }
        }

        public static bool RemoveHPSAShortcuts()
        {
            bool bError = false;
            // Only the two shortcuts in the all-users Start menu programs folder and the all-users
            // desktop are handled.
            string[] shortcuts = {
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms) + "\\HP Support Assistant.lnk",
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) + "\\HP Support Assistant.lnk"
            };
            foreach (string shortcut in shortcuts)
            {
                try
                {
                    if (File.Exists(shortcut))
                    {
                        Program.LogMessage("deleting the shortcut " + shortcut);
                        File.Delete(shortcut);
                    }
                }
                catch (Exception ex)
                {
                    Program.LogMessage("exception deleting the shortcut " + shortcut + ": " + ex.Message);
                    bError = true;
                }
            }
            // True when at least one existing shortcut could not be deleted; a missing shortcut
            // counts as success.
            return bError;
        }

        public static void CancelPossibleHealthCheck()
        {
            KillProcessesInFolder(UninstallSettings.getHCAppPath());
        }

        public static void KillProcessesInHPSFFolder()
        {
            KillProcessesInFolder(UninstallSettings.getMainAppPath());
            KillProcessesInFolder(UninstallSettings.getHCAppPath());
        }

        public static void KillProcessesInFolder(string folder)
        {
            // GetFullPath normalizes the folder but keeps a trailing backslash, as both app paths
            // here have. A sibling folder whose name merely starts the same, e.g. App2 next to
            // App\, is therefore not matched by the prefix test below.
            string fullFolder = Path.GetFullPath(folder);
            // The current process is spared so the uninstaller doesn't end itself when it runs
            // from that folder.
            int currentId = Process.GetCurrentProcess().Id;
            foreach (Process process in Process.GetProcesses())
            {
                string fileName;
                try
                {
                    fileName = process.MainModule.FileName;
                }
                catch (Exception)
                {
                    // a process that can't be read belongs to another user or has ended
                    continue;
                }
                if (process.Id != currentId && fileName.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        Program.LogMessage("killing the process " + fileName);
                        process.Kill();
                        // Waits up to 5 seconds for each process; a timeout isn't reported and the
                        // loop goes on.
                        process.WaitForExit(5000);
                    }
                    catch (Exception ex)
                    {
                        Program.LogMessage("exception killing the process " + fileName + ": " + ex.Message);
                    }
                }
            }
        }

        public static void UnRegisterDll(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    Program.LogMessage("unregistering " + path);
                    ProcessStartInfo oInfo = new ProcessStartInfo();
                    // regsvr32 with /u unregisters and /s suppresses its message boxes; the path
                    // is quoted for spaces, and the exit code RunHidden returns is ignored.
                    oInfo.FileName = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\regsvr32.exe";
                    oInfo.Arguments = "/u /s \"" + path + "\"";
                    RunHidden(oInfo);
                }
            }
            catch (Exception ex)
            {
                Program.LogMessage("exception in UnRegisterDll: " + ex.Message);
            }
        }

        public static void AddFileSecurity(string path)
        {
            try
            {
                // Full control for the built-in Administrators group; the domain SID may be null
                // for a built-in account.
                var adminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                if (File.Exists(path))
                {
                    FileSecurity fileSecurity = File.GetAccessControl(path);
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(adminSid, FileSystemRights.FullControl, AccessControlType.Allow));
                    File.SetAccessControl(path, fileSecurity);
                }
                else if (Directory.Exists(path))
                {
                    DirectorySecurity directorySecurity = Directory.GetAccessControl(path);
                    // On a folder the rule is also inherited by its files and subfolders.
                    directorySecurity.AddAccessRule(new FileSystemAccessRule(adminSid, FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                    Directory.SetAccessControl(path, directorySecurity);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so a recursive grant goes on with the next entry.
                Program.LogMessage("exception in AddFileSecurity for " + path + ": " + ex.Message);
            }
        }

        public static void GrantAdminAccessToFolderRecursively(string folder)
        {
            if (Directory.Exists(folder))
            {
                AddFileSecurity(folder);
                // The root gets its rule first. The full recursive listing is not inside a try, so
                // an unreadable subfolder throws to the caller before any entry is processed.
                foreach (string entry in Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories))
                {
                    AddFileSecurity(entry);
                }
            }
        }

        public static void WriteUninstallReportRegEntry(string name, string value)
        {
            try
            {
                // CreateSubKey opens the key or creates it, so the first write also creates the
                // report key; the value is stored as a string.
                Registry.LocalMachine.CreateSubKey(HPSAUninstallReportKey).SetValue(name, value);
            }
            catch (Exception ex)
            {
                Program.LogMessage("exception writing " + name + " to the uninstall report key: " + ex.Message);
            }
        }

        public static string GetUninstallReportValueFromRegistry(string name)
        {
            // An empty string stands for a missing key or value.
            return GetLocalMachineValue(HPSAUninstallReportKey, name);
        }

        public static void performPostUninstall()
        {
            // The helper is looked for in the temp folder; when present it is run hidden, waited
            // for and then deleted. Nothing here catches, so a failed start or delete goes to the
            // caller.
            string HPHASUtil = Path.GetTempPath() + "HPHASUtil.exe";
            if (File.Exists(HPHASUtil))
            {
                Program.LogMessage("running " + HPHASUtil);
                RunHidden(new ProcessStartInfo(HPHASUtil));
                File.Delete(HPHASUtil);
                Program.LogMessage("deleted " + HPHASUtil);
            }
        }

        public static void remOtherMSI()
        {
            string[] components = { "HP Health Check", "HP System Information", "HP Battery Check" };
            try
            {
                RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey("Software\\" + UninstallSettings.str64RegPath + "Microsoft\\Windows\\CurrentVersion\\Uninstall");
                if (uninstallKey == null)
                {
                    return;
                }
                foreach (string component in components)
                {
                    // The list is walked once per name, and every subkey whose DisplayName equals
                    // the name exactly, case included, is removed, so duplicates are all removed.
                    foreach (string productCode in uninstallKey.GetSubKeyNames())
                    {
                        RegistryKey productKey = uninstallKey.OpenSubKey(productCode);
                        if (productKey != null && component == productKey.GetValue("DisplayName", "").ToString())
                        {
                            Program.LogMessage("removing " + component + ", product code: " + productCode);
                            // The subkey name is passed to msiexec as the product code.
                            remProduct(productCode);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Program.LogMessage("exception in remOtherMSI: " + ex.Message);
            }
        }

        public static int remProduct(string productCode)
        {
            try
            {
                Program.LogMessage("remProduct: msiexec.exe /x " + productCode + " /qn");
                // /x uninstalls and /qn runs without UI; the msiexec exit code is returned, e.g. 0
                // on success or 3010 when a restart is needed.
                int exitCode = RunHidden(new ProcessStartInfo("msiexec.exe", "/x " + productCode + " /qn"));
                Program.LogMessage("remProduct: exit code: " + exitCode);
                return exitCode;
            }
            catch (Exception ex)
            {
                Program.LogMessage("exception in remProduct: " + ex.Message);
                // An exception gives 1, so callers see it as nonzero, like a failed uninstall.
                return 1;
            }
        }

        public static string getProductGuid()
        {
            // Empty when the product key or its Product value is missing; the settings'
            // isValidGuid can check the result.
            return GetLocalMachineValue(HPSARegKey, "Product");
        }

        public static bool UnregisterTaskbar()
        {
            try
            {
                RegistryKey runKey = Registry.LocalMachine.OpenSubKey("Software\\" + UninstallSettings.str64RegPath + "Microsoft\\Windows\\CurrentVersion\\Run", true);
                if (runKey != null)
                {
                    runKey.DeleteValue("HPSFMessenger", false);
                }
                // The result is an error flag: false on success, including when the Run key or
                // value is absent, and true after an exception.
                return false;
            }
            catch (Exception ex)
            {
                Program.LogMessage("exception in UnregisterTaskbar: " + ex.Message);
                return true;
            }
        }

        public static string getAslLanguage()
        {
            string language = CultureInfo.CurrentUICulture.Name;
            // The invariant culture has an empty name, which falls back to en-US.
            return string.IsNullOrEmpty(language) ? "en-US" : language;
        }

        public static string GetOSVersionToReport()
        {
            // Only major and minor are kept, e.g. version 10.0.19045.0 becomes 10.0.
            return Environment.OSVersion.Version.ToString(2);
        }

        private static string GetLocalMachineValue(string keyPath, string name)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath);
            return key == null ? "" : key.GetValue(name, "").ToString();
        }

        private static int RunHidden(ProcessStartInfo startInfo)
        {
            // UseShellExecute must be false for CreateNoWindow to take effect.
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process process = Process.Start(startInfo))
            {
                // Blocks with no time limit; ExitCode is read before the process object is
                // disposed.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
