using System;
using System.Management;
using System.Windows;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Linq;

namespace VALVIVO2._0
{
    internal class SelfTest
    {
        public void GetPCinfo()
        {
            // Basic system information
            var machineName = Environment.MachineName;
            var osVersion = Environment.OSVersion;
            var fullOsName = osVersion.VersionString;
            var buildNumber = osVersion.Version.Build.ToString();
            var servicePack = osVersion.ServicePack;

            // System hardware information using WMI
            var cpuInfo = GetCpuInfo();
            var totalMemory = GetTotalMemory();
            var preferredMacInfo = GetPreferredMacAddress();

            System.Windows.MessageBox.Show(
                $"Machine name: {machineName}\nOS: {fullOsName}\nBuild: {buildNumber}\nService pack: {servicePack}\n" +
                $"CPU: {cpuInfo}\nMemory: {totalMemory}\n" +
                $"Network adapter: {preferredMacInfo?.name ?? "none"}\nMAC address: {preferredMacInfo?.macAddress ?? "none"}",
                "Self Test");
        }

        private static string GetCpuInfo()
        {
            var cpuInfo = "";
            var searcher = new ManagementObjectSearcher("select * from Win32_Processor");
            // If several processors are returned, each pass overwrites the string, so only the
            // last one is kept. With no rows the result stays empty.
            foreach (ManagementObject item in searcher.Get())
            {
                cpuInfo = $"{item["Name"]} (Cores: {item["NumberOfCores"]} / Threads: {item["ThreadCount"]})";
            }
            return cpuInfo;
        }
        private static string GetTotalMemory()
        {
            ulong totalMemory = 0;
            var searcher = new ManagementObjectSearcher("select * from Win32_ComputerSystem");
            foreach (ManagementObject item in searcher.Get())
            {
                // Only the last row is kept. With no rows the total stays 0 and the method returns
                // "0 GB".
                totalMemory = (ulong)item["TotalPhysicalMemory"];
            }
            // Integer division truncates to whole gigabytes, so 17179869184 bytes gives "16 GB"
            // and anything under 1 GiB gives "0 GB". The divisor is 1073741824 and fits in an int.
            return $"{(totalMemory / (1024 * 1024 * 1024))} GB";
        }
        public static (string macAddress, string name)? GetPreferredMacAddress()
        {
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            // An adapter that is up on wireless is preferred over Ethernet. Within each type, the
            // first match in enumeration order wins.
            var connectedWirelessNetwork = networkInterfaces
                .FirstOrDefault(ni => ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && ni.OperationalStatus == OperationalStatus.Up);

            if (connectedWirelessNetwork != null)
            {
                return GetMacAddressWithName(connectedWirelessNetwork);
            }

            var connectedEthernetNetwork = networkInterfaces
                .FirstOrDefault(ni => ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet && ni.OperationalStatus == OperationalStatus.Up);

            if (connectedEthernetNetwork != null)
            {
                return GetMacAddressWithName(connectedEthernetNetwork);
            }

            // Callers must handle null, for example when only loopback or tunnel adapters are up.
            return null; // No connected wireless or Ethernet network interface found
        }

        private static (string macAddress, string name) GetMacAddressWithName(NetworkInterface networkInterface)
        {
            var macAddressBytes = networkInterface.GetPhysicalAddress().GetAddressBytes();
            // The bytes are joined as two-digit uppercase hex with colons, so six bytes give a
            // form like "00:1A:2B:3C:4D:5E". An empty address gives an empty string.
            var macAddress = string.Join(":", macAddressBytes.Select(b => b.ToString("X2")));
            var name = networkInterface.Name;
            return (macAddress, name);
        }
    }
}
