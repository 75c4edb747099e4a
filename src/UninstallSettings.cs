/*
 * Derives the registry view prefix and the 32-bit Program Files folder from the OS bitness once,
 * at construction. The application folders, the installed version and the translated strings are
 * then built from them.
 */
using System;
using System.Net.NetworkInformation;
using System.Resources;
using Microsoft.Win32;

namespace UninstallHPSA
{
    /// <summary>
    /// Paths and machine facts that every phase of the uninstaller reads.
    /// </summary>
    internal class UninstallSettings
    {
        private static readonly ResourceManager resources = new ResourceManager("UninstallHPSA.Strings", typeof(UninstallSettings).Assembly);

        // 32-bit registry view prefix on a 64-bit OS
        public string str64RegPath;

        public bool is64Bit;

        // folder of 32-bit programs, without a trailing backslash
        public string progFilesPath;

        public UninstallSettings()
        {
            is64Bit = Environment.Is64BitOperatingSystem;
            // Callers put it between Software\ and the rest, e.g. Software\Wow6432Node\X on 64-bit
            // and Software\X otherwise.
            str64RegPath = is64Bit ? "Wow6432Node\\" : "";
            progFilesPath = Environment.GetEnvironmentVariable(is64Bit ? "ProgramFiles(x86)" : "ProgramFiles");
        }

        public bool IsNetworkAvailable
        {
            get { return NetworkInterface.GetIsNetworkAvailable(); }
        }

        public string getMainAppPath()
        {
            // Ends with a backslash, unlike getResourcesPath, which appends Resources with none.
            return progFilesPath + "\\MellaDor\\HP Support Framework\\";
        }

        public string getHCAppPath()
        {
            return progFilesPath + "\\MellaDor\\HP Health Check\\";
        }

        public string getResourcesPath()
        {
            return getMainAppPath() + "Resources";
        }

        public string getAppVersion()
        {
            RegistryKey HPSAKey = Registry.LocalMachine.OpenSubKey("Software\\" + str64RegPath + "MellaDor\\HPActiveSupport");
            // Gives an empty string when the key or its Version value is missing.
            return HPSAKey == null ? "" : HPSAKey.GetValue("Version", "").ToString();
        }

        public string getResourceTranslation(string key)
        {
            // Looks up the current UI culture, and GetString gives null for an unknown key.
            return resources.GetString(key);
        }

        public bool isValidGuid(string guid)
        {
            Guid result;
            return Guid.TryParse(guid, out result);
        }
    }
}
