// Stand-in for UnityEngine.SystemInfo (Unity engine): the machine's facts; there is no graphics device, as in a -nographics player.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static string operatingSystem => RuntimeInformation.OSDescription;

        public static string processorType
        {
            get
            {
                const string cpuInfo = "/proc/cpuinfo";
                string model = File.Exists(cpuInfo)
                    ? File.ReadLines(cpuInfo).FirstOrDefault(l => l.StartsWith("model name"))?.Split(':', 2)[1].Trim()
                    : null;
                // Where there is no /proc/cpuinfo, as off Linux, this gives the architecture name,
                // such as X64, instead of the CPU model that Unity reports.
                return model ?? RuntimeInformation.ProcessArchitecture.ToString();
            }
        }

        // In megabytes.
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));

        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVendor => "";
        public static int graphicsMemorySize => 0;
    }
}
