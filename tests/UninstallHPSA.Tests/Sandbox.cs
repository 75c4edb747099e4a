/*
 * Gives each test a throwaway Windows-like environment for running the uninstaller under Mono.
 * Root holds folders for the drives, program files, temp, home and the registry. Start points
 * Mono's registry and the environment variables the uninstaller reads at these folders, and the
 * key helpers read and write registry files in Mono's layout. Tests seed state through SetValue
 * and the file helpers, run the uninstaller with Run or RunAnsweringDialog, assert on the same
 * folders, and Dispose deletes them. ProgramData lies outside Root, so the assembly turns off test
 * parallelization to keep sandboxes from sharing it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UninstallHPSA.Tests
{
    /// <summary>
    /// One run's Windows folders and registry in a temporary folder, and the uninstaller run in them
    /// under Mono as its users start it.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// Registry prefix for the product's machine keys; tests append a subkey name to it.
        /// </summary>
        public const string HKLM = @"LocalMachine\Software\Wow6432Node\MellaDor\";
        // ProgramData is /usr/share under Mono and can't be moved
        public static readonly string ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/MellaDor";
        /// <summary>
        /// Trimming then appending guarantees exactly one trailing slash, so file names can be
        /// concatenated directly.
        /// </summary>
        public static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";

        /// <summary>
        /// A GUID in "N" form gives each sandbox its own folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "uninstall-" + Guid.NewGuid().ToString("N"));
        public string Temp { get { return Root + "/tmp"; } }
        public string SystemDrive { get { return Root + "/sd"; } }
        public string SystemRoot { get { return Root + "/sr"; } }
        public string MainApp { get { return Root + "/pf/MellaDor/HP Support Framework"; } }
        public string HCApp { get { return Root + "/pf/MellaDor/HP Health Check"; } }
        public string TaskFolder { get { return SystemRoot + "/System32/Tasks/MellaDor/HP Support Assistant"; } }
        /// <summary>
        /// The stubs/bin folder, five levels above the test output folder, comes before the
        /// inherited PATH, so commands in it are found first; a test can replace this value before
        /// calling Start.
        /// </summary>
        public string PathVariable = Path.GetFullPath(BaseDirectory + "../../../../../stubs/bin") + ":" + Environment.GetEnvironmentVariable("PATH");

        public Sandbox()
        {
            // Each folder backs one of the locations that Start redirects.
            foreach (string folder in new[] { "reg", "home", "tmp", "pf", "sd", "sr" })
            {
                Directory.CreateDirectory(Root + "/" + folder);
            }
        }

        public string Log
        {
            // Concatenates every uninstall log in Temp, and gives an empty string when none was
            // written.
            get { return string.Concat(Directory.GetFiles(Temp, "HPSA_Uninstall_*.txt").Select(File.ReadAllText)); }
        }

        public static string WriteFile(string path, string content = "x")
        {
            // Creates any missing parent folders, so seeded paths can be of any depth; the path is
            // returned for reuse.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        // a shell script that records how it was called in the file mark
        public static void WriteScript(string path, string mark)
        {
            // The script writes its space-joined arguments to mark; chmod makes it runnable when
            // the uninstaller starts it.
            WriteFile(path, "#!/bin/sh\necho \"$*\" > \"" + mark + "\"\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        // a long-running program started from path
        public static Process StartSleeper(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A copy of sleep carries the target file name and path, so the uninstaller sees a
            // process running from that location; overwrite allows a path to be reused.
            File.Copy("/bin/sleep", path, true);
            // Sleeps 60 seconds, far longer than the tests' 5-second waits, so an early exit means
            // the process was ended.
            return Process.Start(path, "60");
        }

        public void WriteTask(string name, string command, string arguments = "")
        {
            // Writes a minimal task definition under TaskFolder, with the command and arguments
            // inserted as element text.
            WriteFile(TaskFolder + "/" + name, "<?xml version=\"1.0\"?><Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><Actions Context=\"Author\"><Exec><Command>"
                + command + "</Command><Arguments>" + arguments + "</Arguments></Exec></Actions></Task>");
        }

        private string KeyFolder(string key)
        {
            // The hive name keeps its case and the rest is lower-cased, so
            // ClassesRoot\Installer\Products\ABC maps to
            // Root/reg/ClassesRoot/installer/products/abc, and lookups match however a test cases
            // the path.
            return Root + "/reg/" + key.Split('\\')[0] + "/" + string.Join("/", key.Split('\\').Skip(1)).ToLowerInvariant();
        }

        // sets a value the way Mono's registry stores it: a folder a key, its values in values.xml
        public void SetValue(string key, string name, object value)
        {
            string file = KeyFolder(key) + "/values.xml";
            Directory.CreateDirectory(KeyFolder(key));
            // Existing values are loaded, so other names in the key are kept.
            XElement values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            // Removes a value of the same name first, so setting it twice replaces it rather than
            // adding a duplicate.
            values.Elements().Where(v => (string)v.Attribute("name") == name).Remove();
            // Ints are tagged "int" and everything else "string"; the value's text becomes the
            // element content, so 1 is stored as "1".
            values.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", value is int ? "int" : "string"), value));
            values.Save(file);
        }

        public string GetValue(string key, string name)
        {
            string file = KeyFolder(key) + "/values.xml";
            // Returns the element text, so int values come back as strings; gives null when the
            // key has no values file or no value of that name.
            return File.Exists(file) ? XElement.Load(file).Elements().Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault() : null;
        }

        public bool KeyExists(string key)
        {
            // A key counts as present when its folder exists, including a key created only as the
            // parent of a subkey.
            return Directory.Exists(KeyFolder(key));
        }

        public Process Start(string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + BaseDirectory + "UninstallHPSA.exe\" " + arguments);
            startInfo.UseShellExecute = false;
            // Lets Mono resolve Windows-style paths, with backslashes and differing case, against
            // these folders.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Moves Mono's registry into the sandbox, where SetValue and GetValue read it.
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Root + "/reg";
            startInfo.EnvironmentVariables["HOME"] = Root + "/home";
            startInfo.EnvironmentVariables["TMPDIR"] = Temp;
            // Each of these variables points a Windows location the uninstaller uses at the
            // matching sandbox folder.
            startInfo.EnvironmentVariables["ProgramFiles(x86)"] = Root + "/pf";
            startInfo.EnvironmentVariables["SystemDrive"] = SystemDrive;
            startInfo.EnvironmentVariables["SystemRoot"] = SystemRoot;
            startInfo.EnvironmentVariables["PATH"] = PathVariable;
            return Process.Start(startInfo);
        }

        public int Run(string arguments)
        {
            using (Process process = Start(arguments))
            {
                // Allows 120000 ms, two minutes, before the test fails instead of hanging.
                Assert.True(process.WaitForExit(120000), "the uninstaller did not end");
                return process.ExitCode;
            }
        }

        // presses keys in the window with that title until the uninstaller ends: Return answers Yes
        public int RunAnsweringDialog(string arguments, string title, string keys)
        {
            using (Process process = Start(arguments))
            {
                // Polls every 500 ms up to 240 times, about two minutes, and leaves as soon as the
                // uninstaller exits.
                for (int i = 0; i < 240 && !process.WaitForExit(500); i++)
                {
                    // xdotool prints one window id per line for each window whose name matches the
                    // title.
                    ProcessStartInfo search = new ProcessStartInfo("xdotool", "search --name \"" + title + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
                    using (Process xdotool = Process.Start(search))
                    {
                        foreach (string window in xdotool.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // Keys go to each matching window, and a space-separated list such as
                            // "Tab Return" is pressed in order.
                            Process.Start("xdotool", "key --window " + window + " " + keys).WaitForExit();
                        }
                    }
                }
                // Fails if the loop ran out before the uninstaller ended.
                Assert.True(process.HasExited, "the uninstaller did not end");
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            // Deletes everything under Root, then the shared ProgramData folder outside it, so the
            // next test starts without that folder.
            Directory.Delete(Root, true);
            if (Directory.Exists(ProgramData))
            {
                Directory.Delete(ProgramData, true);
            }
        }
    }
}
