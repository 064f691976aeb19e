using System;
using DeviceIO;

namespace PortMapping
{
    /// <summary>
    /// Hands DeviceIO one hub, two USB devices on two of its ports and three storages, of which
    /// one belongs to each device and one to neither, then prints the matches.
    /// </summary>
    internal class Program
    {
        public static void Main(String[] args)
        {
            usb_hub_info hub = new usb_hub_info();
            hub.hub_id = 1;
            hub.hub_type = 3;
            hub.port_num = 4;
            Console.WriteLine(hub.HubName);

            usb_dev_info[] usbdevs = new usb_dev_info[2];
            usbdevs[0].instanceId = "USB\\VID_0781&PID_5567\\4C530001";
            usbdevs[0].hubIdx = hub.hub_id;
            usbdevs[0].portIdx = 3;
            usbdevs[1].instanceId = "USB\\VID_0951&PID_1666\\E0D55EA5";
            usbdevs[1].hubIdx = hub.hub_id;
            usbdevs[1].portIdx = 4;

            usb_storage_info[] storages = new usb_storage_info[3];
            storages[0].devicePath = "USB\\VID_0951&PID_1666\\E0D55EA5";
            storages[0].storage_device_path = "\\\\.\\PhysicalDrive1";
            storages[1].devicePath = "USB\\VID_0781&PID_5567\\4C530001";
            storages[1].storage_device_path = "\\\\.\\PhysicalDrive2";
            storages[2].devicePath = "SCSI\\DISK&VEN_ATA\\0000";
            storages[2].storage_device_path = "\\\\.\\PhysicalDrive0";

            usb_port_device_info[] port_devs = null;
            StoragePortMapping.Match(usbdevs, storages, ref port_devs);
            StoragePortMapping.GetDetialInfo(port_devs);
        }
    }
}
