/*
 * Checks /PostUninstall cleanup with and without an upgrade marker in Temp. The run takes its log
 * name from the uninstall key and runs the utility script left in Temp unless the marker exists.
 * It then deletes the updater files in ProgramData and the marker, writes a batch file into Temp
 * and deletes the uninstall key.
 */
using System.IO;
using Xunit;

namespace UninstallHPSA.Tests
{
    public class PostUninstallTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PostUninstallRunsHPHASUtilUnlessSystemRefreshAndRemovesUpdater(bool systemRefresh)
        {
            using (Sandbox sandbox = new Sandbox())
            {
                // Names the log file in Temp that the run writes to.
                sandbox.SetValue(Sandbox.HKLM + "HPSAUninstall", "LogFilePath", "HPSA_Uninstall_earlier.txt");
                Sandbox.WriteScript(sandbox.Temp + "/HPHASUtil.exe", sandbox.Root + "/hphasutil.ran");
                Sandbox.WriteFile(Sandbox.ProgramData + "/HPHelpUpdater.exe");
                Sandbox.WriteFile(Sandbox.ProgramData + "/HPHelpUpdater.exe.config");
                if (systemRefresh)
                {
                    // Only the marker's presence counts as a system refresh; its content is not
                    // used here.
                    Sandbox.WriteFile(sandbox.Temp + "/upgrade.txt");
                }

                // Mono can't shell-execute the self-delete batch: Main logs that and still ends the session
                sandbox.Run("/PostUninstall");

                // The script runs only without the marker, and it is then deleted; with the marker
                // it stays in place and unrun.
                Assert.Equal(!systemRefresh, File.Exists(sandbox.Root + "/hphasutil.ran"));
                Assert.Equal(systemRefresh, File.Exists(sandbox.Temp + "/HPHASUtil.exe"));
                Assert.False(File.Exists(sandbox.Temp + "/upgrade.txt"));
                Assert.False(File.Exists(Sandbox.ProgramData + "/HPHelpUpdater.exe"));
                Assert.False(File.Exists(Sandbox.ProgramData + "/HPHelpUpdater.exe.config"));
                // The batch file is written even though it can't be started here.
                Assert.NotEmpty(Directory.GetFiles(sandbox.Temp, "*.bat"));
                Assert.False(sandbox.KeyExists(Sandbox.HKLM + "HPSAUninstall"));
            }
        }
    }
}
