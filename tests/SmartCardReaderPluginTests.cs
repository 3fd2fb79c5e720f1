using Torritix.TechHub.Common;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Xunit;

// SMARTCARD_SYSTEM is process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.TechHub.Plugins.Tests
{
    public class SmartCardReaderPluginTests
    {
        /// <summary>
        /// The second device upper-cases this class text, so it is still collected only because the
        /// class comparison ignores case.
        /// </summary>
        private const string ReaderClass = "{50dd5230-ba8a-11d1-bf5d-0000f805f530}";
        private const string UsbId = @"USB\VID_0BDA&PID_0165\0001";
        private const string PciId = @"PCI\VEN_10EC&DEV_5227\0002";

        private static readonly object[] Devices =
        {
            Device(ReaderClass, UsbId, "USB CCID Reader", "USB Model"),
            Device(ReaderClass.ToUpperInvariant(), PciId, "PCI Reader", "PCI Model"),
            // Of another class, though its text matches the reader that has no device entry.
            Device("{990a2bd7-e738-46c7-b26f-1cf8fb9f1391}", @"SCFILTER\CID_1\0001", "Smart card", "Driver Model"),
        };

        /// <summary>
        /// The PCI reader has a null serial number; the first test expects it as an empty string.
        /// </summary>
        private static readonly object[] Readers =
        {
            Reader("USB Reader 0", "Vendor A", "USB Model", "SN1"),
            Reader("PCI Reader 0", "Vendor B", "PCI Model", null),
            Reader("Driver Reader 0", "Vendor C", "Driver Model", "SN3"),
        };

        [Fact]
        public void CollectsEveryReaderThatHasADeviceEntry()
        {
            UseMachine(Devices, Readers);
            DateTimeOffset before = DateTimeOffset.UtcNow;

            var items = Collect(ItemId.All);

            // Only two items, because no device of the reader class lines up with "Driver Reader
            // 0".
            Assert.Equal(2, items.Count);
            Assert.Equal(new ItemId("SmartCard_" + UsbId), items[0].ItemId);
            Assert.Equal(new ItemId("SmartCard_" + PciId), items[1].ItemId);
            // Checks only the first item's time, which must fall between the moment before the
            // call and the moment after it.
            Assert.InRange(items[0].CollectionTime, before, DateTimeOffset.UtcNow);
            Assert.Equivalent(new
            {
                Name = "USB Reader 0", DeviceName = "USB CCID Reader", DeviceInstanceId = UsbId, DeviceDescription = "USB Reader 0",
                Manufacturer = "Vendor A", SerialNumber = "SN1", Model = "USB Model", DeviceType = "USB Reader", Capability = new[] { "CardReader" },
            }, items[0].Data, strict: true);
            Assert.Equivalent(new
            {
                Name = "PCI Reader 0", DeviceName = "PCI Reader", DeviceInstanceId = PciId, DeviceDescription = "PCI Reader 0",
                Manufacturer = "Vendor B", SerialNumber = "", Model = "PCI Model", DeviceType = "PCI Reader", Capability = new[] { "CardReader" },
            }, items[1].Data, strict: true);
        }

        [Fact]
        public void CollectsOneReaderByItsItemIdAndRejectsAnUnknownOne()
        {
            UseMachine(Devices, Readers);

            var item = Assert.Single(Collect(new ItemId("SmartCard_" + PciId)));
            Assert.Equal("PCI Reader 0", item.Data.Name);
            // An ItemId of the same form whose device instance id has no device entry must throw
            // rather than give an empty list.
            Assert.Throws<ArgumentOutOfRangeException>(() => Collect(new ItemId("SmartCard_" + @"USB\VID_0BDA&PID_0165\0009")));
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void AMachineWithNoReaderDeviceOrNoListedReaderGivesNoItems(bool readerDevices, bool listedReaders)
        {
            // Devices[2..] leaves only the device of the other class, so the readers are listed
            // but none has a reader-class device.
            UseMachine(readerDevices ? Devices : Devices[2..], listedReaders ? Readers : Array.Empty<object>());

            Assert.Empty(Collect(ItemId.All));
        }

        [Fact]
        public void AReaderThatFailsIsSkippedAndTheNextIsStillCollected()
        {
            // A device id with no bus prefix cannot give a device type.
            UseMachine(new[] { Device(ReaderClass, "NOBUS", "Broken", "Broken Model"), Devices[0] },
                       new[] { Reader("Broken Reader 0", "Vendor D", "Broken Model", "SN4"), Readers[0] });

            // The broken reader comes first, so this shows that its failure does not stop the
            // readers after it.
            var item = Assert.Single(Collect(ItemId.All));
            Assert.Equal("USB Reader 0", item.Data.Name);
        }

        /// <summary>
        /// The cast requires Agent.Collect to return a List; any other collection type throws
        /// InvalidCastException here.
        /// </summary>
        private static List<CollectionDatatypeItem<SmartCardReaderData>> Collect(ItemId itemId) =>
            (List<CollectionDatatypeItem<SmartCardReaderData>>)Agent.Collect(itemId);

        private static object Device(string classGuid, string deviceId, string name, string busReportedDeviceDesc) =>
            new { ClassGuid = classGuid, DeviceId = deviceId, Name = name, BusReportedDeviceDesc = busReportedDeviceDesc };

        private static object Reader(string name, string vendorName, string vendorIfdType, string vendorIfdSerialNo) =>
            new { Name = name, VendorName = vendorName, VendorIfdType = vendorIfdType, VendorIfdSerialNo = vendorIfdSerialNo };

        private static void UseMachine(object[] devices, object[] readers)
        {
            // Every call overwrites the same file, so a test sees only the machine it set up last.
            string path = Path.Combine(Path.GetTempPath(), "smartcard-test-machine.json");
            File.WriteAllText(path, JsonSerializer.Serialize(new { Devices = devices, Readers = readers }));
            Environment.SetEnvironmentVariable("SMARTCARD_SYSTEM", path);
        }
    }
}
