/*
 * Removes a custom URL protocol. The protocol's class key is deleted first. Then, in the native
 * registry view and on a 64-bit OS also in Wow6432Node, its ProtocolExecute entry is deleted,
 * along with each elevation policy subkey that points at the given application. Registry failures
 * are swallowed, so a missing or locked key never stops the call.
 */
using System;
using Microsoft.Win32;

namespace HP.SupportFramework.Common
{
    /// <summary>
    /// Removes the registration of a URL protocol and the elevation policy of its application.
    /// </summary>
    public static class CustomProtocol
    {
        public static void UnregisterUrlProtocol(string protocol, string appPath)
        {
            DeleteKey(Registry.ClassesRoot, protocol);
            UnregisterInternetExplorer("Software\\Microsoft\\Internet Explorer\\", protocol, appPath);
            if (Environment.Is64BitOperatingSystem)
            {
                UnregisterInternetExplorer("Software\\Wow6432Node\\Microsoft\\Internet Explorer\\", protocol, appPath);
            }
        }

        private static void UnregisterInternetExplorer(string explorerPath, string protocol, string appPath)
        {
            DeleteKey(Registry.LocalMachine, explorerPath + "ProtocolExecute\\" + protocol);
            try
            {
                // Opened writable because matching policy subkeys are deleted from it; null means
                // this view has no policy key.
                RegistryKey policies = Registry.LocalMachine.OpenSubKey(explorerPath + "Low Rights\\ElevationPolicy", true);
                if (policies == null)
                {
                    return;
                }
                foreach (string policyName in policies.GetSubKeyNames())
                {
                    RegistryKey policy = policies.OpenSubKey(policyName);
                    // A policy matches when AppPath, a backslash and AppName together equal
                    // appPath, ignoring case; e.g. AppPath C:\Tools and AppName run.exe give
                    // C:\Tools\run.exe.
                    if (policy != null && string.Equals(policy.GetValue("AppPath", "") + "\\" + policy.GetValue("AppName", ""), appPath, StringComparison.OrdinalIgnoreCase))
                    {
                        policy.Close();
                        DeleteKey(policies, policyName);
                    }
                }
            }
            catch (Exception)
            {
                // the caller goes on with the next protocol
            }
        }

        private static void DeleteKey(RegistryKey parent, string subKey)
        {
            try
            {
                // Checked first because DeleteSubKeyTree throws when the key is absent.
                if (parent.OpenSubKey(subKey) != null)
                {
                    parent.DeleteSubKeyTree(subKey);
                }
            }
            catch (Exception)
            {
                // the caller goes on with the next key
            }
        }
    }
}
