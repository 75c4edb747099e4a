/*
 * Collects the uninstall outcome in public fields and posts them as a form to a report URL. A
 * non-empty UninstallReportUrl value in the product's registry key overrides that URL. Each
 * failure, from the registry read to the upload, is logged and swallowed, so sending never throws.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace UninstallHPSA
{
    /// <summary>
    /// What the main uninstall reports to the feedback server when the user opted in.
    /// </summary>
    internal class UninstallReport
    {
        public string HPSAVersion;
        public string KeepPreferences;
        public bool keepPref_RegistryKeyRenameError;
        public bool keepPref_FolderRenameError;
        public bool ShortcutRemoveError;
        public bool SchedulerTaskRemoveError;
        public bool ActiveHealthTimeout;
        public bool RegistryKeyRemoveError;
        public bool UnregisterTaskbarError;
        public bool SupportFileRemoveError;
        public bool ApplicationFileremoveError;

        public void SendHPSAUninstallReport()
        {
            try
            {
                string reportUrl = "https://feedback.survey.example/CustomerFeedback/UninstallReport";
                RegistryKey cpss8RegistryKey = Registry.LocalMachine.OpenSubKey("Software\\" + Program.UninstallSettings.str64RegPath + "MellaDor\\CPSS8");
                if (cpss8RegistryKey != null && !string.IsNullOrEmpty(cpss8RegistryKey.GetValue("UninstallReportUrl", "").ToString()))
                {
                    reportUrl = cpss8RegistryKey.GetValue("UninstallReportUrl").ToString();
                }

                NameValueCollection values = new NameValueCollection();
                // Every public field becomes one form value, so a new public field is sent without
                // further code; GetFields doesn't promise declaration order.
                foreach (FieldInfo field in GetType().GetFields())
                {
                    // Convert.ToString gives an empty string for null and True or False for the
                    // flags.
                    values.Add(field.Name, Convert.ToString(field.GetValue(this)));
                }

                Program.LogMessage("sending the uninstall report to " + reportUrl);
                using (WebClient client = new WebClient())
                {
                    // UploadValues posts the form url-encoded and blocks until the server answers.
                    byte[] answer = client.UploadValues(reportUrl, values);
                    Program.LogMessage("uninstall report answer: " + Encoding.UTF8.GetString(answer));
                }
            }
            catch (Exception ex)
            {
                Program.LogMessage("exception sending the uninstall report: " + ex.Message);
            }
        }
    }
}
