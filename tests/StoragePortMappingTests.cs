/*
 * Tests StoragePortMapping and usb_hub_info.HubName with hand-built device and storage records.
 * Match pairs each device with a storage whose devicePath equals its instanceId and fills the ref
 * array. GetDetialInfo then prints that array, and its output is captured by swapping Console.Out.
 * The assertions show that VID and PID come from the middle part of the instance ID, split on
 * backslashes.
 */
using System;
using System.IO;
using DeviceIO;
using Xunit;

// GetDetialInfo writes to the process-wide Console, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class StoragePortMappingTests
    {
        /// <summary>
        /// The middle part "VID_0781&amp;PID_5567" is where the expected "0781" and "5567" come
        /// from.
        /// </summary>
        private const String InstanceId = "USB\\VID_0781&PID_5567\\4C530001";

        /// <summary>
        /// Hub 1 and port 3 are fixed so the tests can read them back from the match.
        /// </summary>
        private static usb_dev_info Device(String instanceId)
        {
            usb_dev_info dev = new usb_dev_info();
            dev.instanceId = instanceId;
            dev.hubIdx = 1;
            dev.portIdx = 3;
            return dev;
        }

        private static usb_storage_info Storage(String devicePath, String storagePath)
        {
            usb_storage_info storage = new usb_storage_info();
            storage.devicePath = devicePath;
            storage.storage_device_path = storagePath;
            return storage;
        }

        /// <summary>
        /// Console.Out is restored in finally even if printing throws, so later tests keep the real
        /// output.
        /// </summary>
        private static String PrintedBy(usb_port_device_info[] port_devs)
        {
            TextWriter stdout = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                StoragePortMapping.GetDetialInfo(port_devs);
            }
            finally
            {
                Console.SetOut(stdout);
            }
            return printed.ToString();
        }

        [Fact]
        public void Match_ThenGetDetialInfo_PrintsTheMatchedDevice()
        {
            usb_port_device_info[] port_devs = null;

            // The first storage does not match, which shows that matches are found beyond the
            // first entry.
            StoragePortMapping.Match(new[] { Device(InstanceId) },
                new[] { Storage("SCSI\\DISK\\0", "\\\\.\\PhysicalDrive0"), Storage(InstanceId, "\\\\.\\PhysicalDrive2") },
                ref port_devs);

            usb_port_device_info port = Assert.Single(port_devs);
            Assert.Equal(1, port.deviceHubId);
            Assert.Equal(3, port.devicePortId);
            Assert.Equal("0781", port.deviceVid);
            Assert.Equal("5567", port.devicePid);
            Assert.Equal("\\\\.\\PhysicalDrive2", port.storagePath);
            // One line per match: hub, port, VID, PID and storage path, separated by single
            // spaces.
            Assert.Equal("Hub 1 Port 3 VID 0781 PID 5567 \\\\.\\PhysicalDrive2" + Environment.NewLine, PrintedBy(port_devs));
        }

        [Fact]
        public void Match_IsCaseSensitiveAndGivesEmptyArrayWithoutMatch()
        {
            usb_port_device_info[] port_devs = null;

            // The IDs differ only in letter case, so nothing matches and the result is an empty
            // array rather than null.
            StoragePortMapping.Match(new[] { Device(InstanceId) }, new[] { Storage(InstanceId.ToLower(), "\\\\.\\PhysicalDrive2") }, ref port_devs);

            Assert.NotNull(port_devs);
            Assert.Empty(port_devs);
        }

        [Fact]
        public void Match_TakesOnlyTheFirstMatchingStorage()
        {
            usb_port_device_info[] port_devs = null;

            // Both storages match, but only the first path is kept.
            StoragePortMapping.Match(new[] { Device(InstanceId) },
                new[] { Storage(InstanceId, "\\\\.\\PhysicalDrive2"), Storage(InstanceId, "\\\\.\\PhysicalDrive3") },
                ref port_devs);

            Assert.Equal("\\\\.\\PhysicalDrive2", Assert.Single(port_devs).storagePath);
        }

        [Fact]
        public void Match_InstanceIdWithTooFewParts_Throws()
        {
            usb_port_device_info[] port_devs = null;

            // "USB" has no backslash parts beyond the first, so the VID/PID extraction throws out
            // of Match.
            Assert.Throws<IndexOutOfRangeException>(() =>
                StoragePortMapping.Match(new[] { Device("USB") }, new[] { Storage("USB", "\\\\.\\PhysicalDrive2") }, ref port_devs));
        }

        [Theory]
        [InlineData(1, "USB RootHub  ")]
        [InlineData(2, "USB RootHub20")]
        [InlineData(3, "USB RootHub30")]
        [InlineData(4, "External Hub ")]
        [InlineData(5, "Other")]
        public void HubName_FollowsHubType(int hubType, String expected)
        {
            usb_hub_info hub = new usb_hub_info();
            hub.hub_type = hubType;

            Assert.Equal(expected, hub.HubName);
        }

        [Fact]
        public void GetDetialInfo_Null_PrintsNothing()
        {
            // A null array prints nothing and does not throw.
            Assert.Equal("", PrintedBy(null));
        }
    }
}
