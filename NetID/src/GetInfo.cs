/*
 * Reads three machine identifiers through WMI queries: the serial number of a logical disk volume,
 * the MAC address of the first IP-enabled network adapter, and the processor ID of the first CPU
 * listed. Each method runs its own query and returns the value as a string, so they can be called
 * in any order.
 */
using System;
namespace NetID
{
    using System.Management;
    namespace operations
    {
        // requires reference to System.Management.dll
        public class GetInfo
        {
            // Return a hardware identifier

            public string GetVolumeSerial(string strDriveLetter)
            {
                // An empty or null drive letter falls back to C; the colon is appended below, so
                // pass only the letter, e.g. "D" queries deviceid "D:".
                if (strDriveLetter == "" || strDriveLetter == null) strDriveLetter = "C";
                ManagementObject disk = new ManagementObject(
                    "win32_logicaldisk.deviceid=\"" + strDriveLetter + ":\"");
                // Get binds to the WMI instance and loads its properties before the indexer reads
                // them.
                disk.Get();
                return disk["VolumeSerialNumber"].ToString();
            }

            public string GetMACAddress()
            {
                //Return MAC address of the first IP-enabled network interface card
                string MACAddress = String.Empty;
                ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    // Once a MAC is found, the remaining adapters are still enumerated, but only
                    // so that each one gets disposed.
                    if (MACAddress == string.Empty)
                    {
                        if ((bool)mo["IPEnabled"] == true) MACAddress += mo["MacAddress"].ToString();
                    }
                    mo.Dispose();
                }
                return MACAddress;
            }

            public string GetCPUId()
            {
                string cpuInfo = String.Empty;
                ManagementClass mc = new ManagementClass("Win32_Processor");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    if (cpuInfo == String.Empty)
                    {
                        // only return cpuInfo from first CPU
                        cpuInfo = mo.Properties["ProcessorId"].Value.ToString();
                    }
                }
                return cpuInfo;
            }
        }
    }
}
