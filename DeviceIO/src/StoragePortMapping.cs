/*
 * Pairs USB devices, each known by hub and port index, with storage entries by matching a device's
 * instanceId to a storage devicePath exactly. Each pair becomes a port record with hub, port,
 * storage path, and vendor and product ids parsed from the instance id. Match hands its records
 * back through a ref array, and GetDetialInfo prints such an array, one console line per record.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceIO
{
    public struct usb_hub_info
    {
        public string devicePath;
        public int hub_id;
        public int hub_type;
        public int port_num;
        public bool is_bus_power;

        /// <summary>
        /// hub_type values 1 to 4 map to fixed labels, padded with trailing spaces to one width;
        /// any other value gives "Other".
        /// </summary>
        public string HubName
        {
            get
            {
                string HubName = "";
                if (this.hub_type == 1)
                {
                    HubName = "USB RootHub  ";
                }
                else if (this.hub_type == 2)
                {
                    HubName = "USB RootHub20";
                }
                else if (this.hub_type == 3)
                {
                    HubName = "USB RootHub30";
                }
                else if (this.hub_type == 4)
                {
                    HubName = "External Hub ";
                }
                else
                {
                    HubName = "Other";
                }
                return HubName;
            }
        }
    }

    public struct usb_dev_info
    {
        public string instanceId;
        public int hubIdx;
        public int portIdx;
    }

    public struct usb_storage_info
    {
        public string devicePath;
        public string storage_device_path;
    }

    public struct usb_port_device_info
    {
        public int deviceHubId;
        public int devicePortId;
        public string storagePath;
        public string deviceVid;
        public string devicePid;
    }

    public class StoragePortMapping
    {
        /// <summary>
        /// Only the first storage entry that matches a device is used, and devices with no match
        /// produce no record. port_devs is always replaced, even with an empty array.
        /// </summary>
        public static void Match(usb_dev_info[] usbdevs, usb_storage_info[] storages, ref usb_port_device_info[] port_devs)
        {
            List<usb_port_device_info> ports = new List<usb_port_device_info>();
            for (int i = 0; i < usbdevs.Length; i++)
            {
                for (int w = 0; w < storages.Length; w++)
                {
                    if (usbdevs[i].instanceId == storages[w].devicePath)
                    {
                        usb_port_device_info port = new usb_port_device_info();
                        port.deviceHubId = usbdevs[i].hubIdx;
                        port.devicePortId = usbdevs[i].portIdx;
                        port.storagePath = storages[w].storage_device_path;
                        // For an id such as USB\VID_1234&PID_5678\X, the second backslash segment
                        // splits on '_' into VID, 1234&PID and 5678, giving VID 1234 and PID 5678.
                        // Ids with fewer segments throw IndexOutOfRangeException.
                        string[] instance_info = usbdevs[i].instanceId.Trim().Split('\\');
                        string[] instance_id = instance_info[1].Trim().Split('_');
                        port.deviceVid = instance_id[1].Substring(0, 4);
                        port.devicePid = instance_id[2];
                        ports.Add(port);
                        break;
                    }
                }
            }

            port_devs = ports.ToArray();
        }

        public static void GetDetialInfo(usb_port_device_info[] port_devs)
        {
            // A null array is treated as empty, so nothing is printed.
            int num = 0;
            if (port_devs == null)
                num = 0;
            else
                num = port_devs.Length;
            for (int i = 0; i < num; i++)
            {
                Console.WriteLine("Hub " + port_devs[i].deviceHubId + " Port " + port_devs[i].devicePortId + " VID " + port_devs[i].deviceVid
                    + " PID " + port_devs[i].devicePid + " " + port_devs[i].storagePath);
            }
        }
    }
}
