/*
 * Runs the uninstaller's main removal paths against a sandbox seeded by Install and checks the
 * registry, files, scheduled tasks and the uninstall report. Install plants most targets next to a
 * look-alike that must survive, so paired assertions show the match is selective. The /ProductCode
 * test starts a separate ReportServer process on a free loopback port and reads the HTTP request
 * from its output; the other tests point the report at an address nothing reads and check the log
 * instead. Variants cover a generic switch that removes products through msiexec, silent mode, and
 * an upgrade that keeps the tray app.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace UninstallHPSA.Tests
{
    public class MainUninstallTests
    {
        /// <summary>
        /// Product code stored in the product key; /ProductCode passes it back, and the msiexec run
        /// must end with it.
        /// </summary>
        private const string ProductCode = "{11111111-2222-3333-4444-555555555555}";
        private const string UserHPSF = @"Users\S-1-5-21-1000\Software\MellaDor\HPSF";
        /// <summary>
        /// Prefix for the 32-bit view of the Windows uninstall, Run and RunOnce keys.
        /// </summary>
        private const string Windows = @"LocalMachine\Software\Wow6432Node\Microsoft\Windows\CurrentVersion\";
        private const string ElevationPolicy = @"LocalMachine\Software\Microsoft\Internet Explorer\Low Rights\ElevationPolicy\";

        // an installed product with an earlier /KeepPreferences run, reporting to reportUrl
        private static void Install(Sandbox sandbox, string reportUrl)
        {
            sandbox.SetValue(Sandbox.HKLM + "HPActiveSupport", "Product", ProductCode);
            sandbox.SetValue(Sandbox.HKLM + "HPSFUpdater", "Version", "1");
            sandbox.SetValue(Sandbox.HKLM + "CPSS", "Version", "1");
            // Stored as an int; the run rewrites it, so it reads back as the string "0".
            sandbox.SetValue(Sandbox.HKLM + "HP Software Update", "never", 1);
            // Report values as a prior Yes to keeping preferences leaves them; the /ProductCode
            // test expects them in the posted request.
            sandbox.SetValue(Sandbox.HKLM + "HPSAUninstallReport", "IsUserOptedIn", "true");
            sandbox.SetValue(Sandbox.HKLM + "HPSAUninstallReport", "HPSAVersion", "8.1.0.1");
            sandbox.SetValue(Sandbox.HKLM + "HPSAUninstallReport", "KeepPreferences", "1");
            sandbox.SetValue(Sandbox.HKLM + "CPSS8", "UninstallReportUrl", reportUrl);
            // A per-user subkey that must survive because KeepPreferences is "1".
            sandbox.SetValue(UserHPSF + @"\Warranty", "Serial", "1");
            sandbox.SetValue(@"ClassesRoot\HPSupportAssistant", "URL Protocol", "");
            sandbox.SetValue(@"LocalMachine\Software\Microsoft\Internet Explorer\ProtocolExecute\HPSupportAssistant", "WarnOnOpen", 0);
            // Entry {A} points at the sandboxed app folder and must go; {B} has the same app name
            // but another path and must stay.
            sandbox.SetValue(ElevationPolicy + "{A}", "AppPath", sandbox.Root + @"/pf\MellaDor\HP Support Framework");
            sandbox.SetValue(ElevationPolicy + "{A}", "AppName", "HPSF.exe");
            sandbox.SetValue(ElevationPolicy + "{B}", "AppPath", @"C:\Other");
            sandbox.SetValue(ElevationPolicy + "{B}", "AppName", "HPSF.exe");
            // ABC matches by its package name, DEF has a different package name and AAA has none
            // at all; only ABC may be deleted.
            sandbox.SetValue(@"ClassesRoot\Installer\Products\ABC\SourceList", "PackageName", "HP Support Assistant.msi");
            sandbox.SetValue(@"ClassesRoot\Installer\Products\DEF\SourceList", "PackageName", "Other.msi");
            sandbox.SetValue(@"ClassesRoot\Installer\Products\AAA\SourceList", "LastUsedSource", "n;1;C:\\");
            // Three companion products and one unrelated entry; the msiexec test expects the three
            // removed by their lower-cased key names, in this order, before the product itself.
            sandbox.SetValue(Windows + @"Uninstall\{HC}", "DisplayName", "HP Health Check");
            sandbox.SetValue(Windows + @"Uninstall\{SI}", "DisplayName", "HP System Information");
            sandbox.SetValue(Windows + @"Uninstall\{BC}", "DisplayName", "HP Battery Check");
            sandbox.SetValue(Windows + @"Uninstall\{OTHER}", "DisplayName", "Other");
            // Only the RunOnce entry that points into the app folder should be deleted; the Other
            // entry stays.
            sandbox.SetValue(Windows + "RunOnce", "HPSA", @"C:\Program Files\MellaDor\HP Support Framework\HPSF.exe");
            sandbox.SetValue(Windows + "RunOnce", "Other", @"C:\Program Files\Other\other.exe");
            sandbox.SetValue(Windows + "Run", "HPSFMessenger", "messenger.exe");
            sandbox.WriteTask("HP Support Assistant Quick Start", "quickstart.exe");
            Sandbox.WriteFile(sandbox.MainApp + "/HPSF.exe");
            Sandbox.WriteFile(sandbox.MainApp + "/Resources/HPSFMessenger/HPSFMessenger.exe");
            // A script at the health tool's path that records its arguments, so the test can see
            // how the uninstaller called it.
            Sandbox.WriteScript(sandbox.MainApp + "/Resources/HPActiveHealth/ActiveHealth.exe", sandbox.Root + "/activehealth.ran");
            Sandbox.WriteFile(sandbox.HCApp + "/HPHC.exe");
            Sandbox.WriteFile(Sandbox.ProgramData + "/HP Support Framework/Logs/log.txt");
            Sandbox.WriteFile(sandbox.Root + "/home/.local/share/MellaDor/HP Support Framework/Reg/reg.xml");
            // An empty logs folder; the main test expects at least one file in it after the run.
            Directory.CreateDirectory(sandbox.SystemDrive + "/system.sav/logs");
        }

        [Fact]
        public void ProductCodeRemovesTheProductAndSendsTheReport()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                // Binding port 0 lets the OS pick a free port; the listener is stopped at once so
                // the report server can take that port.
                TcpListener freePort = new TcpListener(IPAddress.Loopback, 0);
                freePort.Start();
                string prefix = "http://127.0.0.1:" + ((IPEndPoint)freePort.LocalEndpoint).Port + "/";
                freePort.Stop();
                Install(sandbox, prefix + "CustomerFeedback/UninstallReport");
                // The server gets the prefix as its only argument, and its standard output is
                // redirected so the test can read what it received.
                ProcessStartInfo serverStart = new ProcessStartInfo("mono", "\"" + Sandbox.BaseDirectory + "ReportServer.exe\" " + prefix) { UseShellExecute = false, RedirectStandardOutput = true };
                string received;
                using (Process server = Process.Start(serverStart))
                {
                    // Waits for the server's first output line before the uninstaller runs.
                    server.StandardOutput.ReadLine();
                    Assert.Equal(0, sandbox.Run("/ProductCode " + ProductCode));
                    // Killing the server ends its output stream, so ReadToEnd returns everything
                    // it printed, including the request line and the posted fields.
                    server.Kill();
                    received = server.StandardOutput.ReadToEnd();
                }

                Assert.Contains("POST /CustomerFeedback/UninstallReport", received);
                Assert.Contains("HPSAVersion=8.1.0.1", received);
                Assert.Contains("KeepPreferences=1", received);
                // The key name is the assertion message, so a failure names the key left behind.
                foreach (string key in new[] { "HPActiveSupport", "HPSFUpdater", "CPSS", "HPSAUninstallReport" })
                {
                    Assert.False(sandbox.KeyExists(Sandbox.HKLM + key), key);
                }
                // preferences were kept, so the user's warranty key stays
                Assert.True(sandbox.KeyExists(UserHPSF + @"\Warranty"));
                // The update settings are rewritten: never goes from 1 to "0", NDays becomes "7"
                // and Notify becomes "0".
                Assert.Equal("0", sandbox.GetValue(Sandbox.HKLM + "HP Software Update", "never"));
                Assert.Equal("7", sandbox.GetValue(Sandbox.HKLM + "HP Software Update", "NDays"));
                Assert.Equal("0", sandbox.GetValue(Sandbox.HKLM + "HP Software Update", "Notify"));
                Assert.False(sandbox.KeyExists(@"ClassesRoot\HPSupportAssistant"));
                Assert.False(sandbox.KeyExists(@"LocalMachine\Software\Microsoft\Internet Explorer\ProtocolExecute\HPSupportAssistant"));
                Assert.False(sandbox.KeyExists(ElevationPolicy + "{A}"));
                Assert.True(sandbox.KeyExists(ElevationPolicy + "{B}"));
                Assert.False(sandbox.KeyExists(@"ClassesRoot\Installer\Products\ABC"));
                Assert.True(sandbox.KeyExists(@"ClassesRoot\Installer\Products\DEF"));
                Assert.True(sandbox.KeyExists(@"ClassesRoot\Installer\Products\AAA"));
                Assert.Null(sandbox.GetValue(Windows + "RunOnce", "HPSA"));
                Assert.NotNull(sandbox.GetValue(Windows + "RunOnce", "Other"));
                Assert.Null(sandbox.GetValue(Windows + "Run", "HPSFMessenger"));
                // echo joins the arguments with spaces and appends a newline, giving exactly
                // "-uninstall -source HPSA\n".
                Assert.Equal("-uninstall -source HPSA\n", File.ReadAllText(sandbox.Root + "/activehealth.ran"));
                Assert.False(Directory.Exists(sandbox.Root + "/pf/MellaDor/HP Support Framework"));
                Assert.False(Directory.Exists(sandbox.Root + "/pf/MellaDor/HP Health Check"));
                Assert.False(Directory.Exists(Sandbox.ProgramData + "/HP Support Framework"));
                // Only the Reg subfolder under the home data folder is checked; its parent may
                // remain.
                Assert.False(Directory.Exists(sandbox.Root + "/home/.local/share/MellaDor/HP Support Framework/Reg"));
                Assert.False(File.Exists(sandbox.TaskFolder + "/HP Support Assistant Quick Start"));
                Assert.NotEmpty(Directory.GetFiles(sandbox.SystemDrive + "/system.sav/logs"));
                // No msiexec log means this path removed the product without calling msiexec.
                Assert.False(File.Exists(sandbox.Temp + "/msiexec.log"));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OtherSwitchRemovesProductsWithMsiexecAndExitsWithItsCode(bool msiexecOnPath)
        {
            using (Sandbox sandbox = new Sandbox())
            {
                // Nothing listens at this report address; the test checks only removal and exit
                // codes.
                Install(sandbox, "http://127.0.0.1:9/");
                if (!msiexecOnPath)
                {
                    // Drops the stubs folder from PATH, so msiexec can't be found.
                    sandbox.PathVariable = "/usr/bin:/bin";
                }

                // With msiexec found the run exits 0; without it, 1.
                Assert.Equal(msiexecOnPath ? 0 : 1, sandbox.Run("/uninstall"));

                // Each product is removed quietly with "/x <code> /qn": first the companions, then
                // the code read from the product key.
                if (msiexecOnPath)
                {
                    // Mono lists registry key names in lower case
                    Assert.Equal(new[] { "msiexec /x {hc} /qn", "msiexec /x {si} /qn", "msiexec /x {bc} /qn", "msiexec /x " + ProductCode + " /qn" },
                        File.ReadAllLines(sandbox.Temp + "/msiexec.log"));
                }
            }
        }

        [Fact]
        public void SilentSendsNoReport()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                // Nothing listens at this report address; only the log shows whether a report was
                // tried.
                Install(sandbox, "http://127.0.0.1:9/");

                Assert.Equal(0, sandbox.Run("/silent"));

                // No report is attempted in silent mode, yet the product key is still removed.
                Assert.DoesNotContain("sending hpsa uninstall report", sandbox.Log);
                Assert.False(sandbox.KeyExists(Sandbox.HKLM + "HPActiveSupport"));
            }
        }

        [Fact]
        public void UpgradeKeepingSystemTrayKeepsTheTaskbarApp()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                Install(sandbox, "http://127.0.0.1:9/");
                // An upgrade marker whose content asks the run to keep the system tray app.
                Sandbox.WriteFile(sandbox.Temp + "/upgrade.txt", "KeepSystemTray");

                Assert.Equal(0, sandbox.Run("/ProductCode " + ProductCode));

                // The tray app and its Run value survive, while the health tool folder is removed
                // without its script being run, and no report is sent.
                Assert.True(File.Exists(sandbox.MainApp + "/Resources/HPSFMessenger/HPSFMessenger.exe"));
                Assert.False(Directory.Exists(sandbox.MainApp + "/Resources/HPActiveHealth"));
                Assert.False(Directory.Exists(sandbox.MainApp + "/HPSFMessenger"));
                Assert.NotNull(sandbox.GetValue(Windows + "Run", "HPSFMessenger"));
                Assert.False(File.Exists(sandbox.Root + "/activehealth.ran"));
                Assert.DoesNotContain("sending hpsa uninstall report", sandbox.Log);
            }
        }
    }
}
