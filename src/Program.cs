/*
 * Removes the product from a Windows machine in several separately launched phases, chosen by the
 * first command-line argument. /Services and /PrepareUninstall stop services, tasks and processes
 * and stage the uninstaller and updater in the ProgramData MellaDor folder. /KeepPreferences asks
 * whether to keep settings and backs them up into Save keys and Backup folders, and /PostUninstall
 * runs cleanup and schedules this executable's own deletion. Any other argument, /ProductCode and
 * /silent included, runs the main removal of shortcuts, tasks, companion tools, registry keys, URL
 * protocols, support files and program folders, recording per-step failure flags in an
 * UninstallReport. The phases pass state through the registry and disk: report entries,
 * upgrade.txt in the temp folder, and a stored log file name that makes every phase append to one
 * log.
 */
using HP.SupportFramework.Common;
using HP.SupportFramework.Common.Utilities;
using HP.SupportFramework.ServiceManager.Scheduler;
using InstallHPSA;
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.Management;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.Web;

namespace UninstallHPSA
{
    /// <summary>
    /// Keeps all uninstall state in static fields, but each phase runs as its own process, so
    /// nothing here carries from one phase to the next unless it is written to the registry or to
    /// disk.
    /// </summary>
    class Program
    {
        // uninstall settings
        internal static UninstallSettings UninstallSettings = new UninstallSettings();

        // install variables
        internal static StringBuilder sbInstall = new StringBuilder();

        // product code variable
        private static string strProductCode;

        // perserve user preferences and support template
        private static bool keepPreferences = false;

        // temp directory on laptop devices
        internal static string uninstallTempDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MellaDor";

        /// <summary>
        /// Written after the end-of-session message so that consecutive runs appended to the same
        /// log file can be told apart.
        /// </summary>
        internal static string dashesLine = "---------------------------------------------------------------";
        /// <summary>
        /// Cleared only when upgrade.txt contains KeepSystemTray. When false, Main skips
        /// UnregisterTaskbar, removeSupportFiles leaves the per-user Resources folder, and
        /// removeAppsDirs keeps the messenger folder inside the framework Resources folder.
        /// </summary>
        internal static bool RemoveSystemTray = true;

        /// <summary>
        /// Set when upgrade.txt exists in the temp folder. An upgrade keeps preferences and skips
        /// the keep-preferences dialog, the uninstall report, the companion health tool removal,
        /// the update scheduler re-enable and the survey page.
        /// </summary>
        internal static bool isUpgrade = false;
        /// <summary>
        /// True when the LHAdmin value equals "1", compared without regard to case. It suppresses
        /// the keep-preferences dialog, which then leaves keepPreferences false, and it also
        /// suppresses the survey page.
        /// </summary>
        internal static bool silentModeOn = false;
        /// <summary>
        /// Set only by /silent. Together with isUpgrade it decides whether uninstallReport is
        /// created, and each report write in Main repeats the same !isUpgrade &amp;&amp;
        /// !legacyUninstall test or checks for null, so the report is never used while it is null.
        /// </summary>
        internal static bool legacyUninstall = false;

        /// <summary>
        /// Main's normal return value. It stays 0 unless removeHPSA stores the code returned by the
        /// product removal. The catch in Main returns 1 instead of this value.
        /// </summary>
        private static int ExitCode = 0;

        // Uninstall report fields
        internal static UninstallReport uninstallReport = null;
        /// <summary>
        /// Set in the main removal when the report key holds an IsUserOptedIn entry, which the
        /// /KeepPreferences phase writes when CIPOptin is "1". The report is sent only when this is
        /// true.
        /// </summary>
        internal static bool isUserOptedIn = false;
        /// <summary>
        /// Dispatches on args[0], and every named phase ends with Environment.Exit(0). Exit called
        /// inside a try does not run the enclosing finally blocks, so those phases leave the
        /// log-name registry key in place and the next phase reuses the same log file. Only the
        /// main removal returns normally, runs the finally block below and deletes that key.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {

            try
            {
                

                // Visual styles are enabled before any window is created so the keep-preferences
                // message box is drawn with the themed look.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Stays false for any first argument other than /ProductCode or /silent. Only in
                // that case does the main removal call remOtherMSI and removeHPSA.
                bool msiuninstall = false;

                // With no arguments nothing is removed, and the process exits with code 0 before
                // any registry access.
                if (args == null || args.Length == 0)
                {
                    LogMessage("UninstallHPSA.exe is called without any parameter,exiting...");
                    Environment.Exit(0);
                }
                // check HPSA silent mode
                RegistryKey HKLM_HPSA_RegKey = Registry.LocalMachine.OpenSubKey("Software\\" + UninstallSettings.str64RegPath + "MellaDor\\HPActiveSupport\\HPSF");
                // A missing key or value, or any text other than "1" compared without regard to
                // case, leaves silent mode off.
                if (HKLM_HPSA_RegKey != null && HKLM_HPSA_RegKey.GetValue("LHAdmin") != null && string.Compare(HKLM_HPSA_RegKey.GetValue("LHAdmin").ToString(), "1", true) == 0)
                {
                    silentModeOn = true;
                }

                // init
                ExitCode = 0;

                // The file version of the running executable is read for the log only. It is not
                // compared with anything.
                string HPSAVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                LogMessage("Uninstaller is initializing, the current uninstallHPSA version is: " + HPSAVersion);   
                // detect the existance of upgrade.txt in the %temp% folder, make flag set
                if (File.Exists(Path.GetTempPath() + "upgrade.txt"))
                {
                    // Only the presence of the word KeepSystemTray anywhere in the file matters.
                    // An empty upgrade.txt still marks an upgrade but lets the tray be removed.
                    if (File.ReadAllText(Path.GetTempPath() + "upgrade.txt").Contains("KeepSystemTray"))
                    {
                        RemoveSystemTray = false;
                    }
                    
                    LogMessage("upgrade.txt exists, this is an upgrade. RemoveSystemTray: " + RemoveSystemTray.ToString());
                    isUpgrade = true;
                    // An upgrade always keeps preferences. deleteRegKeys therefore keeps the
                    // per-user warranty key and the HPSF key, and removeWindowsTask keeps
                    // WarrantyChecker tasks.
                    keepPreferences = true;
                }
                if (args.Length != 0)
                {
                    // Arguments are matched exactly and case-sensitively. An unrecognised first
                    // argument falls through to the main removal with msiuninstall false.
                    if (args[0] == "/ProductCode")
                    {
                        // this to use for execution from the HPHC UI only
                        msiuninstall = true;
                        // The product code is optional. Without it, remInstallShieldMess skips the
                        // per-product registry and folder cleanup but still deletes the cached
                        // package folder.
                        if (args.Length > 1)
                        {
                            // Read the productcode
                            strProductCode = args[1];
                            LogMessage("passing ProductCode to uninstall HPSA, the code is: " + strProductCode);
                        }
                    }
                    else if (args[0] == "/silent")
                    {
                       
                        LogMessage("/silent is passed as argument");
                        // this to use for execution from the HPHC UI only
                        msiuninstall = true;
                        // legacyUninstall suppresses the whole uninstall report. A /silent run
                        // therefore neither reads nor deletes the report key that /KeepPreferences
                        // may have written.
                        legacyUninstall = true;
                        if (args.Length > 1)
                        {
                            // Read the productcode
                            strProductCode = args[1];
                        }

                    }
                    else if (args[0] == "/Services")
                    {
                        LogMessage("/Services is passed as argument");
                        //hide taskbar icon
                        LogMessage("Calling HideTaskBar");
                        // /Services prepares for removal without removing the product. It hides
                        // the tray icon, removes shortcuts, stops and deletes tasks, stops
                        // services and processes, deletes two services, writes a copy script and
                        // then exits.
                        UninstallTasks.HideTaskBar();
                        // remove hpsf(hc) start menu
                        LogMessage("Removing HPSF shortcuts");
                        UninstallTasks.RemoveHPSAShortcuts();

                        // close scheduled tasks
                        LogMessage("Trying to stop all HPSA related scheduled tasks");
                        stopHPSATasks();
                        // remove scheduled tasks
                        LogMessage("Removing windows tasks");
                        removeWindowsTask();

                        // cancel HC
                        LogMessage("Cancel possible health check");
                        UninstallTasks.CancelPossibleHealthCheck();

                        // stop services
                        LogMessage("Stopping services");
                        // stopService ignores names that are not installed or are already stopped,
                        // so every name in this list is tried on every run.
                        stopService("TrustedInstaller");
                        stopService("HP Support Assistant Service");
                        stopService("HP Health Check Service");
                        stopService("hpqwmiex");
                        stopService("hpqcaslwmiex");

                        // Stop services
                        LogMessage("Stopping all the processes in HP Support Framework and HP Health Check folder");
                        // Runs after the services have been asked to stop and before remService
                        // removes them.
                        UninstallTasks.KillProcessesInHPSFFolder();

                        // Remove services
                        LogMessage("Removing services");
                        // remService runs net stop again before removing each service, one with sc
                        // delete and the other through installutil /u.
                        remService("HP Health Check Service");
                        remService("HP Support Assistant Service");

                        // delete dll registered by checkmui
                        UninstallTasks.UnRegisterDll(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\Help\\OEM\\scripts\\checkmui.dll");

                        // Builds a batch script that is only written here, not run. Each xcopy
                        // line copies one file into uninstallTempDir, with /r and /y so read-only
                        // targets are overwritten without prompting, and output is sent to nul.
                        StringBuilder sbContent = new StringBuilder();
                        sbContent.AppendLine("@ECHO OFF");
                        LogMessage("creating temp.bat");
                        // grant file security for uninstallHPSA.exe
                        if (File.Exists(uninstallTempDir + "\\UninstallHPSA.exe"))
                        {
                            // Clears read-only and other attributes on the previously staged copy
                            // before the script would overwrite it.
                            File.SetAttributes(uninstallTempDir + "\\UninstallHPSA.exe", FileAttributes.Normal);
                        }

                        // The uninstaller copy line is added only when the health-check tools
                        // folder has its own UninstallHPSA.exe. The updater line is always added,
                        // even if its source file is missing.
                        if (File.Exists(UninstallSettings.getHCAppPath() + "tools\\UninstallHPSA.exe"))
                        {
                            // grant file security for uninstallHPSA.exe
                            if (File.Exists(uninstallTempDir + "\\UninstallHPSA.exe"))
                            {
                                UninstallTasks.AddFileSecurity(uninstallTempDir + "\\UninstallHPSA.exe");
                            }
                            File.SetAttributes(UninstallSettings.getHCAppPath() + "tools\\UninstallHPSA.exe", FileAttributes.Normal);
                            sbContent.AppendLine("xcopy \"" + UninstallSettings.getHCAppPath() + "tools\\UninstallHPSA.exe\" \"" + uninstallTempDir + "\\\" /r /y /s /q > nul");
                            LogMessage("The UninstallHPSA.exe exists in " + UninstallSettings.getHCAppPath() + "tools\\");
                        }
                        sbContent.AppendLine("xcopy \"" + UninstallSettings.getMainAppPath() + "Resources\\HPHelpUpdater.exe\" \"" + uninstallTempDir + "\\\" /r /y /s /q > nul");
                        // The target folder is created before the script is written, because
                        // WriteAllText does not create missing directories.
                        if (!Directory.Exists(uninstallTempDir))
                        {
                            Directory.CreateDirectory(uninstallTempDir);
                        }
                        // Encoding.Default writes the script in the system ANSI code page, which
                        // the command interpreter reads. Any existing temp.bat is replaced.
                        File.WriteAllText(uninstallTempDir + "\\temp.bat", sbContent.ToString(), Encoding.Default);
                        LogMessage("temp.bat created. Exiting");
                        Environment.Exit(0);
                    }
                    else if (args[0] == "/PrepareUninstall")
                    {
                        // /PrepareUninstall stops the same services as /Services, in a different
                        // order, and deletes no services or tasks. It then copies the uninstaller
                        // and updater from the program folder into uninstallTempDir.
                        LogMessage("Stopping services");
                        stopService("hpqwmiex");
                        stopService("hpqcaslwmiex");
                        stopService("TrustedInstaller");
                        stopService("HP Support Assistant Service");
                        stopService("HP Health Check Service");

                        LogMessage("Calling HideTaskBar");
                        UninstallTasks.HideTaskBar();

                        // close scheduled tasks
                        LogMessage("Trying to stop all HPSA related scheduled tasks");
                        stopHPSATasks();

                        // cancel HC
                        LogMessage("Cancel possible health check");
                        UninstallTasks.CancelPossibleHealthCheck();

                        LogMessage("Stopping all the processes in HP Support Framework and HP Health Check folder");
                        UninstallTasks.KillProcessesInHPSFFolder();

                        // All staging steps share one catch. A failed copy skips every later step
                        // in this block, but the phase still exits with code 0.
                        try
                        {
                            
                            // expose UninstallHPSA.exe to ProgramData
                            if (!Directory.Exists(uninstallTempDir))
                            {
                                LogMessage(string.Format("the uninstall folder {0} doesn't exist, creating the folder", uninstallTempDir));
                                Directory.CreateDirectory(uninstallTempDir);
                            }

                            // grant access to program data folder
                            LogMessage("granting access to " + uninstallTempDir + "\\HP Support Framework");
                            // Access is granted on the framework subfolder inside
                            // uninstallTempDir. That subfolder is not created here.
                            UninstallTasks.AddFileSecurity(uninstallTempDir + "\\HP Support Framework");

                            // Existing staged copies are given access and normal attributes first,
                            // so the overwriting File.Copy calls below do not fail on read-only
                            // files.
                            if (File.Exists(uninstallTempDir + "\\HPHelpUpdater.exe"))
                            {
                                // remove readonly attribute
                                LogMessage("removing read-only attribute for file HPHelpUpdater.exe");
                                UninstallTasks.AddFileSecurity(uninstallTempDir + "\\HPHelpUpdater.exe");
                                File.SetAttributes(uninstallTempDir + "\\HPHelpUpdater.exe", FileAttributes.Normal);
                            }

                            if (File.Exists(uninstallTempDir + "\\HPHelpUpdater.exe.config"))
                            {
                                // remove readonly attribute
                                LogMessage("removing read-only attribute for file HPHelpUpdater.exe.config");
                                UninstallTasks.AddFileSecurity(uninstallTempDir + "\\HPHelpUpdater.exe.config");
                                File.SetAttributes(uninstallTempDir + "\\HPHelpUpdater.exe.config", FileAttributes.Normal);
                            }

                            if (File.Exists(UninstallSettings.getMainAppPath() + "Resources\\HPHelpUpdater.exe"))
                            {
                                LogMessage(string.Format("Copying HPHelpUpdater.exe from {0} to {1}", UninstallSettings.getMainAppPath() + "Resources\\HPHelpUpdater.exe", uninstallTempDir + "\\HPHelpUpdater.exe"));
                                // The executable and its .config are copied as a pair whenever the
                                // executable exists at the source, with overwriting allowed for
                                // both.
                                File.Copy(UninstallSettings.getMainAppPath() + "Resources\\HPHelpUpdater.exe", uninstallTempDir + "\\HPHelpUpdater.exe", true);
                                File.Copy(UninstallSettings.getMainAppPath() + "Resources\\HPHelpUpdater.exe.config", uninstallTempDir + "\\HPHelpUpdater.exe.config", true);
                            }

                            if (File.Exists(uninstallTempDir + "\\UninstallHPSA.exe"))
                            {
                                // grant file security for uninstallHPSA.exe
                                UninstallTasks.AddFileSecurity(uninstallTempDir + "\\UninstallHPSA.exe");
                                File.SetAttributes(uninstallTempDir + "\\UninstallHPSA.exe", FileAttributes.Normal);
                            }

                            // The uninstaller is copied from the main application folder.
                            // /Services takes it from the health-check tools folder instead.
                            if (File.Exists(UninstallSettings.getMainAppPath() + "UninstallHPSA.exe"))
                            {
                                LogMessage("Copying UninstallHPSA.exe in application folder to ProgramData");
                                File.Copy(UninstallSettings.getMainAppPath() + "UninstallHPSA.exe", uninstallTempDir + "\\UninstallHPSA.exe", true);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogMessage("exception in /PrepareUninstall: " + ex.Message);
                            LogMessage("Stacktrace: " + ex.StackTrace);
                        }
                        Environment.Exit(0);
                    }
                    else if (args[0] == "/KeepPreferences")
                    {
                        // only ask for keeping the preferences if it's not an upgrade
                        if (!isUpgrade)
                        {
                            // Reached only outside an upgrade. During an upgrade this phase asks
                            // nothing and backs nothing up, and the main removal still keeps
                            // preferences because it sees upgrade.txt itself.
                            LogMessage("checking if user is opted in for uninstall report");
                            // Only a CIPOptin value of "1" records consent. A missing key or
                            // value, or any other value, writes nothing, so the main removal
                            // leaves isUserOptedIn false.
                            if (HKLM_HPSA_RegKey != null && HKLM_HPSA_RegKey.GetValue("CIPOptin") != null)
                            {
                                if (HKLM_HPSA_RegKey.GetValue("CIPOptin").ToString() == "1")
                                {
                                    LogMessage("user is opted in, we need to send IIS report during uninstall");
                                    UninstallTasks.WriteUninstallReportRegEntry("IsUserOptedIn", "true");
                                }
                                else
                                {
                                    LogMessage("user is not opted in, we don't need to send IIS report during uninstall");
                                }
                            }

                            // store the current hpsa version
                            string currentHPSAVersion = UninstallSettings.getAppVersion();
                            // Stores the version of the product being removed in the report key.
                            // The main removal later reads it for the report and the survey URL,
                            // and the image-file check below reads it straight back.
                            UninstallTasks.WriteUninstallReportRegEntry("HPSAVersion", currentHPSAVersion);
                            


                            // In silent mode no dialog is shown and keepPreferences stays false,
                            // so nothing is backed up.
                            if (!silentModeOn)
                            {
                                string sMsg = UninstallSettings.getResourceTranslation("Uninstall_keepPreferencesDescription");
                                string sTitle = UninstallSettings.getResourceTranslation("Uninstall_keepPreferencesTitle");
                                // Starts as Ignore, so a failure to show the box, or any answer
                                // other than Yes, counts as not keeping preferences.
                                DialogResult result = DialogResult.Ignore;
                                try
                                {
                                    // A hidden Form serves only as the owner window of the
                                    // system-modal message box. It is disposed right after the
                                    // answer is read.
                                    using (var form = new Form())
                                    {
                                        result = new MessageBoxIndirect(form, sMsg,
                                                            sTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                                        {
                                            Modality = MessageBoxIndirect.MessageBoxExModality.SystemModal
                                        }.Show();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogMessage("exception showing keeping preferences dialog: " + ex.Message);
                                }

                                if (result == DialogResult.Yes)
                                {
                                    keepPreferences = true;
                                    LogMessage("User accepted to keep hpsa preferences");
                                }
                                else
                                {
                                    LogMessage("User chooses not to keep hpsa preferences");
                                }
                            }

                            // remove the old product image files of earlier versions
                            try
                            {
                                var oldVersion = UninstallTasks.GetUninstallReportValueFromRegistry("HPSAVersion");
                                if (!string.IsNullOrEmpty(oldVersion) && new Version(oldVersion) < new Version("8.3.50.9"))
                                {
                                    LogMessage("try to delete ProductImageFile");
                                    RegistryKey Devices_SubKey = Registry.LocalMachine.OpenSubKey("Software\\" + UninstallSettings.str64RegPath + "MellaDor\\HPActiveSupport\\Devices", true);
                                    if (Devices_SubKey != null)
                                    {
                                        // The stored image path is read before the value is
                                        // deleted. The file is then deleted only if that path
                                        // exists.
                                        var imageFile = Devices_SubKey.GetValue("ProductImageFile", "").ToString();
                                        Devices_SubKey.DeleteValue("ProductImageFile", false);
                                        if (File.Exists(imageFile))
                                        {
                                            File.Delete(imageFile);
                                        }

                                        // The same value is removed from every direct subkey of
                                        // Devices, one level deep. Deeper subkeys are not visited.
                                        string[] Devices_SubKey_Key_SubKey = Devices_SubKey.GetSubKeyNames();
                                        LogMessage("Devices key path: " + Devices_SubKey.Name);
                                        for (int i = 0; i < Devices_SubKey_Key_SubKey.Length; i++)
                                        {
                                            LogMessage("Try to delete ProductImageFile in " + Devices_SubKey_Key_SubKey[i]);
                                            RegistryKey product_SubKey = Devices_SubKey.OpenSubKey(Devices_SubKey_Key_SubKey[i], true);
                                            if (product_SubKey != null)
                                            {
                                                var imageFileInProduct = product_SubKey.GetValue("ProductImageFile", "").ToString();
                                                product_SubKey.DeleteValue("ProductImageFile", false);
                                                LogMessage("Delete ProductImageFile in " + Devices_SubKey_Key_SubKey[i]);
                                                product_SubKey.Close();
                                                if (File.Exists(imageFileInProduct))
                                                {
                                                    File.Delete(imageFileInProduct);
                                                    LogMessage("Delete file: " + imageFileInProduct);
                                                }
                                            }
                                        }
                                        Devices_SubKey.Close();
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                LogMessage("Error when try to delete ProductImageFile: " + ex.Message);
                            }

                            // Backs up settings in four places. The machine key is copied to a
                            // Save key, each user's key is moved to a Save subkey, and the
                            // ProgramData and per-user local data folders are copied to Backup
                            // folders and then deleted.
                            if (keepPreferences)
                            {
                                // preserve preferences   
                                RegistryKey HPKey = Registry.LocalMachine.OpenSubKey("Software\\" + UninstallSettings.str64RegPath + "MellaDor", true);
                                string SubKeyName = "HPActiveSupport";
                                string SubKeyNameSave = "HPActiveSupportSave";

                                try
                                {
                                    LogMessage(string.Format("copying {0} to {1}", "Software\\" + UninstallSettings.str64RegPath + "MellaDor\\HPActiveSupport", "Software\\" + UninstallSettings.str64RegPath + "MellaDor\\HPActiveSupportSave"));
                                    // CopyKey leaves the source key in place; deleteRegKeys
                                    // removes it during the main removal. A failure sets
                                    // RegistryKeyRenameError in the report key, and the main
                                    // removal copies that flag into the report.
                                    CopyKey(HPKey, SubKeyName, SubKeyNameSave);
                                }
                                catch (Exception ex)
                                {
                                    LogMessage("exception when trying to rename HPActiveSupport to HPActiveSupportSave: " + ex.Message);
                                    UninstallTasks.WriteUninstallReportRegEntry("RegistryKeyRenameError", "true");
                                }

                                // backup the cip value
                                RegistryKey HKLM_HPSA_Save_RegKey = Registry.LocalMachine.OpenSubKey("Software\\" + UninstallSettings.str64RegPath + "MellaDor\\HPActiveSupportSave\\HPSF", true);
                                // A CIPOptin value already present in the copied key is kept. Only
                                // a missing or empty one is filled from the legacy files, and an
                                // empty legacy result leaves it unset.
                                if (HKLM_HPSA_Save_RegKey != null && string.IsNullOrEmpty(HKLM_HPSA_Save_RegKey.GetValue("CIPOptin", "").ToString()))
                                {
                                    LogMessage("backing up the CIP value, the CIPOptin registry value doesn't exist previously. checking value from cip.ini and ceement.ini");
                                    var CIPOptin = getlegacyCIPValue();
                                    if (!string.IsNullOrEmpty(CIPOptin))
                                    {
                                        LogMessage("setting the CIPOptin value in HPActiveSupportSave\\HPSF to: " + CIPOptin);
                                        HKLM_HPSA_Save_RegKey.SetValue("CIPOptin", CIPOptin);
                                    }
                                }

                                // backup HPSAWelcome registry key value
                                RegistryKey CURRENT_USER_RegKey = Registry.CurrentUser.OpenSubKey(@"Software\MellaDor\HPSF");
                                // The current user's welcome value is stored in the machine-wide
                                // Save key opened after CopyKey, so it is skipped when the copy
                                // did not produce an HPSF subkey.
                                if (CURRENT_USER_RegKey != null && !string.IsNullOrEmpty(CURRENT_USER_RegKey.GetValue("HPSAWelcome", "").ToString()))
                                {
                                    var HPSAWelcome = CURRENT_USER_RegKey.GetValue("HPSAWelcome").ToString();
                                    if (HKLM_HPSA_Save_RegKey != null)
                                    {
                                        HKLM_HPSA_Save_RegKey.SetValue("HPSAWelcome", HPSAWelcome);
                                    }
                                }

                                // copy all the key existed
                                LogMessage("Start to copy keys in HKEY_USERS ");
                                // For each loaded hive that has Software\MellaDor\HPSF, the key is
                                // copied to HPSF_Save beside it and then deleted. An error in one
                                // hive is logged, and the loop goes on to the next.
                                RegistryKey UsersKey = Registry.Users;
                                if (UsersKey != null)
                                {
                                    string[] subKeyCounts = UsersKey.GetSubKeyNames();
                                    LogMessage("subkey count in HKEY_USERS is " + subKeyCounts.Length);
                                    for (int i = 0; i < subKeyCounts.Length; i++)
                                    {
                                        try
                                        {
                                            LogMessage("Try to open subkey " + subKeyCounts[i] + @"\Software\MellaDor\HPSF");
                                            //check if subkey contain \Software\MellaDor\HPSF
                                            RegistryKey HPSFKey = UsersKey.OpenSubKey(subKeyCounts[i] + @"\Software\MellaDor\HPSF", true);
                                            if (HPSFKey != null)
                                            {
                                                LogMessage("Try to open subkey " + subKeyCounts[i]);
                                                // if contains open this subkey
                                                RegistryKey UserKey = UsersKey.OpenSubKey(subKeyCounts[i], true);

                                                if (UserKey != null)
                                                {
                                                    LogMessage("Try to open subkey Software under this user key");
                                                    RegistryKey SoftwareKey = UserKey.OpenSubKey("Software", true);
                                                    if (SoftwareKey != null)
                                                    {
                                                        // CreateSubKey opens HPSF_Save if it already exists,
                                                        // so values from an earlier backup are overwritten
                                                        // one by one rather than cleared.
                                                        LogMessage("Try to create subkey MellaDor_Save in Software hive");
                                                        // create Mellador_Save under this key
                                                        RegistryKey HP_Save_Key = SoftwareKey.CreateSubKey(@"MellaDor\HPSF_Save");
                                                        if (HP_Save_Key != null)
                                                        {
                                                            LogMessage("Try to RecurseCopyKey from MellaDor to MellaDor_Save");
                                                            // copy key to the new one
                                                            RecurseCopyKey(HPSFKey, HP_Save_Key);
                                                            // The original key is deleted only after the
                                                            // recursive copy returns. If the copy throws, the
                                                            // delete is skipped and the original key stays.
                                                            LogMessage("RecurseCopyKey finished");
                                                            // delete the Mellador key
                                                            SoftwareKey.DeleteSubKeyTree(@"MellaDor\HPSF");
                                                            LogMessage("Delete MellaDor Registry key");
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            LogMessage("Error when save keys in HKEY_USERS, error is " + e.Message);

                                        }
                                    }
                                }

                                // Preserve Template files for HPSA 8
                                var source1 = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MellaDor\\HP Support Framework";
                                var dest1 = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MellaDor\\HP Support Framework Backup";
                                // Access is granted and running executables in the folder are
                                // stopped before it is copied and deleted. Any failure sets
                                // FolderRenameError for the report.
                                if (Directory.Exists(source1))
                                {
                                    try
                                    {
                                        LogMessage("granting admin access to all files and folders in: " + source1);
                                        UninstallTasks.GrantAdminAccessToFolderRecursively(source1);
                                        LogMessage("kill all running executable in: " + source1);
                                        UninstallTasks.KillProcessesInFolder(source1);
                                        FileSystemHelper.CopyDirectory(source1, dest1, true);
                                        FileSystemHelper.DeleteDirectory(source1);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogMessage(string.Format("exception renaming folder {0}, message is {1}", source1, ex.Message));
                                        UninstallTasks.WriteUninstallReportRegEntry("FolderRenameError", "true");
                                    }
                                }

                                // copy appdata/local
                                var userFolderPath = Environment.ExpandEnvironmentVariables("%SystemDrive%") + "\\users";
                                if (Directory.Exists(userFolderPath))
                                {
                                    string[] directories = Directory.GetDirectories(userFolderPath);
                                    for (int i = 0; i < directories.Length; i++)
                                    {
                                        try
                                        {
                                            string targetFolder = Path.Combine(directories[i], @"AppData\Local\MellaDor\HP Support Framework");
                                            string destFolder = Path.Combine(directories[i], @"AppData\Local\MellaDor\HP Support Framework Backup");
                                            LogMessage(string.Format("Target folder is {0}, dest folder is {1}", targetFolder, destFolder));
                                            if (Directory.Exists(targetFolder))
                                            {
                                                LogMessage("granting admin access to all files and folders in: " + targetFolder);
                                                UninstallTasks.GrantAdminAccessToFolderRecursively(targetFolder);
                                                LogMessage("kill all running executable in: " + targetFolder);
                                                UninstallTasks.KillProcessesInFolder(targetFolder);
                                                LogMessage(string.Format("Start to copy directory from {0} to {1}", targetFolder, destFolder));
                                                FileSystemHelper.CopyDirectory(targetFolder, destFolder, true);
                                                LogMessage("Copy folder finished.");
                                                FileSystemHelper.DeleteDirectory(targetFolder);
                                                LogMessage("Delete source folder " + targetFolder);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            LogMessage("Error when backup appdata: error is " + ex.Message);

                                        }

                                    }

                                }

                                // This marker makes the main removal, which runs as a separate
                                // process, set keepPreferences and report KeepPreferences as "1".
                                UninstallTasks.WriteUninstallReportRegEntry("KeepPreferences", "1");
                            }
                            else
                            {
                                LogMessage("user has selected not to keep the preferences");
                            }
                        }
                       
                        // Exits with code 0 whether or not anything was done, for example during
                        // an upgrade.
                        Environment.Exit(0);
                    }
                    else if (args[0] == "/PostUninstall")
                    {
                        try
                        {
                            LogMessage("PostUninstall");
                            // need to delete upgrade.txt exists if it is passed as argument /postUninstall for SystemRefresh.exe and return back
                            bool IsSystemRefresh = false;
                            // Deleting upgrade.txt here means a later uninstall run will not treat
                            // itself as an upgrade. The post-uninstall tasks are skipped whenever
                            // the file was found.
                            if (File.Exists(Path.GetTempPath() + "upgrade.txt"))
                            {
                                IsSystemRefresh = true;

                                File.Delete(Path.GetTempPath() + "upgrade.txt");
                            }
                            // perform post uninstall tasks
                            if (!IsSystemRefresh)
                            {
                                LogMessage("Running post uninstall");
                                UninstallTasks.performPostUninstall();
                            }

                        }
                        catch (Exception ex)
                        {
                            LogMessage("Running post uninstall error: " + ex.Message);

                        }
                        finally
                        {
                            // Runs whether or not the post-uninstall work failed. It deletes the
                            // staged updater files and starts a batch script that deletes this
                            // executable once it has exited.
                            removeUninstaller();

                            // remove HPSA register
                            RegistryKey reg = Registry.LocalMachine.CreateSubKey(@"Software\" + UninstallSettings.str64RegPath + "MellaDor");
                            // CreateSubKey opens or creates the parent key. HPSAUninstall is
                            // deleted here because Environment.Exit below skips Main's own finally
                            // block; the next session then gets a new log file.
                            if (reg != null && reg.OpenSubKey("HPSAUninstall") != null)
                            {
                                LogMessage("Delete HPSAUninstall key and uninstall finished.");
                                reg.DeleteSubKeyTree(@"HPSAUninstall");
                            }
                            Environment.Exit(0);
                        }
                    }
                }

                // The main removal starts here. remInstallShieldMess runs in every mode that
                // reaches this point, and with no product code it still deletes the cached package
                // folder.
                LogMessage("Uninstalling HP Support Assistant");

                // remove Installshield messages
                remInstallShieldMess(strProductCode);

                // Copy HPHASUtil.exe to temp if HPHC is enabled
                if (!isUpgrade && File.Exists(UninstallSettings.getHCAppPath() + "tools\\HPHASUtil.exe"))
                {
                    // Copied to the temp folder before removeAppsDirs deletes the health-check
                    // folder. This step is skipped on upgrade.
                    File.Copy(UninstallSettings.getHCAppPath() + "tools\\HPHASUtil.exe", Path.GetTempPath() + "HPHASUtil.exe", true);
                }

                LogMessage("Stopping all the processes in HP Support Framework and HP Health Check folder, this is called twice just to make sure we close all related process");
                // The earlier kill happens in /Services or /PrepareUninstall, which are separate
                // runs. This repeats it inside the main removal.
                UninstallTasks.KillProcessesInHPSFFolder();
                // Read before the report block below deletes the report key, because the survey
                // page at the end also needs this version.
                var hpsaUpgradeFromReport = UninstallTasks.GetUninstallReportValueFromRegistry("HPSAVersion");
                // Reads a country value by a reflective call into the shared framework assembly.
                // The value is used only in the survey URL.
                var hpsaCountry = InstallHPSA.DynamicInvoke.Invoke("HP.SupportFramework.Common",
                                   "HP.SupportFramework.Common.AppProperties.SupportAssistantCommon",
                                   "HPSFCountry",
                                   null,
                                   null,
                                   true,
                                   true).ToString();

                
                if (!isUpgrade && !legacyUninstall)
                {
                    // The report exists only for a run that is neither an upgrade nor /silent.
                    // Values written by /KeepPreferences are read back here, and any non-empty
                    // value counts as set.
                    uninstallReport = new UninstallReport();
                   
                    // getting information from registry
                    if (!string.IsNullOrEmpty(UninstallTasks.GetUninstallReportValueFromRegistry("IsUserOptedIn")))
                    {
                        isUserOptedIn = true;
                    }

                    // Getting the HPSA version from the registry that is written by the uninstall popup
                    if (!string.IsNullOrEmpty(hpsaUpgradeFromReport))
                    {
                        uninstallReport.HPSAVersion = hpsaUpgradeFromReport;
                    }



                    if (!string.IsNullOrEmpty(UninstallTasks.GetUninstallReportValueFromRegistry("RegistryKeyRenameError")))
                    {
                        uninstallReport.keepPref_RegistryKeyRenameError = true;
                    }
                    if (!string.IsNullOrEmpty(UninstallTasks.GetUninstallReportValueFromRegistry("FolderRenameError")))
                    {
                        uninstallReport.keepPref_FolderRenameError = true;
                    }

                    // Restores keepPreferences across the process boundary. This run has no
                    // knowledge of the user's dialog answer except this registry marker.
                    if (!string.IsNullOrEmpty(UninstallTasks.GetUninstallReportValueFromRegistry("KeepPreferences")))
                    {
                        keepPreferences = true;
                        uninstallReport.KeepPreferences = "1";
                    }
                    else
                    {
                        uninstallReport.KeepPreferences = "0";
                    }

                    // remove the UninstallReport key after we have all the values
                    RegistryKey UninstallReportRegKey = Registry.LocalMachine.OpenSubKey("Software\\" + UninstallSettings.str64RegPath + "MellaDor", true);
                    // The report key is deleted right after it is read, so a later uninstall
                    // starts without stale entries. An upgrade or /silent run leaves the key
                    // alone.
                    if (UninstallReportRegKey != null && UninstallReportRegKey.OpenSubKey("HPSAUninstallReport") != null)
                    {
                        LogMessage("removing the HPSAUninstallReport key");
                        UninstallReportRegKey.DeleteSubKeyTree(@"HPSAUninstallReport");
                    }
                }

                // remove HPSA start menu
                var removeShortcutError = UninstallTasks.RemoveHPSAShortcuts();
                // RemoveHPSAShortcuts returns an error flag, which is stored only when a report
                // exists.
                if (!isUpgrade && !legacyUninstall)
                {
                    uninstallReport.ShortcutRemoveError = removeShortcutError;
                }
                

                LogMessage("Removing windows tasks");
                // removeWindowsTask returns true when updating the updater task failed or an
                // exception escaped it. That flag goes into the report.
                var removeWindowsTaskError = removeWindowsTask();
                if (!isUpgrade && !legacyUninstall)
                {
                    uninstallReport.SchedulerTaskRemoveError = removeWindowsTaskError;
                }
               

                // uninstall HPSureHeal
                var HPSureHealuninstallFilePath = UninstallSettings.getMainAppPath() + "Resources\\HPSureHeal\\cutil.exe";
                // cutil.exe under Resources is run hidden with -l and waited on for at most 180000
                // ms, which is 3 minutes. Its exit code is not checked, and a timeout leaves it
                // running.
                if (File.Exists(HPSureHealuninstallFilePath))
                {
                    LogMessage("Uninstall HPSureHeal.");
                    ProcessStartInfo oStart = new ProcessStartInfo();
                    oStart.FileName = HPSureHealuninstallFilePath;
                    oStart.Arguments = "-l";
                    oStart.CreateNoWindow = true;
                    oStart.WindowStyle = ProcessWindowStyle.Hidden;
                    Process p = new System.Diagnostics.Process { StartInfo = oStart };
                    p.Start();  // Start the process
                    p.WaitForExit(180000);  // until uninstall wait upto 3 mins
                    LogMessage("Uninstall HPSureHeal finished.");
                }

                // The bundled ActiveHealth.exe uninstaller runs only on a real uninstall. It is
                // waited on for at most 300000 ms, which is 5 minutes, and a timeout is recorded
                // when a report exists.
                if (!isUpgrade)
                {
                    // uninstall ActiveHealth 
                    var activeHealthUninstallationFile = UninstallSettings.getMainAppPath() + "Resources\\HPActiveHealth\\ActiveHealth.exe";
                    var activeHealthUninstallerArguments = "-uninstall -source HPSA";
                    try
                    {  
                        if (File.Exists(activeHealthUninstallationFile))
                        {
                            LogMessage("Uninstalling ActiveHealth");
                            ProcessStartInfo startInfo = new ProcessStartInfo();
                            startInfo.FileName = activeHealthUninstallationFile;
                            startInfo.Arguments = activeHealthUninstallerArguments;
                            startInfo.CreateNoWindow = true;
                            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            Process activeHealthProcess = new System.Diagnostics.Process { StartInfo = startInfo };
                            activeHealthProcess.Start();
                            var exited = activeHealthProcess.WaitForExit(300000);
                            // The null check covers a /silent run, where isUpgrade is false but no
                            // report was created.
                            if (uninstallReport != null)
                            {
                                uninstallReport.ActiveHealthTimeout = !exited;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessage("exception when trying to uninstall ActiveHealth: " + ex.Message);
                    }

                }
                

                // delete dll registered by checkmui
                UninstallTasks.UnRegisterDll(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\Help\\OEM\\scripts\\checkmui.dll");

                // Only a run started without /ProductCode or /silent removes the installer product
                // itself. Through removeHPSA, the result becomes Main's exit code.
                if (!msiuninstall)
                {
                    LogMessage("Calling remOtherMSI");
                    UninstallTasks.remOtherMSI();
                    LogMessage("Calling removeHPSA");
                    removeHPSA();
                }

                LogMessage("Deleting reg keys, isUpgrade=" + isUpgrade);
                // deleteRegKeys reads keepPreferences and isUpgrade, so both must have their final
                // values by this point; the report block above sets keepPreferences from the
                // stored marker.
                var cregkyede = deleteRegKeys();
                if (!isUpgrade && !legacyUninstall)
                {
                    uninstallReport.RegistryKeyRemoveError = cregkyede;
                }
                

                LogMessage("Deleting run once keys");
                // These removeASL calls report no error flag, so their failures are not reflected
                // in the report.
                removeASL.deleteRunOnceKeys();
                LogMessage("Deleting shortcuts");
                removeASL.deleteShortCuts();

                //unregister custom protocols
                LogMessage("Unregistering custom protocols");
                // Each custom URL protocol is unregistered with the path of its handler
                // executable. This runs before removeAppsDirs deletes the program folders.
                CustomProtocol.UnregisterUrlProtocol("HPSupportAssistant", UninstallSettings.getMainAppPath() + "HPSF.exe");
                CustomProtocol.UnregisterUrlProtocol("HPHDDCheck", UninstallSettings.getResourcesPath() + "\\HPHDDCheck\\HPHDDCheck.exe");
                CustomProtocol.UnregisterUrlProtocol("HPODDCheck", UninstallSettings.getResourcesPath() + "\\HPODDCheck\\HPODDCheck.exe");
                CustomProtocol.UnregisterUrlProtocol("HPNetworkCheck", UninstallSettings.getResourcesPath() + "\\HPNetworkCheck\\HPNetworkCheck.exe");
                CustomProtocol.UnregisterUrlProtocol("HPSystemBoardCheck", UninstallSettings.getResourcesPath() + "\\HPSystemBoardCheck\\HPSystemBoardCheck.exe");
                CustomProtocol.UnregisterUrlProtocol("HPTouchCheck", UninstallSettings.getResourcesPath() + "\\HPTouchCheck\\HPTouchCheck.exe");
                CustomProtocol.UnregisterUrlProtocol("HPTVTunerCheck", UninstallSettings.getResourcesPath() + "\\HPTVTunerCheck\\HPTVTunerCheck.exe");
                CustomProtocol.UnregisterUrlProtocol("HPWebcamCheck", UninstallSettings.getResourcesPath() + "\\HPWebcamCheck\\HPWebcamCheck.exe");
                CustomProtocol.UnregisterUrlProtocol("HPVideoCheck", UninstallSettings.getResourcesPath() + "\\HPVideoCheck\\HPVideoCheck.exe");
                CustomProtocol.UnregisterUrlProtocol("HPSALauncher", UninstallSettings.getResourcesPath() + "\\HPSALauncher.exe");

                CustomProtocol.UnregisterUrlProtocol("PSGRedirector", UninstallSettings.getMainAppPath() + "Solutions\\PSGRedirector.exe");
                CustomProtocol.UnregisterUrlProtocol("HPSAObjectMetrics", UninstallSettings.getMainAppPath() + "Solutions\\HPSAObjectMetrics.exe");

                // delete extension info
                var extensionRegPath = "Software\\" + UninstallSettings.str64RegPath + "Google\\Chrome\\Extensions\\" + "CHROME_EXTENSION_ID";
                // The browser extension key and the native messaging host key are each deleted
                // only when they can be opened for writing.
                if (Registry.LocalMachine.OpenSubKey(extensionRegPath, true) != null)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(extensionRegPath);
                }
                // delete native messaging hosts info
                var NMHPath = "Software\\Google\\Chrome\\NativeMessagingHosts\\com.hp.network.check";
                if (Registry.LocalMachine.OpenSubKey(NMHPath, true) != null)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(NMHPath);
                }

                if (!isUpgrade)
                {
                    LogMessage("Calling enableHPUScheduler");
                    // Re-enables the IXVEVO Software Update schedule that this product had been
                    // handling, but only when the product is really going away.
                    enableHPUScheduler();
                }
                // Skipped when upgrade.txt asked to keep the tray. The error flag is stored only
                // when a report exists.
                if (RemoveSystemTray)
                {
                    LogMessage("Calling UnregisterTaskbar");
                    var UnRegTaskbarError = UninstallTasks.UnregisterTaskbar();
                    if (!isUpgrade && !legacyUninstall)
                    {
                        uninstallReport.UnregisterTaskbarError = UnRegTaskbarError;
                    }
                }

                LogMessage("Calling removeSupportFiles");
                // Support files are removed before the program folders. Each of these two steps
                // returns an error flag for the report.
                var suppFilesErr = removeSupportFiles();
                if (!isUpgrade && !legacyUninstall)
                {
                    uninstallReport.SupportFileRemoveError = suppFilesErr;
                }
                  
                LogMessage("Calling removeAppsDirs");
                var appDirErr = removeAppsDirs();
                if (!isUpgrade && !legacyUninstall)
                {
                    uninstallReport.ApplicationFileremoveError = appDirErr;
                }

                // send HPSA uninstall report to IIS
                if (!isUpgrade && !legacyUninstall && uninstallReport !=null && isUserOptedIn)
                {
                    // Sent only on a real uninstall by a user who opted in. The send happens
                    // before the installer product keys are cleaned and before the survey opens.
                    LogMessage("sending hpsa uninstall report to IIS");
                    uninstallReport.SendHPSAUninstallReport();
                }

                // clean up all the installshield registry entries related to HPSA.msi
                // required for HPSA installer when uninstall is triggered from control panel
                RegistryKey installerProductsKey = Registry.ClassesRoot.OpenSubKey(@"Installer\Products",true);
                // Scans every product registered with Windows Installer under
                // HKCR\Installer\Products. Those whose SourceList PackageName equals the product's
                // .msi name are deleted, and this scan also runs on upgrade.
                if(installerProductsKey != null)
                {
                    var productsKeys = installerProductsKey.GetSubKeyNames();
                    for(var i=0;i<productsKeys.Length;i++)
                    {
                        var productKey = productsKeys[i];
                        // A product key without a SourceList subkey yields null here and is
                        // skipped.
                        RegistryKey subKey = installerProductsKey.OpenSubKey(productKey).OpenSubKey("SourceList");
                        if (subKey != null && Convert.ToString(subKey.GetValue("PackageName")) == "HP Support Assistant.msi")
                        {
                            installerProductsKey.DeleteSubKeyTree(productKey);
                            InstallHPSA.DebugLog.LogDebugMessage("*************delete registry key: " + productKey, InstallHPSA.DebugLog.IndentType.None);
                        }
                    }
                }
                // open online html on regular uninstall and when network is available
                if (!isUpgrade && !silentModeOn && UninstallSettings.IsNetworkAvailable)
                {
                    // The survey opens only on a real uninstall, outside silent mode, when the
                    // network is reported available.
                    OpenSurveyPage(hpsaUpgradeFromReport, hpsaCountry);
                    LogMessage("open online html");
                }
                LogMessage("ExitCode=" + ExitCode);
                // Returns 0 unless removeHPSA set a different code.
                return ExitCode;

            }
            catch (Exception excep)
            {
                // Any unhandled failure ends the main removal at that point and returns 1.
                LogMessage("Exception in main: " + excep.Message + "\r\n" + excep.StackTrace);
                return 1;
            }
            finally
            {
                // Logging happens before the HPSAUninstall key is deleted below. Every LogMessage
                // call looks up the file name in that key and would otherwise create a new key and
                // a new log file.
                LogMessage("End session");
                LogMessage(dashesLine);
                // Test if SoftPaq download folder exists. 
                if (Directory.Exists(Environment.ExpandEnvironmentVariables("%SystemDrive%") + "\\system.sav\\logs"))
                {
                    // Copy the log to the SoftPaq download directory on the system partition. 
                    File.Copy(Path.GetTempPath() + UninstallLogFileName, Environment.ExpandEnvironmentVariables("%SystemDrive%") + "\\system.sav\\logs\\" + UninstallLogFileName, true);
                }
                // remove HPSA register
                RegistryKey reg = Registry.LocalMachine.CreateSubKey(@"Software\" + UninstallSettings.str64RegPath + "MellaDor");
                // Deleting the key ends this log session, and the next uninstaller run picks a new
                // timestamped file name.
                if (reg != null && reg.OpenSubKey("HPSAUninstall") != null)
                {
                    reg.DeleteSubKeyTree(@"HPSAUninstall");
                }
            }
        }

        /// <summary>
        /// open survey page
        /// </summary>
        /// <param name="hpsaVersion">hpsa version for the uninstalled hpsa version</param>
        /// <param name="countryCode">country code, mainly for multilingual version</param>
        private static void OpenSurveyPage(string hpsaVersion, string countryCode)
        {
            // Collects machine details and opens the uninstall survey URL with the default
            // handler. Any failure, including WMI or registry errors, is logged, and the page is
            // then not opened.
            try
            {
                var cpssServiceName = string.Empty;
                var language = UninstallTasks.getAslLanguage();
                



                var skuNumber = string.Empty;
                // The first two characters of the language give the lc parameter. A language
                // shorter than two characters throws, and the catch below then skips the page.
                var lang = language.Substring(0, 2);
                var uuid = string.Empty;
                var ssf = string.Empty;
                var osVersion = UninstallTasks.GetOSVersionToReport(); //IIS required os version match SIA(8.1.10)
                var platform = string.Empty;

                // The host name comes from the CPSS8 ServerName value when that is present and
                // non-empty, otherwise from the built-in default below.
                RegistryKey cpss8RegistryKey = Registry.LocalMachine.OpenSubKey("Software\\" + UninstallSettings.str64RegPath + "MellaDor\\CPSS8");
                if (cpss8RegistryKey != null)
                {
                    cpssServiceName = (string)cpss8RegistryKey.GetValue("ServerName", string.Empty);  //0-ATS Production Env or 1-ATS Stage or 2-IIS or 3-IIS_qat 
                }

                if (string.IsNullOrEmpty(cpssServiceName))
                {
                    cpssServiceName = @"feedback.survey.example";
                }


                // For each Win32_ComputerSystemProduct instance, the SKU is taken from SKUNumber.
                // When that is empty, it falls back to SystemSKU from root\wmi
                // MS_SystemInformation, and with several results the last one wins.
                ManagementObjectSearcher moSearcher = new
                   ManagementObjectSearcher("Select * from Win32_ComputerSystemProduct");
                foreach (ManagementObject wmi in moSearcher.Get())
                {
                 
                    if (wmi["SKUNumber"] != null && !string.IsNullOrEmpty(wmi["SKUNumber"].ToString()))
                    {
                        skuNumber = wmi["SKUNumber"].ToString();
                    }
                    else
                    {
                        string query = "Select * from MS_SystemInformation";
                        ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\wmi",query);
                        foreach (ManagementObject obj in searcher.Get())
                        {
                            skuNumber = obj["SystemSKU"].ToString();
                        }
                        searcher.Dispose();
                    }
                }

                moSearcher.Dispose();

                // Keeps only the part before the first '#' and then at most 10 characters. For
                // example, ABC12#XYZ becomes ABC12 and ABCDEFGHIJKL becomes ABCDEFGHIJ. A '#' at
                // index 0 stays because the test requires an index above 0.
                skuNumber = skuNumber.IndexOf('#') > 0 ? skuNumber.Substring(0, skuNumber.IndexOf('#')) : skuNumber;
                if (skuNumber.Length > 10) { skuNumber = skuNumber.Substring(0, 10); }

                var systemPropertyesRegKey = Registry.LocalMachine.OpenSubKey("Software\\" + UninstallSettings.str64RegPath + "MellaDor\\System Properties");
                if (systemPropertyesRegKey != null)
                {
                    // The (string) cast means a UUID stored as a non-string value throws, and the
                    // survey page is then not opened.
                    uuid = (string)systemPropertyesRegKey.GetValue("UUID", "");

                }

                var ssfRegKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + UninstallSettings.str64RegPath + @"MellaDor\HPSSF");
                if (ssfRegKey != null && ssfRegKey.GetValue("Version") != null)
                {
                    ssf = ssfRegKey.GetValue("Version").ToString();
                }

                var hpPlatformQuery = "Select SystemFamily from MS_SystemInformation";
                // Only the first SystemFamily result is used, and the loop breaks after it.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\wmi", hpPlatformQuery))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        // models with multiple models numbers for retail and commercial models eg. HP EliteBook 735 G5-Notebook PC. 735 G5 is getting added to the param
                        platform = (string)obj["SystemFamily"];
                        break;
                    }
                }

                // 20160512: fix issue of "platform" param too long to cause Opt Out Survey Page failure
                try
                {
                    var isHPMachine = (bool)InstallHPSA.DynamicInvoke.Invoke("HP.SupportFramework.Common",
                                   "HP.SupportFramework.Common.AppProperties.SupportAssistantCommon",
                                   "IsHPMachine",
                                   null,
                                   null,
                                   true,
                                   false);

                    if (isHPMachine)
                    {
                        // On a vendor machine the family is cut to its first 11 characters and
                        // then to its last 2. For example, ABCDEFGHIJKLMN becomes ABCDEFGHIJK and
                        // then JK. If the reflective check throws, the untrimmed family is sent.
                        platform = platform.Length > 11 ? platform.Substring(0, 11) : platform;
                        platform = platform.Substring(platform.Length - 2);
                    }
                    else
                    {
                        // Non-IXVEVO machines send an empty pl parameter.
                        platform = string.Empty;
                    }
                }
                catch (Exception ex)
                {
                    LogMessage("exception when trying to check if the current PC is HP machine: " + ex.Message);
                }


                //patch the lc param for opt out survey page, for multilingual version, we need to use full language name since lang will always be pt
                // the language name will use the following convention: language-country, that is the value of lc will be "zh-tw" for Chinese(Taiwan)
                if (!string.IsNullOrEmpty(lang) && lang.ToLowerInvariant() == "zh")
                {
                    // Chinese gets a script-based code: zh-CN becomes zh-hans, and zh-TW and zh-HK
                    // become zh-hant. Any other zh variant keeps plain zh.
                    switch(language.ToLowerInvariant())
                    {
                        case "zh-cn":
                            lang = "zh-hans";
                            break;
                        case "zh-tw":
                            lang = "zh-hant";
                            break;
                        case "zh-hk":
                            lang = "zh-hant";
                            break;
                    }
                }
               

                // Only the SKU is URL-encoded. The full language appears in the path, and the
                // possibly remapped short form is sent as lc.
                var htmlpage = string.Format("https://{0}/CustomerFeedback/{1}/UninstallSurvey.html?source=HPSAUninstall&pn={2}&cc={3}&lc={4}&uuid={5}&ssf={6}&hpsa={7}&os={8}&pl={9}", cpssServiceName, language, HttpUtility.UrlEncode(skuNumber), countryCode, lang, uuid, ssf, hpsaVersion, osVersion,platform);
                LogMessage("OpenSurveyPage: url: " + htmlpage);
                // Process.Start with an https URL hands it to the registered default browser.
                Process.Start(htmlpage);
            }
            catch (Exception ex)
            {
                LogMessage("OpenSurveyPage: error: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes the folder holding the cached installer package, found through InstallSource in
        /// the product's Windows uninstall entry. The whole folder is deleted, but only when the
        /// .msi file is present in it.
        /// </summary>
        private static void deleteCachedHPSAMsi()
        {
            try
            {
                var ProgramDataCachedMsiFolder = getCachedHPSAMsiInstallLocation();
                // make sure the programData folder is accessible
                UninstallTasks.AddFileSecurity(ProgramDataCachedMsiFolder);
                // The folder and file name are joined without a separator, so the InstallSource
                // value must end with a backslash for the file to be found.
                if (File.Exists(ProgramDataCachedMsiFolder + @"HP Support Assistant.msi"))
                {
                    FileSystemHelper.DeleteDirectory(ProgramDataCachedMsiFolder);
                    LogMessage("HPSA ProgramData MSI folder Deleted: " + ProgramDataCachedMsiFolder);
                }
                else
                {
                    LogMessage("HPSA MSI Not Found in ProgramData: " + ProgramDataCachedMsiFolder + "HP Support Assistant.msi");
                }


            }
            catch (Exception ex)
            {
                LogMessage("exception in deleteCachedHPSAMsi: " + ex.Message);
            }
        }


        /// <summary>
        /// Returns the InstallSource value of the uninstall entry named by
        /// InstalledHPSAProductGuid. It returns an empty string when the entry or value is missing
        /// or the read fails.
        /// </summary>
        private static string getCachedHPSAMsiInstallLocation()
        {
            var value = string.Empty;
            try
            {
                RegistryKey HPSAReg = Registry.LocalMachine.OpenSubKey("Software\\" + UninstallSettings.str64RegPath + @"Microsoft\Windows\CurrentVersion\Uninstall\" + InstalledHPSAProductGuid);
                if (HPSAReg != null)
                {
                    return HPSAReg.GetValue("InstallSource", "").ToString();
                }
            }
            catch (Exception ex)
            {
                LogMessage("exception in getCachedHPSAMsiInstallLocation: " + ex.Message);
            }
            return value;
        }

        /// <summary>
        /// Returns the Product value of the main key only when it is non-empty and isValidGuid
        /// accepts it. Every other case, including a read error or a non-string value, gives an
        /// empty string.
        /// </summary>
        private static string InstalledHPSAProductGuid
        {
            get
            {
                try
                {

                    string HPSAProductGUID = string.Empty;
                    RegistryKey HPSAProductRegKey = Registry.LocalMachine.OpenSubKey("Software\\" + UninstallSettings.str64RegPath + "MellaDor\\HPActiveSupport");
                    if (HPSAProductRegKey != null)
                    {
                        HPSAProductGUID = (string)HPSAProductRegKey.GetValue("Product", "");

                        if (!string.IsNullOrEmpty(HPSAProductGUID) && UninstallSettings.isValidGuid(HPSAProductGUID))
                        {
                            return HPSAProductGUID;
                        }

                    }
                    return "";
                }
                catch (Exception excep)
                {
                    LogMessage("exception trying to get ProductGuid: " + excep.Message);
                    return "";
                }
            }

        }

        /// <summary>
        /// get cip value from the legacy cip.ini or cement.ini file
        /// </summary>
        /// <returns>the CIP optin value, 0 or 1</returns>
        internal static string getlegacyCIPValue()
        {
            // Looks first for CIP.ini in ProgramData, reading it and then deleting it. Otherwise
            // it finds the ini path in the SDPApp key's CeeIniFile value and checks the text for
            // Track=1 or Track=0; Track=1 is checked first, so a file containing both gives "1".
            var CIPValue = "";
            try
            { 
                var cipFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MellaDor\\HP Ceement" + "\\CIP.ini";
                if (File.Exists(cipFilePath))
                {
                    CIPValue = File.ReadAllText(cipFilePath, Encoding.UTF8);
                    // The file is deleted as soon as it is read, so a second call falls through to
                    // the ini lookup.
                    File.Delete(cipFilePath);
                }
                else // if cip.ini file is not available, check value from cement.ini file
                {
                    var cementPath = "";
                    LogMessage(string.Format("CIP.ini file is not available at {0}, checking if the ceement.ini is available", cipFilePath));
                    RegistryKey SDPAppRegKey = Registry.LocalMachine.OpenSubKey("Software\\" + UninstallSettings.str64RegPath + "MellaDor\\SDPApp");
                    if (SDPAppRegKey != null && !string.IsNullOrEmpty(SDPAppRegKey.GetValue("CeeIniFile", "").ToString()))
                    {
                        // get the cee ini file path from the registry
                        cementPath = (string)SDPAppRegKey.GetValue("CeeIniFile");
                        LogMessage("the ceement.ini file path is: " + cementPath);
                    }
                    else
                    {
                        LogMessage("couldn't find the ceement.ini file path");
                    }


                    // first need to replace the %programdata% with real value
                    if (!string.IsNullOrEmpty(cementPath) && cementPath.ToLower().Contains("%programdata%"))
                    {
                        // The whole path is lower-cased so that %ProgramData% in any letter case
                        // matches the lower-case pattern. Windows file paths ignore case, so the
                        // lower-cased path still resolves.
                        LogMessage("replacing the %programdata% with real value");
                        cementPath = cementPath.ToLower().Replace("%programdata%", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                    }

                    if (!string.IsNullOrEmpty(cementPath))
                    {
                        LogMessage("trying to add permission for ceement.ini");
                        // Access is granted on the containing folder and then on the file before
                        // it is read.
                        UninstallTasks.AddFileSecurity(Path.GetDirectoryName(cementPath));
                        // trying to update the file permission
                        UninstallTasks.AddFileSecurity(cementPath);
                    }
                    if (File.Exists(cementPath))
                    {
                        string currContent = File.ReadAllText(cementPath);
                        if (currContent.IndexOf("Track=1") != -1)
                            CIPValue = "1";
                        else if (currContent.IndexOf("Track=0") != -1)
                        {
                            CIPValue = "0";
                        }
                    }
                }


                // double check to make sure the CIPValue is either 0 or 1, default to 0.
                if (!string.IsNullOrEmpty(CIPValue) && CIPValue !="1")
                {
                    // Normalises the result to "1", "0" or empty. A CIP.ini holding 1 gives "1",
                    // one holding 2 or yes gives "0", and no source at all leaves the value empty.
                    CIPValue = "0";
                }
    
            }
            catch (Exception ex)
            {
                LogMessage("exception in getlegacyCIPValue: " + ex.Message);
            }

            return CIPValue;
        }

        /// <summary>
        /// Deletes the staged updater and its config. It then writes and starts a hidden batch file
        /// that deletes this executable after it exits, because a running program cannot delete its
        /// own image.
        /// </summary>
        private static void removeUninstaller()
        {
            try
            {
                var hpHelpUpdaterFileName = uninstallTempDir + "\\HPHelpUpdater.exe";
                var configFileName = uninstallTempDir + "\\HPHelpUpdater.exe.config";

                LogMessage("hpHelpUpdaterFileName: " + hpHelpUpdaterFileName);
                LogMessage("configFileName: " + configFileName);
                if (File.Exists(hpHelpUpdaterFileName))
                {
                    LogMessage("try to delete hpHelpUpdaterFileName");
                    // Normal attributes clear read-only, so File.Delete does not fail on a
                    // read-only file.
                    File.SetAttributes(hpHelpUpdaterFileName, FileAttributes.Normal);
                    File.Delete(hpHelpUpdaterFileName);
                    LogMessage("deleted hpHelpUpdaterFileName");
                }

                if (File.Exists(configFileName))
                {
                    LogMessage("try to delete configFileName");
                    File.SetAttributes(configFileName, FileAttributes.Normal);
                    File.Delete(configFileName);
                    LogMessage("deleted configFileName");
                }

            }
            catch (Exception ex)
            {
                LogMessage("Exception: " + ex.Message);
            }


            // Batch has no sleep command, so two pings of this machine, sent a second apart,
            // serve as the pause between delete attempts.
            string PingString = @"ping 127.0.0.1 -n 2" + "\r\n";

            // GetTempFileName creates an empty .tmp file. That file is deleted and .bat is
            // appended to its name, so the script gets a unique name in the temp folder.
            string batchFile = Path.GetTempFileName();
            if (File.Exists(batchFile))
            {
                try { 
                    File.Delete(batchFile);
                }
                catch (Exception)
                {

                }
            }

            // add .bat suffix
            batchFile = batchFile + ".bat";
            LogMessage("batchFile: " + batchFile);


            // %1 is the quoted executable path. Each pass waits about a second, then deletes %1
            // while it exists and loops. Once %1 is gone the script deletes itself through %0;
            // after 60 passes it ends through :eof instead, which skips that self-delete.
            string batchContents = "@echo off\r\n" +
                "set /a waitCount=0\r\n" +
                "Echo del %1\r\n" +
                ":Reattempt\r\n" +
                "set /a waitCount+=1\r\n" +
                "if %waitCount% gtr 60 goto :eof\r\n" +
                PingString +
                "If EXIST %1 (\r\n" +
                "del /q %1\r\n" +
                "GOTO Reattempt\r\n" +
                ")\r\n" +
                "del %0\r\n";

            LogMessage("batch file content: " + batchContents);

            File.WriteAllText(batchFile, batchContents);

            // The path is quoted so that a folder name containing spaces reaches the script as a
            // single %1 argument.
            var batchStartArgs = "\"" + Assembly.GetExecutingAssembly().Location + "\"";
            LogMessage("batch start args: " + batchStartArgs);

            // Start batch file
            Process.Start(new ProcessStartInfo(batchFile)
            {
                Arguments = batchStartArgs,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            LogMessage("started batch file.");
        }

        /// <summary>
        /// Removes the installer product found by getProductGuid and keeps the returned code as
        /// Main's exit code.
        /// </summary>
        private static void removeHPSA()
        {
            ExitCode = UninstallTasks.remProduct(UninstallTasks.getProductGuid());
        }

        /// <summary>
        /// Stops the service with net stop, then removes it: the framework service with sc delete,
        /// and the health-check service with installutil /u from the .NET 2.0 folder. Every failure
        /// is logged, and none is passed on.
        /// </summary>
        private static void remService(string serviceName)
        {
            try
            {
                // stop service
                Process p = new Process();
                ProcessStartInfo oInfo = new ProcessStartInfo();
                oInfo.FileName = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\net.exe";
                oInfo.Arguments = "stop \"" + serviceName + "\"";
                oInfo.WindowStyle = ProcessWindowStyle.Hidden;
                oInfo.CreateNoWindow = true;
                p.StartInfo = oInfo;
                LogMessage("remService: " + serviceName + ", stopping with command: " + oInfo.FileName + " " + oInfo.Arguments);
                p.Start();
                // WaitForExit without a timeout blocks until net.exe returns. Its exit code is
                // only logged, so removal is attempted even when the stop failed.
                p.WaitForExit();
                LogMessage("remService: exit code: " + p.ExitCode);
                // uninstall service
                string fxpath = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\Microsoft.NET\\Framework\\v2.0.50727";
                Process pInstall = new Process();
                ProcessStartInfo oInstall = new ProcessStartInfo();
                oInstall.FileName = fxpath + "\\installutil.exe";
                // installutil.exe is the default program, and only the framework service switches
                // it to sc.exe.
                switch (serviceName)
                {
                    case "HP Support Assistant Service":
                        oInstall.FileName = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\sc.exe";
                        oInstall.Arguments = "delete \"HP Support Assistant Service\"";
                        break;
                    case "HP Health Check Service":
                        oInstall.Arguments = "/u \"" + UninstallSettings.getHCAppPath() + "hphc_service.exe\"";
                        break;
                }
                oInstall.WindowStyle = ProcessWindowStyle.Hidden;
                oInstall.CreateNoWindow = true;
                pInstall.StartInfo = oInstall;
                LogMessage("remService: " + serviceName + ", removing with: " + oInstall.FileName + " " + oInstall.Arguments);
                pInstall.Start();
                pInstall.WaitForExit();
                LogMessage("remService: exit code: " + pInstall.ExitCode);
            }
            catch (Exception e)
            {
                LogMessage("Exception uninstalling " + serviceName + ": " + e.Message);
            }
        }

        /// <summary>
        /// Returns true when any machine key, or any per-user subkey or value, could not be
        /// deleted. It removes three machine keys, then empties Software\MellaDor\HPSF in the
        /// .DEFAULT and S-1-5-21 user hives. Finally it deletes the HPSF key itself unless this is
        /// an upgrade or preferences are kept.
        /// </summary>
        private static Boolean deleteRegKeys()
        {
            bool bError = false;
            try
            {
                List<string> regkeys = new List<string>();
                // hpsa    
                regkeys.Add("Software\\" + UninstallSettings.str64RegPath + "MellaDor\\HPActiveSupport");
                // hpsfupdater
                regkeys.Add("Software\\" + UninstallSettings.str64RegPath + "MellaDor\\HPSFUpdater");
                // cpss
                regkeys.Add("Software\\" + UninstallSettings.str64RegPath + "MellaDor\\CPSS");

                foreach (string regkey in regkeys)
                {
                    if (!string.IsNullOrEmpty(regkey))
                    {
                        try
                        {
                            LogMessage("trying to access the registry key : " + regkey);
                            // A key that cannot be opened for writing is treated as absent and
                            // skipped without setting the error flag.
                            if (Registry.LocalMachine.OpenSubKey(regkey, true) != null)
                            {
                                LogMessage("trying to delete the subkeytree under key : " + regkey);
                                Registry.LocalMachine.DeleteSubKeyTree(regkey);
                            }
                        }
                        catch (Exception excep)
                        {
                            LogMessage("Exception when trying to delete registry key under HKLM: " + excep.Message);
                            bError = true;
                        }
                    }
                }

                // remove HPSA registry keys in  HKCU user
                string[] userKeys = Registry.Users.GetSubKeyNames();
                foreach (string key in userKeys)
                {
                    // Only the .DEFAULT hive and per-user hives whose SID starts with S-1-5-21 are
                    // cleaned; the matching "_Classes" hives are skipped because they hold no
                    // Software\MellaDor\HPSF branch.
                    if (string.Compare(key, ".DEFAULT", true) == 0 || (key.StartsWith("S-1-5-21") && !key.EndsWith("_Classes")))
                    {
                        LogMessage("trying to access key to: " + key + @"\Software\MellaDor\HPSF");
                        RegistryKey UserKey = Registry.Users.OpenSubKey(key + @"\Software\MellaDor\HPSF", true);
                        if (UserKey != null)
                        {
                            string[] userSubKeyNames = UserKey.GetSubKeyNames();
                            foreach (string userkeyname in userSubKeyNames)
                            {
                                try
                                {
                                    // For example, with keepPreferences true and subkeys Warranty
                                    // and Settings, Settings is deleted and Warranty stays. The
                                    // name comparison ignores case.
                                    if (userkeyname.ToLower() == "warranty" && keepPreferences)
                                    {
                                        LogMessage("we need to keep the warranty key in HKCU if user wants to keep preferences");
                                        continue;
                                    }

                                    LogMessage("Deleting subkey " + userkeyname + " for user key " + key);
                                    UserKey.DeleteSubKeyTree(userkeyname);
                                }
                                catch (Exception excep)
                                {
                                    LogMessage("Exception when trying to delete registry key under current user: " + excep.Message);
                                    bError = true;
                                }
                            }

                            // Deleting the values
                            string[] userValueNames = UserKey.GetValueNames();
                            // All values directly on the HPSF key are removed, even when the
                            // warranty subkey is kept.
                            foreach (string userKeyValue in userValueNames)
                            {
                                try
                                {
                                    LogMessage("Deleting " + userKeyValue + " for user key " + key);
                                    UserKey.DeleteValue(userKeyValue, false);
                                }
                                catch (Exception excep)
                                {
                                    LogMessage("Exception when trying to delete user's registry key: " + excep.Message);
                                    bError = true;
                                }
                            }
                        }
                    }
                }

                // Delete the hpsa key under HKEY_USERS, unless the warranty key is kept above
                if (!isUpgrade && !keepPreferences)
                {
                    // This pass visits every hive, including the _Classes ones, and deletes the
                    // HPSF key tree that the loop above emptied. Failures here are only logged and
                    // do not set the error flag.
                    RegistryKey UsersKey = Registry.Users;
                    if (UsersKey != null)
                    {
                        string[] subKeyCounts = UsersKey.GetSubKeyNames();
                        LogMessage("subkey count in HKEY_USERS is " + subKeyCounts.Length);
                        for (int i = 0; i < subKeyCounts.Length; i++)
                        {
                            try
                            {
                                LogMessage("Try to open subkey " + subKeyCounts[i] + @"\Software\MellaDor\HPSF");
                                //check if subkey contain \Software\MellaDor\HPSF
                                RegistryKey HPSFKey = UsersKey.OpenSubKey(subKeyCounts[i] + @"\Software\MellaDor\HPSF", true);
                                if (HPSFKey != null)
                                {
                                    // delete HPSF key.
                                    UsersKey.DeleteSubKeyTree(subKeyCounts[i] + @"\Software\MellaDor\HPSF");
                                }
                            }
                            catch (Exception e)
                            {
                                LogMessage("Exception happned when try to delete Registy key, error is " + e.Message);
                            }
                        }
                    }
                }
               


            }
            catch (Exception ex)
            {
                LogMessage("Exception in deleteRegKeys: " + ex.Message);
                LogMessage("StackTrace: " + ex.StackTrace);
                bError = true;
            }

            return bError;
        }

        /// <summary>
        /// When a product code is given, deletes its entry under the installer
        /// uninstall-information key and its folder under Program Files, then deletes the cached
        /// .msi folder. DeleteSubKey removes only a key without subkeys; if it throws, the shared
        /// catch skips the remaining steps.
        /// </summary>
        private static void remInstallShieldMess(string strProductCode)
        {
            try
            {
                if (!string.IsNullOrEmpty(strProductCode))
                {
                    if (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + UninstallSettings.str64RegPath + @"Microsoft\Windows\CurrentVersion\Uninstall\InstallShield Uninstall Information\" + strProductCode) != null)
                    {
                        RegistryKey HKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + UninstallSettings.str64RegPath + @"Microsoft\Windows\CurrentVersion\Uninstall\InstallShield Uninstall Information", true);
                        if (HKey != null)
                        {
                            HKey.DeleteSubKey(strProductCode);
                        }
                    }

                    // The product's installation-information folder is deleted recursively,
                    // together with everything in it.
                    var installShieldPath = UninstallSettings.progFilesPath;
                    installShieldPath = installShieldPath + @"\Installshield Installation Information\" + strProductCode;

                    if (System.IO.Directory.Exists(installShieldPath))
                    {
                        System.IO.Directory.Delete(installShieldPath, true);
                    }
                }


                // Delete cached msi
                deleteCachedHPSAMsi();

            }
            catch (Exception excep)
            {
                LogMessage("Exception in remInstallShieldMess: " + excep.Message);
                //Nothing, we don't want to stop on errors
            }
        }

        /// <summary>
        /// Collects folders to delete in servicedata, varying them with isUpgrade and
        /// RemoveSystemTray, and deletes each one that exists after granting admin access.
        /// ProgramData framework data is removed whole unless the HPSATest key asks to keep Logs or
        /// Debug. Returns true only when an exception reaches the outer catch, since the two inner
        /// blocks log their own errors.
        /// </summary>
        private static Boolean removeSupportFiles()
        {
            Boolean bError = false;
            try
            {
                string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string userAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Removes only the matching files from these folders. The folders themselves are
                // removed later by removeAppsDirs.
                FileSystemHelper.DeleteFilesWithPattern(UninstallSettings.progFilesPath + @"\MellaDor\HP System Information", "*.xml");
                FileSystemHelper.DeleteFilesWithPattern(UninstallSettings.progFilesPath + @"\MellaDor\HP Active Support\HPDOM", "*.xml");
                FileSystemHelper.DeleteFilesWithPattern(UninstallSettings.progFilesPath + @"\MellaDor\HP Support Framework\HPDOM", "*.xml");
               FileSystemHelper.DeleteFilesWithPattern(UninstallSettings.progFilesPath + @"\MellaDor\HP Health Check\ActiveCheck\\resources", "*");
               FileSystemHelper.DeleteFilesWithPattern(UninstallSettings.progFilesPath + @"\MellaDor\HP Health Check\ActiveCheck", "runAssetAgent.wsf");
               FileSystemHelper.DeleteFilesWithPattern(UninstallSettings.progFilesPath + @"\MellaDor\HP Health Check\HPAsset", "SIAssetExt.exe");
                List<string> servicedata = new List<string>();
                servicedata.Add(UninstallSettings.progFilesPath + @"\MellaDor\HP Active Support");
                servicedata.Add(commonAppData + @"\MellaDor\HP Active Support");
                servicedata.Add(commonAppData + @"\MellaDor\HP Active Health");
                // On a real uninstall the per-user Reg folder is queued. On an upgrade only the
                // messenger folder under the ProgramData resources is queued.
                if (!isUpgrade)
                {
                    servicedata.Add(userAppData + @"\MellaDor\HP Support Framework\Reg");
                }
                else
                {
                    servicedata.Add(commonAppData + @"\MellaDor\HP Support Framework\Resources\HPSFMessenger");
                }

                if (RemoveSystemTray)
                {
                    servicedata.Add(userAppData + @"\MellaDor\HP Support Framework\Resources");
                }
                servicedata.Add(UninstallSettings.progFilesPath + @"\MellaDor\HP Health Check\guid");
                servicedata.Add(@"C:\Users\Default\AppData\Roaming\HPActiveHealth");
                // Remove logs
                try
                {
                    LogMessage("Check isupgrad before delete app data, isUpgrade is " + isUpgrade.ToString());
                    // On a real uninstall, every profile's local framework folder is queued for
                    // deletion. After a successful /KeepPreferences run these folders were already
                    // moved to Backup folders, which are not queued.
                    if (!isUpgrade)
                    {
                        var userFolderPath = Environment.ExpandEnvironmentVariables("%SystemDrive%") + "\\users";
                        if (Directory.Exists(userFolderPath))
                        {
                            string[] directories = Directory.GetDirectories(userFolderPath);
                            foreach (string subDir in directories)
                            {
                                string targetFolder = Path.Combine(subDir, @"AppData\Local\MellaDor\HP Support Framework");
                                if (Directory.Exists(targetFolder))
                                {
                                    servicedata.Add(targetFolder);
                                    LogMessage(string.Format("Add folder {0} to remove list.", targetFolder));
                                }
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    LogMessage("Exception: error is " + ex.Message);

                }


                // Remove system level Logs
                try
                {
                    if (!isUpgrade)
                    {
                        // keep latest logs if requested
                        bool KeepDebugFolder = false, KeepLogsFolder = false;
                        // HPSATest settings can keep Logs (SendLog = "1") or Debug (Debug =
                        // "true") in ProgramData\...\IXVEVO Support Framework. When neither is
                        // set, the whole folder is queued for removal.
                        RegistryKey HPSATestRegKey = Registry.LocalMachine.OpenSubKey(@"Software\" + UninstallSettings.str64RegPath + @"MellaDor\HPSATest");
                        using (HPSATestRegKey)
                        {
                            // A SendLog value of "1" keeps Logs, and a Debug value of "true" in
                            // any case keeps Debug. The (string) casts throw on a non-string
                            // value, and the catch below then skips all log handling.
                            if (HPSATestRegKey != null && (string)HPSATestRegKey.GetValue("SendLog", "0") == "1")
                            {
                                KeepLogsFolder = true;
                            }
                            if (HPSATestRegKey != null && ((string)HPSATestRegKey.GetValue("Debug", "false")).ToLowerInvariant() == "true")
                            {
                                KeepDebugFolder = true;
                            }
                        }
                        
                        // For example, with SendLog "1" and Debug unset, Debug and the other
                        // subfolders are deleted and Logs keeps only its Send subfolder. Loose
                        // files are deleted, and the framework folder survives because Logs is
                        // still inside it.
                        if (!KeepDebugFolder && !KeepLogsFolder)
                        {
                            servicedata.Add(commonAppData + @"\MellaDor\HP Support Framework");
                        }
                        else
                        {
                            var logFolderDirectory = commonAppData + "\\MellaDor\\HP Support Framework";
                            if (Directory.Exists(logFolderDirectory))
                            {
                                var directories = Directory.GetDirectories(logFolderDirectory);
                                foreach (var dir in directories)
                                {
                                    if (KeepDebugFolder && dir.ToLowerInvariant() == (logFolderDirectory + "\\Debug").ToLowerInvariant())
                                    {
                                        continue;
                                    }
                                    else if (KeepLogsFolder && dir.ToLowerInvariant() == (logFolderDirectory + "\\Logs").ToLowerInvariant())
                                    {
                                        // remove all directories and files in logs folder except the Send folder
                                        var logsSubFolders = Directory.GetDirectories(logFolderDirectory + "\\Logs");
                                        foreach (var logsSubFolder in logsSubFolders)
                                        {
                                            if (logsSubFolder.ToLowerInvariant() == (logFolderDirectory + "\\Logs\\Send").ToLowerInvariant())
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                UninstallTasks.GrantAdminAccessToFolderRecursively(logsSubFolder);
                                                FileSystemHelper.DeleteDirectory(logsSubFolder);
                                            }
                                        }
                                        // remove all files in logs folder
                                        var logsFiles = Directory.GetFiles(logFolderDirectory + "\\Logs");
                                        foreach (var logsFile in logsFiles)
                                        {
                                            LogMessage("Delete file: " + logsFile);
                                            UninstallTasks.AddFileSecurity(logsFile);
                                            File.SetAttributes(logsFile, FileAttributes.Normal);
                                            File.Delete(logsFile);
                                        }
                                    }
                                    else
                                    {
                                        LogMessage("Delete folder: " + dir);
                                        UninstallTasks.GrantAdminAccessToFolderRecursively(dir);
                                        FileSystemHelper.DeleteDirectory(dir);
                                    }
                                }

                                // the folder may contain crashlogs and status.xml, delete the remaining files
                                var logsFilesAfterDelete = Directory.GetFiles(logFolderDirectory);
                                foreach (var logsFile in logsFilesAfterDelete)
                                {
                                    LogMessage("Delete file: " + logsFile);
                                    UninstallTasks.AddFileSecurity(logsFile);
                                    File.SetAttributes(logsFile, FileAttributes.Normal);
                                    File.Delete(logsFile);
                                }

                                // delete the folder if it is empty
                                if (Directory.GetFiles(logFolderDirectory).Count() == 0 && Directory.GetDirectories(logFolderDirectory).Count() == 0)
                                {
                                    // The framework folder itself is removed only when nothing is
                                    // left in it, including any kept Logs or Debug folder.
                                    UninstallTasks.GrantAdminAccessToFolderRecursively(logFolderDirectory);
                                    FileSystemHelper.DeleteDirectory(logFolderDirectory);
                                }
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    LogMessage("Exception: error is " + ex.Message);

                }

                // Folders that do not exist are skipped. Admin access is granted recursively
                // before each delete.
                foreach (string service in servicedata)
                {
                    if (Directory.Exists(service))
                    {
                        UninstallTasks.GrantAdminAccessToFolderRecursively(service);
                        FileSystemHelper.DeleteDirectory(service);
                    }
                }


                // remove HealthCheckAC.xml from System Temp (c:\windows\temp) folder 
                var healthCheckAcXml = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\Temp\\HealthCheckAC.xml";
                // HealthCheckAC.xml in the Windows temp folder is deleted after access and normal
                // attributes are set on it.
                if (File.Exists(healthCheckAcXml))
                {
                    LogMessage("the HealthCheckAC.xml file exists in system temp folder, removing it");
                    UninstallTasks.AddFileSecurity(healthCheckAcXml);
                    File.SetAttributes(healthCheckAcXml, FileAttributes.Normal);
                    File.Delete(healthCheckAcXml);
                }
                    
                
            }
            catch (Exception ex)
            {
                LogMessage("exception in removeSupportFiles: " + ex.Message);
                bError = true;
            }

            return bError;
        }

        /// <summary>
        /// Deletes four product folders under Program Files\MellaDor, plus the framework folder
        /// except on upgrade. On upgrade it either deletes the framework's Resources folder or,
        /// when the tray is kept, keeps only its messenger subfolder. Returns true when the outer
        /// catch is reached.
        /// </summary>
        private static Boolean removeAppsDirs()
        {
            Boolean bError = false;
            try
            {
                List<String> removeDirPath = new List<String>();
                // hphc
                removeDirPath.Add(UninstallSettings.progFilesPath + "\\MellaDor\\HP Health Check");
                // hpsa          
                removeDirPath.Add(UninstallSettings.progFilesPath + "\\MellaDor\\HP Active Support");
                // hpsysinfo-winutil
                removeDirPath.Add(UninstallSettings.progFilesPath + "\\MellaDor\\HP System Information");
                //hpbc
                removeDirPath.Add(UninstallSettings.progFilesPath + "\\MellaDor\\HP Battery Check");
                // IXVEVO Support Framework under Program Files is kept on an upgrade so that the
                // system tray component can be kept below.
                if (!isUpgrade)
                {    // hpsf
                    removeDirPath.Add(UninstallSettings.progFilesPath + "\\MellaDor\\HP Support Framework");
                }

                foreach (string adir in removeDirPath)
                {
                    if (adir != null)
                    {
                        UninstallTasks.GrantAdminAccessToFolderRecursively(adir);
                        FileSystemHelper.DeleteDirectory(adir);
                    }
                }

                // keep the system tray on upgrade if requested
                if (isUpgrade)
                {
                    if (RemoveSystemTray)
                    {
                        FileSystemHelper.DeleteDirectory(UninstallSettings.progFilesPath + "\\MellaDor\\HP Support Framework\\Resources");

                    }
                    else // keep the system tray
                    {
                        try
                        {
                            if (Directory.Exists(UninstallSettings.progFilesPath + "\\MellaDor\\HP Support Framework\\Resources\\HPSFMessenger"))
                            {
                                // if the hpsa is upgrading, we first need to copy the Resources folder one by one
                                // copy the HPSF Taskbar app to the new location: program Files/HP/HP Support Assistant
                                LogMessage("hpsa upgrade and the taskbar version is the same, first copy the folder to HP Support Framework");
                                // The messenger folder is copied out of Resources first, because
                                // the next step deletes the whole Resources folder.
                                FileSystemHelper.CopyDirectory(UninstallSettings.progFilesPath + "\\MellaDor\\HP Support Framework\\Resources\\HPSFMessenger", UninstallSettings.progFilesPath + "\\MellaDor\\HP Support Framework\\HPSFMessenger", true);
                                // delete the Resources folder
                                LogMessage("Delete the whole Resources folder");
                                FileSystemHelper.DeleteDirectory(UninstallSettings.progFilesPath + "\\MellaDor\\HP Support Framework\\Resources");
                                // re-create the resources folder
                                if (!Directory.Exists(UninstallSettings.progFilesPath + "\\MellaDor\\HP Support Framework\\Resources"))
                                {
                                    // Resources is created again only when it is missing after the
                                    // delete.
                                    LogMessage("create the new Resources folder after removing the old one");
                                    Directory.CreateDirectory(UninstallSettings.progFilesPath + "\\MellaDor\\HP Support Framework\\Resources");
                                }
                                // copy back and delete the copy
                                LogMessage("finally copy the folder HPSFMessenger from HP Support Framework into Resources and delete the copy");
                                FileSystemHelper.CopyDirectory(UninstallSettings.progFilesPath + "\\MellaDor\\HP Support Framework\\HPSFMessenger", UninstallSettings.progFilesPath + "\\MellaDor\\HP Support Framework\\Resources\\HPSFMessenger", true);
                                // The temporary copy next to Resources is deleted once the
                                // messenger folder is back in place.
                                FileSystemHelper.DeleteDirectory(UninstallSettings.progFilesPath + "\\MellaDor\\HP Support Framework\\HPSFMessenger");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogMessage("exception trying to keep the HPSFMessenger folder: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage("exception in removeAppsDirs: " + ex.Message);
                bError = true;
            }

            return bError;
        }

        /// <summary>
        /// Finds the service by exact, case-sensitive ServiceName, asks it to stop unless it is
        /// already stopped, and waits up to 10 seconds. A missing service, a failed Stop or a
        /// timeout is logged and never thrown.
        /// </summary>
        private static void stopService(string serviceName)
        {
            try
            {
                LogMessage("trying to stop service: " + serviceName);
                ServiceController service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName);

                if (service != null)
                {
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        try
                        {
                            service.Stop();
                        }
                        catch (Exception e)
                        {
                            LogMessage("exception trying to stop service: " + e.Message);
                        }

                        try
                        {
                            // The wait runs even after a failed Stop call, so a service that
                            // refuses to stop costs the full 10 seconds.
                            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                        }
                        catch (Exception e)
                        {
                            LogMessage(string.Format("timeout exception trying to wait for service to stop: {0}, service name: {1} ",e.Message,serviceName));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage("Exception in stopService: " + ex.Message);
                //Nothing, we don't want to stop on errors
            }
        }

        /// <summary>
        /// Works on two task folders. In the product folder it rewrites the updater task to run
        /// HPSSFUpdater.exe /f, and stops and deletes the other tasks apart from listed exceptions.
        /// In the health folder it deletes only the scan task. Returns true when updating the
        /// updater task fails or an exception reaches the outer catch.
        /// </summary>
        private static bool removeWindowsTask()
        {
            bool bError = false;
            try
            {

                bool bOptinTest = false;

                TaskSchedulerClass scheduler = new TaskSchedulerClass();
                if (!scheduler.Connected)
                {
                    // Connect with all arguments null connects to the local machine as the current
                    // user.
                    scheduler.Connect(null, null, null, null);
                }
                ITaskFolder hpFolder = null;
                // GetFolder throws when the folder does not exist. The empty catch leaves hpFolder
                // null, and the block below is then skipped.
                try
                {
                    hpFolder = scheduler.GetFolder(@"\MellaDor\HP Support Assistant");

                }
                catch (Exception)
                {

                }
                if (hpFolder != null && hpFolder.GetTasks(0) != null && hpFolder.GetTasks(0).Count > 0)
                {
                    foreach (IRegisteredTask regTask in hpFolder.GetTasks(0))
                    {
                        if (regTask.Name == "HP Support Solutions Framework Updater")
                        {
                            try
                            {
                                //set the task with /f parameter for the updater to remove
                                ITaskDefinition taskdefinition = regTask.Definition;
                                // The task action collection is 1-based, so index 1 is the first
                                // action. The task is rewritten only when that action's arguments
                                // are not already /f.
                                if (((IExecAction)(taskdefinition.Actions[1])).Arguments != "/f")
                                {
                                    taskdefinition.Actions.Clear();
                                    IExecAction action = (IExecAction)taskdefinition.Actions.Create(TaskActionType.Execute);
                                    action.Id = "Action";
                                    // A missing HPSSF key or Path value throws here. The catch
                                    // below logs it and sets the error flag.
                                    string SystemDeployerPath = Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + UninstallSettings.str64RegPath + "MellaDor\\HPSSF").GetValue("Path").ToString();
                                    string modulePath = SystemDeployerPath + "Modules\\HPSSFUpdater.exe";
                                    LogMessage("updating Framework updater task to /f, the updater path is: " + modulePath);
                                    action.Path = modulePath;
                                    action.Arguments = "/f";
                                    action.WorkingDirectory = SystemDeployerPath + "Modules";
                                    // The Builtin Administrators SID is translated to its local
                                    // account name. The task is registered with Group logon for
                                    // that account, with no password.
                                    var userSidForBuiltInAdminGroup = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(NTAccount)).Value;
                                    hpFolder.RegisterTaskDefinition("HP Support Solutions Framework Updater",
                                    taskdefinition,
                                    (int)TaskCreation.CREATE_OR_UPDATE,
                                    userSidForBuiltInAdminGroup,
                                    null,
                                    TaskLogonType.Group,
                                    "");
                                }
                            }
                            catch (Exception ex)
                            {
                                LogMessage("exception updating the Framework Updater task: " + ex.Message);
                                bError = true;
                            }
                        }
                        else
                        {
                            bool bTask = true;
                            regTask.Stop(0);

                            // Only keep the Warranty Checking tasks if the users opted in to keep preferences.
                            if ((keepPreferences || isUpgrade) && regTask.Name.StartsWith("WarrantyChecker"))
                            {
                                // WarrantyChecker tasks are kept when preferences are kept or
                                // during an upgrade, but they have still been stopped above.
                                LogMessage(string.Format("skipping removal of task {0} for upgrade", regTask.Name));
                                bTask = false;
                            }
                            else if (regTask.Name == "HP Support Solutions Framework Report")
                            {
                                // always skip task :HP Support Solutions Framework Report
                                LogMessage(string.Format("skipping removal of task {0}",regTask.Name));
                                bTask = false;
                            }
                            else if (regTask.Name == "Opt-in For HP Support Assistant Quick Start")
                            {
                                // bOptinTest records that the opt-in task existed. The task is
                                // deleted on a real uninstall and kept on an upgrade.
                                bOptinTest = true;
                                // for the upgrade case, we need to create the Opt-In task again with new content.
                                bTask = !isUpgrade;
                            }

                            // try to delete the task
                            try
                            {
                                if (bTask)
                                {
                                    LogMessage("removing the task: " + regTask.Name);
                                    hpFolder.DeleteTask(regTask.Name, 0);
                                }
                            }
                            catch (Exception e)
                            {
                                LogMessage(String.Format("exception when trying to delete the task: {0}, the exception is: {1}", regTask.Name, e.Message));
                            }
                        }



                    }
                    Marshal.ReleaseComObject(hpFolder);
                    //write the registry to indicate whether this is the first optin task in the machine or not
                    try
                    {
                        // OptinTaskCompleted is written as True when no opt-in task was found and
                        // False when one was. It is written only when this folder held tasks and
                        // preferences are kept or this is an upgrade.
                        if (keepPreferences || isUpgrade)
                        {
                            RegistryKey HKLM_HPSA_Save_RegKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\" + UninstallSettings.str64RegPath + @"MellaDor\HPActiveSupportSave\HPSF");
                            if (HKLM_HPSA_Save_RegKey != null)
                            {
                                LogMessage("setting the value OptinTaskCompleted to " +(!bOptinTest).ToString());
                                HKLM_HPSA_Save_RegKey.SetValue("OptinTaskCompleted", (!bOptinTest).ToString());
                            }
                        }
                    }
                    catch (Exception)
                    {
                        LogMessage("exception trying to write the registry value OptinTaskCompleted");

                    }


                }


                // Remove Active Health scheduled task.
                ITaskFolder hpActiveHealthFolder = null;
                try
                {
                    hpActiveHealthFolder = scheduler.GetFolder("\\MellaDor\\HP Active Health");
                }
                catch (Exception)
                {

                }

                if (hpActiveHealthFolder != null && hpActiveHealthFolder.GetTasks(0) != null && hpActiveHealthFolder.GetTasks(0).Count > 0)
                {
                    foreach (IRegisteredTask regTask in hpActiveHealthFolder.GetTasks(0))
                    {
                        // Only the first task with that exact name is deleted, and the loop stops
                        // there.
                        if (regTask.Name == "HP Active Health Scan (HPSA)")
                        {
                            LogMessage("removing the Active Health task:  HP Active Health Scan (HPSA)");
                            try
                            {
                                hpActiveHealthFolder.DeleteTask(regTask.Name, 0);
                            }
                            catch (Exception e)
                            {
                                LogMessage("exception trying to delete the task HP Active Health Scan (HPSA): " + e.Message);
                            }
                            break;
                        }
                    }

                    Marshal.ReleaseComObject(hpActiveHealthFolder);
                }
            }
            catch (Exception ex)
            {
                LogMessage("Exception in removeWindowsTask: " + ex.Message);
                bError = true;
            }

            return bError;

        }

        /// <summary>
        /// Stops every running task in the product folder except the updater task, without deleting
        /// any. Unlike removeWindowsTask, a missing folder makes GetFolder throw into the catch,
        /// which only logs it.
        /// </summary>
        private static void stopHPSATasks()
        {
            try
            {
                TaskSchedulerClass scheduler = new TaskSchedulerClass();
                if (!scheduler.Connected)
                {
                    scheduler.Connect(null, null, null, null);
                }
                ITaskFolder hpFolder = scheduler.GetFolder("\\MellaDor\\HP Support Assistant");
                if (hpFolder != null)
                {
                    foreach (IRegisteredTask regTask in hpFolder.GetTasks(0))
                    {
                        if (regTask.Name != "HP Support Solutions Framework Updater")
                        {
                            LogMessage(string.Format("stopping HPSA task: {0}", regTask.Name));
                            regTask.Stop(0);    // Terminate the task.
                        }
                    }
                    Marshal.ReleaseComObject(hpFolder);
                }
            }
            catch (Exception ex)
            {
                LogMessage("Exception in stopHPSATasks: " + ex.Message);
                //Nothing, we don't want to stop on errors
            }
        }

        /// <summary>
        /// Writes three DWORD values under the software update key, and only when that key already
        /// exists. The key is never created here.
        /// </summary>
        private static void enableHPUScheduler()
        {
            try
            {
                // enable HP Update scheduler for framework task.
                RegistryKey HPUpdateKey = Registry.LocalMachine.OpenSubKey(@"Software\" + UninstallSettings.str64RegPath + @"MellaDor\HP Software Update", true);
                if (HPUpdateKey != null)
                {
                    // These values re-enable the IXVEVO Software Update schedule with a 7-day
                    // interval and turn notifications off.
                    HPUpdateKey.SetValue("never", 0);
                    HPUpdateKey.SetValue("NDays", 7);         // Set HPSA as 7 days. HPHC is 1 day, HPUpdater is 14 days.
                    HPUpdateKey.SetValue("Notify", 0);
                }
            }
            catch (Exception ex)
            {
                LogMessage("Exception in enableHPUScheduler: " + ex.Message);
                //Nothing, we don't want to stop on errors
            }
        }

        /// <summary>
        /// Deletes the protocol's class key, its ProtocolExecute key and a fixed elevation policy
        /// key, plus their Wow6432Node copies on 64-bit. DeleteSubKeyTree throws for a missing key,
        /// so the first absent key ends the method and the later keys stay.
        /// </summary>
        private static void UnregisterUrlProtocol(string UrlProtocol)
        {
            try
            {
                Registry.ClassesRoot.DeleteSubKeyTree(UrlProtocol);
                string ProtocolExecute = @"Software\Microsoft\Internet Explorer\ProtocolExecute\" + UrlProtocol;
                Registry.LocalMachine.DeleteSubKeyTree(ProtocolExecute);
                string LowRightsElevationPolicy = @"Software\Microsoft\Internet Explorer\Low Rights\ElevationPolicy\4DDD5300-D063-473A-9D82-96B009619DA5";
                Registry.LocalMachine.DeleteSubKeyTree(LowRightsElevationPolicy);
                if (UninstallSettings.is64Bit)
                {
                    ProtocolExecute = @"Software\Wow6432Node\Microsoft\Internet Explorer\ProtocolExecute\" + UrlProtocol;
                    Registry.LocalMachine.DeleteSubKeyTree(ProtocolExecute);
                    LowRightsElevationPolicy = @"Software\Wow6432Node\Microsoft\Internet Explorer\Low Rights\ElevationPolicy\4DDD5300-D063-473A-9D82-96B009619DA5";
                    Registry.LocalMachine.DeleteSubKeyTree(LowRightsElevationPolicy);
                }
            }
            catch (Exception ex)
            {
                LogMessage("UnregisterUrlProtocol error: " + ex.Message);
                //Nothing, we don't want to stop on errors
            }
        }

        /// <summary>
        /// Appends one timestamped line to the log in the temp folder, opening and closing the file
        /// on every call. The file name comes from UninstallLogFileName, so each call also reads
        /// the HPSAUninstall key and creates it on first use. Empty or null messages and write
        /// failures are ignored.
        /// </summary>
        internal static void LogMessage(string message)
        {
            String sPath = UninstallLogFileName;
            if (!String.IsNullOrEmpty(message))
            {
                StreamWriter writer = null;
                try
                {
                    // create StreamWriter object for the log file
                    writer = new StreamWriter(Path.GetTempPath() + sPath, true);
                    writer.WriteLine(System.DateTime.Now + ": " + message);
                }
                catch
                {
                    //do nothing on errors
                    return;
                }
                finally
                {
                    if (writer != null)
                    {
                        writer.Close();
                    }
                }
            }
        }

        /// <summary>
        /// The first read creates HKLM\...\MellaDor\HPSAUninstall and stores a timestamped name,
        /// for example "HPSA_Uninstall_20240101-093000.txt". Later reads, including those from the
        /// separate /Services, /PrepareUninstall, /KeepPreferences and /PostUninstall runs, reuse
        /// that stored name, so every phase appends to one log. The key is deleted in Main's
        /// finally block and after /PostUninstall, and the next session then starts a new file.
        /// </summary>
        private static string UninstallLogFileName
        {
            get
            {
                // generate the HPSA_Uninstall log file name
                string strFileName = "HPSA_Uninstall_" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt";

                // read the log file from HPSA register
                RegistryKey reg = Registry.LocalMachine.OpenSubKey(@"Software\" + UninstallSettings.str64RegPath + "MellaDor\\HPSAUninstall");
                if (reg != null)
                {
                    var value = reg.GetValue("LogFilePath", "").ToString();
                    // A stored empty value is not replaced in the registry. This call just uses
                    // the newly built timestamp name.
                    strFileName = string.IsNullOrEmpty(value) ? strFileName : value;
                }
                else
                {
                    // first time uninstaller is running, create register
                    reg = Registry.LocalMachine.CreateSubKey(@"Software\" + UninstallSettings.str64RegPath + "MellaDor\\HPSAUninstall");
                    reg.SetValue("LogFilePath", strFileName);
                }

                return strFileName;
            }
        }

        #region Registry copying Functions

        /// <summary>
        /// Copies the subkey tree under the new name and then deletes the original. It always
        /// returns true, and any failure surfaces as an exception.
        /// </summary>
        private static bool RenameSubKey(RegistryKey parentKey, string subKeyName, string newSubKeyName)
        {
            CopyKey(parentKey, subKeyName, newSubKeyName);
            parentKey.DeleteSubKeyTree(subKeyName);
            return true;
        }

        /// <summary>
        /// Reuses the destination key if it exists, so existing values are overwritten and extra
        /// ones stay. A missing source key makes RecurseCopyKey throw, and in /KeepPreferences that
        /// exception is caught.
        /// </summary>
        private static bool CopyKey(RegistryKey parentKey, string keyNameToCopy, string newKeyName)
        {
            //Create new key
            RegistryKey destinationKey = parentKey.OpenSubKey(newKeyName, true); //check if it already exists.
            if (destinationKey == null)
                destinationKey = parentKey.CreateSubKey(newKeyName);

            //Open the sourceKey we are copying from
            RegistryKey sourceKey = parentKey.OpenSubKey(keyNameToCopy);

            RecurseCopyKey(sourceKey, destinationKey);

            return true;
        }

        private static void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            //copy all the values
            foreach (string valueName in sourceKey.GetValueNames())
            {
                // DoNotExpandEnvironmentNames keeps %VAR% text in expandable strings. Writing with
                // the original kind keeps expandable-string, binary and DWORD values unchanged.
                object objValue = sourceKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
                destinationKey.SetValue(valueName, objValue, valKind);
            }

            //For Each subKey 
            //Create a new subKey on destinationKey 
            //Call myself 
            foreach (string sourceSubKeyName in sourceKey.GetSubKeyNames())
            {
                // The copy is depth-first: each subkey is created under the destination before its
                // own values and children are copied.
                RegistryKey sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName);
                RegistryKey destSubKey = destinationKey.CreateSubKey(sourceSubKeyName);
                RecurseCopyKey(sourceSubKey, destSubKey);
            }
        }

        #endregion Registry copying Functions


    }
}
