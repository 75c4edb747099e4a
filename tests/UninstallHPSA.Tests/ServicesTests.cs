/*
 * Checks /Services against a framework path in the registry. The run must rewrite the updater task
 * to run the updater with /f from its modules folder, delete the other product tasks but keep the
 * report task, and end processes running from the app and temp folders. It must also write
 * temp.bat into ProgramData and log its creation.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace UninstallHPSA.Tests
{
    public class ServicesTests
    {
        [Fact]
        public void ServicesEndsTasksAndProcessesAndWritesTempBat()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.SetValue(Sandbox.HKLM + "HPSSF", "Path", @"C:\SSF\");
                // The updater command lies under the registered framework path, in its Modules
                // folder.
                sandbox.WriteTask("HP Support Solutions Framework Updater", @"C:\SSF\Modules\HPSSFUpdater.exe");
                sandbox.WriteTask("HP Support Solutions Framework Report", "report.exe");
                sandbox.WriteTask("Opt-in For HP Support Assistant Quick Start", "optin.exe");
                sandbox.WriteTask("WarrantyChecker", "warranty.exe");
                sandbox.WriteTask("HP Support Assistant Quick Start", "quickstart.exe");
                Sandbox.WriteFile(sandbox.HCApp + "/tools/UninstallHPSA.exe");
                var appProcess = Sandbox.StartSleeper(sandbox.MainApp + "/HPSF.exe");
                // A second process named like the tray app, running from Temp, must also be ended.
                var messenger = Sandbox.StartSleeper(sandbox.Temp + "/HPSFMessenger");

                Assert.Equal(0, sandbox.Run("/Services"));

                string updater = File.ReadAllText(sandbox.TaskFolder + "/HP Support Solutions Framework Updater");
                Assert.Contains(@"<Command>C:\SSF\Modules\HPSSFUpdater.exe</Command>", updater);
                Assert.Contains("<Arguments>/f</Arguments>", updater);
                Assert.Contains(@"<WorkingDirectory>C:\SSF\Modules</WorkingDirectory>", updater);
                // Listing the folder and sorting the names checks that exactly these two tasks
                // remain.
                Assert.Equal(new[] { "HP Support Solutions Framework Report", "HP Support Solutions Framework Updater" },
                    Directory.GetFiles(sandbox.TaskFolder).Select(Path.GetFileName).OrderBy(name => name));
                Assert.True(appProcess.WaitForExit(5000));
                Assert.True(messenger.WaitForExit(5000));
                string[] tempBat = File.ReadAllLines(Sandbox.ProgramData + "/temp.bat");
                Assert.Equal("@ECHO OFF", tempBat[0]);
                // Separators are normalized on both sides because the batch line may mix slash
                // styles.
                Assert.StartsWith("xcopy \"" + sandbox.HCApp.Replace('/', '\\'), tempBat[1].Replace('/', '\\'));
                Assert.Contains("Resources\\HPHelpUpdater.exe", tempBat[2]);
                Assert.Contains("temp.bat created", sandbox.Log);
            }
        }
    }
}
