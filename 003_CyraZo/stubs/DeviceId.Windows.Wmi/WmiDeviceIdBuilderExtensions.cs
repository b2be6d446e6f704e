// Stand-in for DeviceId.Windows.Wmi (not served by the registry): the two DeviceIdBuilder
// extensions CyraZo's AuthorizationHandler calls. Values are read through WMI on Windows and from
// the OS's own files elsewhere; a value that can't be read adds nothing.
using System;
using System.IO;
using System.Linq;
using System.Management;
using DeviceId.Components;

namespace DeviceId
{
    public static class WmiDeviceIdBuilderExtensions
    {
        public static DeviceIdBuilder AddProcessorId(this DeviceIdBuilder builder)
        {
            return Add(builder, "ProcessorId",
                IsWindows ? ReadWmi("Win32_Processor", "ProcessorId") : ReadCpuInfo());
        }

        public static DeviceIdBuilder AddMotherboardSerialNumber(this DeviceIdBuilder builder)
        {
            return Add(builder, "MotherboardSerialNumber",
                IsWindows ? ReadWmi("Win32_BaseBoard", "SerialNumber") : ReadFile("/sys/class/dmi/id/board_serial"));
        }

        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        private static DeviceIdBuilder Add(DeviceIdBuilder builder, string name, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return builder;
            return builder.AddComponent(name, new DeviceIdComponent(value.Trim()));
        }

        private static string ReadWmi(string className, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {className}"))
                using (var results = searcher.Get())
                {
                    return string.Join(",", results.Cast<ManagementBaseObject>()
                        .Select(x => x[property]?.ToString().Trim())
                        .Where(x => !string.IsNullOrEmpty(x)));
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The first processor's serial where the kernel gives one, else its vendor, family, model
        /// and stepping, which is what the x86 processor id is made from.
        /// </summary>
        private static string ReadCpuInfo()
        {
            var text = ReadFile("/proc/cpuinfo");
            if (text == null)
                return null;
            var fields = text.Split('\n')
                .TakeWhile(x => x.Trim().Length > 0)
                .Select(x => x.Split(new[] { ':' }, 2))
                .Where(x => x.Length == 2)
                .GroupBy(x => x[0].Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First()[1].Trim(), StringComparer.OrdinalIgnoreCase);
            if (fields.TryGetValue("Serial", out var serial))
                return serial;
            return string.Join(",", new[] { "vendor_id", "cpu family", "model", "stepping" }
                .Where(fields.ContainsKey).Select(x => fields[x]));
        }

        private static string ReadFile(string path)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch
            {
                return null;
            }
        }
    }
}
