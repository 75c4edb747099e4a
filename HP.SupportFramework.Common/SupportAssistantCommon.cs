/*
 * Reports the current region's two-letter ISO code, e.g. US, and whether any WMI
 * Win32_ComputerSystem entry has a manufacturer that contains a fixed text.
 */
using System.Globalization;
using System.Management;

namespace HP.SupportFramework.Common.AppProperties
{
    /// <summary>
    /// Facts about this machine that the support applications share.
    /// </summary>
    public static class SupportAssistantCommon
    {
        public static string HPSFCountry
        {
            get { return RegionInfo.CurrentRegion.TwoLetterISORegionName; }
        }

        public static bool IsHPMachine()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select Manufacturer from Win32_ComputerSystem"))
            {
                foreach (ManagementObject computerSystem in searcher.Get())
                {
                    // The test is case-sensitive, and the null check skips entries without a
                    // manufacturer.
                    if (computerSystem["Manufacturer"] != null && computerSystem["Manufacturer"].ToString().Contains("MellaDor"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
