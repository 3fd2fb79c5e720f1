// Stand-in for the Windows device list behind the agent SDK's DeviceEnumeration, which this machine
// lacks: the devices are read from the machine file that SMARTCARD_SYSTEM names (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    public static class DeviceEnumeration
    {
        public class DeviceInformation
        {
            public string DeviceId { get; set; }
            public string Name { get; set; }
            public string BusReportedDeviceDesc { get; set; }
        }

        /// <summary>
        /// Adds to the list the devices of the machine whose class is the given one.
        /// </summary>
        public static void GetAllDevInfoForClassGuid(string classGuid, List<DeviceInformation> list)
        {
            foreach (MachineFile.Device device in MachineFile.Read().Devices)
            {
                if (string.Equals(device.ClassGuid, classGuid, StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(device);
                }
            }
        }
    }

    /// <summary>
    /// The machine's devices and smart card readers, from the JSON file that SMARTCARD_SYSTEM names;
    /// with no such variable the machine has neither.
    /// </summary>
    internal sealed class MachineFile
    {
        public List<Device> Devices { get; set; } = new();
        public List<Reader> Readers { get; set; } = new();

        public sealed class Device : DeviceEnumeration.DeviceInformation
        {
            public string ClassGuid { get; set; }
        }

        public sealed class Reader
        {
            public string Name { get; set; }
            public string VendorName { get; set; }
            public string VendorIfdType { get; set; }
            public string VendorIfdSerialNo { get; set; }
        }

        public static MachineFile Read()
        {
            string path = Environment.GetEnvironmentVariable("SMARTCARD_SYSTEM");
            return string.IsNullOrEmpty(path) ? new MachineFile() : JsonSerializer.Deserialize<MachineFile>(File.ReadAllText(path));
        }
    }
}
