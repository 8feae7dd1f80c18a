// Stands in for Microsoft.VisualBasic.Devices.ComputerInfo (Microsoft.VisualBasic.dll, missing in Mono) for
// MsOfficeConverter's start-up log: the OS from Environment, the memory from /proc/meminfo.
using System;
using System.IO;

namespace Microsoft.VisualBasic.Devices
{
    public class ComputerInfo
    {
        public string OSFullName
        {
            // Gives only the platform enum name, such as Unix, unlike the real class, which gives
            // the full OS name.
            get { return Environment.OSVersion.Platform.ToString(); }
        }

        public string OSVersion
        {
            get { return Environment.OSVersion.Version.ToString(); }
        }

        public ulong TotalPhysicalMemory
        {
            get { return MemInfo("MemTotal:"); }
        }

        public ulong AvailablePhysicalMemory
        {
            get { return MemInfo("MemAvailable:"); }
        }

        private static ulong MemInfo(string key)
        {
            foreach (string line in File.ReadAllLines("/proc/meminfo"))
            {
                if (line.StartsWith(key, StringComparison.Ordinal))
                {
                    return ulong.Parse(line.Substring(key.Length).Trim().Split(' ')[0]) * 1024;
                }
            }
            return 0;
        }
    }
}
