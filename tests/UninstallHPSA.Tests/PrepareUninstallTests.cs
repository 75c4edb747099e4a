/*
 * Checks that /PrepareUninstall copies the uninstaller and the updater with its config from the
 * app folder into ProgramData, overwriting a read-only older updater. It must also end a process
 * running from the health check folder and write to the log named in the uninstall key.
 */
using System.IO;
using Xunit;

namespace UninstallHPSA.Tests
{
    public class PrepareUninstallTests
    {
        [Fact]
        public void PrepareUninstallCopiesUninstallerAndUpdaterToProgramData()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                // Names the log file in Temp where the copy step is recorded.
                sandbox.SetValue(Sandbox.HKLM + "HPSAUninstall", "LogFilePath", "HPSA_Uninstall_earlier.txt");
                Sandbox.WriteFile(sandbox.MainApp + "/UninstallHPSA.exe", "uninstaller");
                Sandbox.WriteFile(sandbox.MainApp + "/Resources/HPHelpUpdater.exe", "new updater");
                Sandbox.WriteFile(sandbox.MainApp + "/Resources/HPHelpUpdater.exe.config", "config");
                string oldUpdater = Sandbox.WriteFile(Sandbox.ProgramData + "/HPHelpUpdater.exe", "old updater");
                // The read-only attribute must not stop the overwrite; the assertion on oldUpdater
                // checks that the new content landed.
                File.SetAttributes(oldUpdater, FileAttributes.ReadOnly);
                // A copy of sleep at the health check program's path runs for 60 seconds, so an
                // exit within 5 seconds shows that the run ended it.
                var healthCheck = Sandbox.StartSleeper(sandbox.HCApp + "/HPHC.exe");

                Assert.Equal(0, sandbox.Run("/PrepareUninstall"));

                Assert.Equal("uninstaller", File.ReadAllText(Sandbox.ProgramData + "/UninstallHPSA.exe"));
                Assert.Equal("new updater", File.ReadAllText(oldUpdater));
                Assert.Equal("config", File.ReadAllText(Sandbox.ProgramData + "/HPHelpUpdater.exe.config"));
                Assert.True(healthCheck.WaitForExit(5000));
                Assert.Contains("Copying UninstallHPSA.exe", File.ReadAllText(sandbox.Temp + "/HPSA_Uninstall_earlier.txt"));
            }
        }
    }
}
