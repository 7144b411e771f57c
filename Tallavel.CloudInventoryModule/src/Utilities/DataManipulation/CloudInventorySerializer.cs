/*
 * Turns inventory model objects into JSON API entries for the cloud inventory payload, one entry
 * per item. Each serializer follows the same shape: args[0] is the action string, and the entry
 * gets the payload's resource name, a link to this device and an agent_entry_id taken from the
 * item. A "delete" action stops there; several types also stop after their changeable fields on
 * "update"; any other action gets the full attribute set. Fields in the schema that the scan does
 * not fill are sent as null. CloudApi uses the single shared instance from Instance for full
 * scans.
 */
using Tallavel.InventoryModule.Storage;
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Newtonsoft.Json.Serialization;
using OperatingSystem = Tallavel.InventoryModule.Storage.Models.OperatingSystem;
using Tallavel.Utilities.JSON;
using Tallavel.InventoryModule.Utilities.DataScrubber;
using Tallavel.Utilities;
using Tallavel.Storage;

namespace Tallavel.CloudInventoryModule.Utilities.DataManipulation
{
    public class CloudInventorySerializer: BaseSerializer
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static CloudInventorySerializer _instance;
        /// <summary>
        /// Created on the first access and returned unchanged after that.
        /// </summary>
        public static CloudInventorySerializer Instance {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }

                _logger.Debug("New cloud inventory serializer created");
                _instance = new CloudInventorySerializer();
                return _instance;
            }
        }
        /// <summary>
        /// T and Z are not format specifiers, so they are written as literal characters. The value
        /// is formatted as it stands; nothing here converts it to UTC.
        /// </summary>
        private const string DATE_TO_STRING_FORMAT = "yyyy-MM-ddTHH:mm:ssZ";
        private static readonly string _networkInterfaceDelimiter = " ";

        /// <summary>
        /// Serialization for antivirus products, following the inventory payload schema.
        /// </summary>
        public override JsonApiEntry SerializeAntivirus(Antivirus antivirus, params object[] args)
        {
            // args must hold a string at index 0; a missing argument or a value of another type
            // throws before any entry is built.
            String inventoryAction = (String) args[0];
            var jsonApiEntry = new JsonApiEntry("antivirus", "inventory", null, inventoryAction);

            // The link is added before the delete check, so delete entries also carry it.
            AddDeviceRelationship(jsonApiEntry);

            jsonApiEntry.SetAttribute("agent_entry_id", antivirus.Id());

            // The comparison is exact and case-sensitive; only the literal "delete" takes this
            // path.
            if (inventoryAction == "delete")
            {
                return jsonApiEntry;
            }

            jsonApiEntry.SetAttribute("name", antivirus.DisplayName);
            // The vendor is the text before the first space: "X Y" gives "X". A name without
            // spaces is used whole, and a null DisplayName gives null.
            jsonApiEntry.SetAttribute("vendor", antivirus.DisplayName?.Split(' ').DefaultIfEmpty(null).First());
            jsonApiEntry.SetAttribute("version", null);
            // Always sent as the fixed string "false", whatever the product's state.
            jsonApiEntry.SetAttribute("out_of_date", "false");
            jsonApiEntry.SetAttribute("active", null);
            jsonApiEntry.SetAttribute("expires_on", null);
            jsonApiEntry.SetAttribute("path_to_installation", antivirus.PathToSignedProductExe);

            return jsonApiEntry;
        }

        /// <summary>
        /// Serialization for pieces of hardware, following the inventory payload schema.
        /// </summary>
        public override JsonApiEntry SerializeBattery(Battery battery, params object[] args)
        {
            String inventoryAction = (String)args[0];
            // Batteries, monitors and printers share the peripheral resource. They are told apart
            // by the type attribute, which is set only when the action is neither delete nor
            // update.
            var jsonApiEntry = new JsonApiEntry("peripheral", "inventory", null, inventoryAction);

            AddDeviceRelationship(jsonApiEntry);

            jsonApiEntry.SetAttribute("agent_entry_id", battery.Id());

            if (inventoryAction == "delete")
            {
                return jsonApiEntry;
            }

            jsonApiEntry.SetAttribute("vendor_id", null);
            jsonApiEntry.SetAttribute("name", battery.Name);
            jsonApiEntry.SetAttribute("description", battery.Caption);
            jsonApiEntry.SetAttribute("manufacturer", null);
            jsonApiEntry.SetAttribute("version", null);

            // An update sends only the descriptive fields set above; hardware_id and type follow
            // only for other actions.
            if (inventoryAction == "update")
            {
                return jsonApiEntry;
            }

            jsonApiEntry.SetAttribute("hardware_id", battery.DeviceId);
            jsonApiEntry.SetAttribute("type", "battery");

            return jsonApiEntry;
        }

        /// <summary>
        /// Serialization for logical disks, following the inventory payload schema.
        /// </summary>
        public override JsonApiEntry SerializeLogicalDisk(LogicalDisk logicalDisk, params object[] args)
        {
            String inventoryAction = (String)args[0];
            // args[1] must be a boxed int. It is used only for the disk link, but it is read
            // before the delete check, so every action, delete included, needs it.
            int hardDiskId = (int)args[1];
            var jsonApiEntry = new JsonApiEntry("partition", "inventory", null, inventoryAction);

            AddDeviceRelationship(jsonApiEntry);

            jsonApiEntry.SetAttribute("agent_entry_id", logicalDisk.Id());

            if (inventoryAction == "delete")
            {
                return jsonApiEntry;
            }

            // Size and free space are passed on as the model holds them; no unit conversion
            // happens here.
            jsonApiEntry.SetAttribute("size", logicalDisk.Size);
            jsonApiEntry.SetAttribute("free_space", logicalDisk.FreeSpace);
            jsonApiEntry.SetAttribute("file_system_type", logicalDisk.FileSystem);

            // An update carries only size, free space and file system; the name and the disk link
            // are sent only for other actions.
            if (inventoryAction == "update")
            {
                return jsonApiEntry;
            }

            jsonApiEntry.SetAttribute("name", logicalDisk.Name);

            // The link is a bare disk entry with no action that holds only agent_entry_id, set
            // from args[1].
            var relationship = new JsonApiEntry("disk", "inventory", null, null);
            var diskRelationship = new JsonApiRelationship();
            relationship.SetAttribute("agent_entry_id", hardDiskId);
            diskRelationship.Add(relationship);
            jsonApiEntry.SetRelationship("disk", diskRelationship);

            return jsonApiEntry;
        }

        /// <summary>
        /// Serialization for desktop monitors, following the inventory payload schema.
        /// </summary>
        public override JsonApiEntry SerializeDesktopMonitor(DesktopMonitor desktopMonitor, params object[] args)
        {
            String inventoryAction = (String)args[0];
            var jsonApiEntry = new JsonApiEntry("peripheral", "inventory", null, inventoryAction);

            AddDeviceRelationship(jsonApiEntry);

            jsonApiEntry.SetAttribute("agent_entry_id", desktopMonitor.Id());

            if (inventoryAction == "delete")
            {
                return jsonApiEntry;
            }

            jsonApiEntry.SetAttribute("vendor_id", null);
            jsonApiEntry.SetAttribute("manufacturer", null);
            jsonApiEntry.SetAttribute("version", null);
            jsonApiEntry.SetAttribute("name", desktopMonitor.Name);
            // MonitorType is sent as the description.
            jsonApiEntry.SetAttribute("description", desktopMonitor.MonitorType);

            if (inventoryAction == "update")
            {
                return jsonApiEntry;
            }

            jsonApiEntry.SetAttribute("type", "monitor");
            jsonApiEntry.SetAttribute("hardware_id", desktopMonitor.PnpDeviceId);

            return jsonApiEntry;
        }

        /// <summary>
        /// Serialization for physical disks, following the inventory payload schema.
        /// </summary>
        public override JsonApiEntry SerializePhysicalDisk(PhysicalDisk physicalDisk, params object[] args)
        {
            String inventoryAction = (String)args[0];
            // Physical disks are what partition entries point to through their disk relationship.
            var jsonApiEntry = new JsonApiEntry("disk", "inventory", null, inventoryAction);

            AddDeviceRelationship(jsonApiEntry);

            jsonApiEntry.SetAttribute("agent_entry_id", physicalDisk.Id());

            if (inventoryAction == "delete")
            {
                return jsonApiEntry;
            }

            // There is no update cutoff here, so an update sends every field again. The disk's
            // name is its Index as text, so index 0 gives "0".
            jsonApiEntry.SetAttribute("name", physicalDisk.Index.ToString());
            jsonApiEntry.SetAttribute("interface", physicalDisk.InterfaceType);
            jsonApiEntry.SetAttribute("size", physicalDisk.Size);
            jsonApiEntry.SetAttribute("file_system_type", null);
            jsonApiEntry.SetAttribute("manufacturer", physicalDisk.Manufacturer);
            jsonApiEntry.SetAttribute("model", physicalDisk.Model);
            jsonApiEntry.SetAttribute("serial_number", physicalDisk.SerialNumber);
            jsonApiEntry.SetAttribute("firmware", physicalDisk.FirmwareRevision);
            // free_space reports the disk's unpartitioned space.
            jsonApiEntry.SetAttribute("free_space", physicalDisk.UnpartitionedSpace);
            jsonApiEntry.SetAttribute("failure_prediction", physicalDisk.SmartFailurePredicted);
            jsonApiEntry.SetAttribute("failure_reason", physicalDisk.SmartFailurePredictionReason);

            return jsonApiEntry;
        }

        /// <summary>
        /// Serialization for network interfaces, following the inventory payload schema.
        /// </summary>
        public override JsonApiEntry SerializeNetworkInterfaceEntry(NetworkInterfaceEntry networkInterface, params object[] args)
        {
            String inventoryAction = (String)args[0];
            var jsonApiEntry = new JsonApiEntry("network_adapter", "inventory", null, inventoryAction);

            AddDeviceRelationship(jsonApiEntry);

            jsonApiEntry.SetAttribute("agent_entry_id", networkInterface.Id());

            if (inventoryAction == "delete")
            {
                return jsonApiEntry;
            }

            jsonApiEntry.SetAttribute("name", networkInterface.ServiceName);
            jsonApiEntry.SetAttribute("description", networkInterface.Description);
            // Only the first subnet entry is sent, and a null list gives null.
            jsonApiEntry.SetAttribute("net_mask", networkInterface.IpSubnet?.FirstOrDefault());
            jsonApiEntry.SetAttribute("dns_domain", networkInterface.DnsDomain);
            jsonApiEntry.SetAttribute("dhcp_server", networkInterface.DhcpServer?.ToString());
            // Nullable flags become the strings "true" or "false"; an unknown value stays null and
            // is not turned into false.
            jsonApiEntry.SetAttribute("dhcp_enabled", networkInterface.DhcpEnabled.HasValue ? FormatBoolean(networkInterface.DhcpEnabled.Value) : null);
            jsonApiEntry.SetAttribute("ip_enabled", networkInterface.IpEnabled.HasValue ? FormatBoolean(networkInterface.IpEnabled.Value) : null);
            jsonApiEntry.SetAttribute("mac_address", networkInterface.MacAddress != null ? PhysicalAddressUtility.ToStringWithColons(networkInterface.MacAddress) : null);
            jsonApiEntry.SetAttribute("mtu", null);
            // When there are no DNS servers, dns_servers is not set at all rather than set to an
            // empty list.
            if (networkInterface.DnsServerSearchOrder != null && networkInterface.DnsServerSearchOrder.Any())
            {
                jsonApiEntry.SetAttribute("dns_servers", networkInterface.DnsServerSearchOrder.Select((s) => s.ToString()).ToList());
            }
            
            if (networkInterface.DefaultIpGateway != null)
            {
                jsonApiEntry.SetAttribute("gateway", String.Join(_networkInterfaceDelimiter, networkInterface.DefaultIpGateway.ToString()));
            }

            // With no IP addresses the entry ends here, so net_connection_id and both address
            // lists are not set; this holds for updates too.
            if (networkInterface.IpAddress == null || !networkInterface.IpAddress.Any())
            {
                return jsonApiEntry;
            }

            jsonApiEntry.SetAttribute("net_connection_id", networkInterface.NetConnectionId);

            var ipv4Addresses = new List<String>();
            var ipv6Addresses = new List<String>();
            // Each address goes into the IPv4 list or the IPv6 list; any other kind is logged and
            // dropped. Both lists are set even when they are empty.
            foreach (var ip in networkInterface.IpAddress)
            {
                if (NetworkAddressUtility.IsIPv4(ip))
                {
                    ipv4Addresses.Add(ip.ToString());
                }
                else if (NetworkAddressUtility.IsIPv6(ip))
                {
                    ipv6Addresses.Add(ip.ToString());
                }
                else
                {
                    _logger.Warn("Encountered a type of IPAddress that is neither ipv4 or ipv6: {0}", ip);
                }
            }

            jsonApiEntry.SetAttribute("ipv4_addresses", ipv4Addresses);
            jsonApiEntry.SetAttribute("ipv6_addresses", ipv6Addresses);

            return jsonApiEntry;
        }

        /// <summary>
        /// Convert a boolean to a lowercase string within a JsonApiEntry
        /// </summary>
        private string FormatBoolean(bool value)
        {
            // bool.ToString gives "True" or "False", so the lowercase text is chosen here instead.
            if (value)
            {
                return "true";
            }
            else
            {
                return "false";
            }
        }

        /// <summary>
        /// Serialization for services, following the inventory payload schema.
        /// </summary>
        public override JsonApiEntry SerializeService(Service service, params object[] args)
        {
            String inventoryAction = (String)args[0];
            var jsonApiEntry = new JsonApiEntry("service", "inventory", null, inventoryAction);

            AddDeviceRelationship(jsonApiEntry);

            jsonApiEntry.SetAttribute("agent_entry_id", service.Id());

            if (inventoryAction == "delete")
            {
                return jsonApiEntry;
            }

            // There is no update cutoff, so updates send name, description, state and status
            // again.
            jsonApiEntry.SetAttribute("name", service.Name);
            jsonApiEntry.SetAttribute("description", service.Description);
            jsonApiEntry.SetAttribute("state", service.State);
            jsonApiEntry.SetAttribute("status", service.Status);

            return jsonApiEntry;
        }

        /// <summary>
        /// Serialization for video controllers, following the inventory payload schema.
        /// </summary>
        public override JsonApiEntry SerializeVideoController(VideoController videoController, params object[] args)
        {
            String inventoryAction = (String)args[0];
            var jsonApiEntry = new JsonApiEntry("video_controller", "inventory", null, inventoryAction);

            AddDeviceRelationship(jsonApiEntry);

            jsonApiEntry.SetAttribute("agent_entry_id", videoController.Id());

            if (inventoryAction == "delete")
            {
                return jsonApiEntry;
            }

            // device_name takes the controller's DeviceId; the display name goes only with actions
            // other than delete and update.
            jsonApiEntry.SetAttribute("device_name", videoController.DeviceId);
            jsonApiEntry.SetAttribute("driver_version", videoController.DriverVersion);
            jsonApiEntry.SetAttribute("driver_date", videoController.DriverDate);
            jsonApiEntry.SetAttribute("video_processor", videoController.VideoProcessor);

            if (inventoryAction == "update")
            {
                return jsonApiEntry;
            }

            jsonApiEntry.SetAttribute("name", videoController.Name);

            return jsonApiEntry;
        }

        /// <summary>
        /// Serialization for printers, following the inventory payload schema.
        /// </summary>
        public override JsonApiEntry SerializePrinter(Printer printer, params object[] args)
        {
            String inventoryAction = (String)args[0];
            var jsonApiEntry = new JsonApiEntry("peripheral", "inventory", null, inventoryAction);

            AddDeviceRelationship(jsonApiEntry);

            jsonApiEntry.SetAttribute("agent_entry_id", printer.Id());

            if (inventoryAction == "delete")
            {
                return jsonApiEntry;
            }

            jsonApiEntry.SetAttribute("vendor_id", null);
            jsonApiEntry.SetAttribute("name", printer.Name);
            // Printers always send a null description, unlike batteries and monitors.
            jsonApiEntry.SetAttribute("description", null);
            jsonApiEntry.SetAttribute("manufacturer", null);
            jsonApiEntry.SetAttribute("version", null);

            if (inventoryAction == "update")
            {
                return jsonApiEntry;
            }

            jsonApiEntry.SetAttribute("hardware_id", printer.DeviceId);
            jsonApiEntry.SetAttribute("type", "printer");

            return jsonApiEntry;
        }

        /// <summary>
        /// Serialization for memory slots, following the inventory payload schema.
        /// </summary>
        public override JsonApiEntry SerializeMemorySlot(MemorySlot memorySlot, params object[] args)
        {
            String inventoryAction = (String)args[0];
            var jsonApiEntry = new JsonApiEntry("memory", "inventory", null, inventoryAction);

            AddDeviceRelationship(jsonApiEntry);

            jsonApiEntry.SetAttribute("agent_entry_id", memorySlot.Id());

            if (inventoryAction == "delete")
            {
                return jsonApiEntry;
            }

            jsonApiEntry.SetAttribute("type", memorySlot.TypeVal());
            // Falls back to Name only when DeviceLocator is null; an empty string is kept as it
            // is.
            jsonApiEntry.SetAttribute("device_locator", memorySlot.DeviceLocator ?? memorySlot.Name);
            jsonApiEntry.SetAttribute("slot_number", null);
            jsonApiEntry.SetAttribute("current_size", memorySlot.Capacity);
            // Both sizes come from Capacity, so current_size and max_size are always equal.
            jsonApiEntry.SetAttribute("max_size", memorySlot.Capacity);

            return jsonApiEntry;
        }

        /// <summary>
        /// Serialization for network users, following the inventory payload schema.
        /// </summary>
        public override JsonApiEntry SerializeNetworkUser(NetworkUser networkUser, params object[] args)
        {
            String inventoryAction = (String)args[0];
            var jsonApiEntry = new JsonApiEntry("user", "inventory", null, inventoryAction);

            AddDeviceRelationship(jsonApiEntry);

            jsonApiEntry.SetAttribute("agent_entry_id", networkUser.Id());

            if (inventoryAction == "delete")
            {
                return jsonApiEntry;
            }

            // There is no update cutoff. Fields the model does not supply, such as login and
            // home_directory, are always sent as null.
            jsonApiEntry.SetAttribute("current", null);
            jsonApiEntry.SetAttribute("home_directory", null);
            // Formatted only when a logon time exists; otherwise the value is null.
            jsonApiEntry.SetAttribute("last_login", networkUser.LastLogon?.ToString(DATE_TO_STRING_FORMAT));
            jsonApiEntry.SetAttribute("licensed", null);
            jsonApiEntry.SetAttribute("login", null);
            jsonApiEntry.SetAttribute("name", networkUser.FullName);
            jsonApiEntry.SetAttribute("number_of_logins", networkUser.NumberOfLogons);
            jsonApiEntry.SetAttribute("primary", null);
            jsonApiEntry.SetAttribute("type", networkUser.UserType);


            return jsonApiEntry;
        }

        /// <summary>
        /// Serialization for software, following the inventory payload schema.
        /// </summary>
        public override JsonApiEntry SerializeSoftware(Software software, params object[] args)
        {
            String inventoryAction = (String)args[0];
            // Software and Product both use the software_installation resource. Software sends
            // every field on update, while a product sends its name only for actions other than
            // delete and update.
            var jsonApiEntry = new JsonApiEntry("software_installation", "inventory", null, inventoryAction);

            AddDeviceRelationship(jsonApiEntry);

            jsonApiEntry.SetAttribute("agent_entry_id", software.Id());

            if (inventoryAction == "delete")
            {
                return jsonApiEntry;
            }

            jsonApiEntry.SetAttribute("name_found", software.DisplayName);
            jsonApiEntry.SetAttribute("version", software.DisplayVersion);
            jsonApiEntry.SetAttribute("vendor", software.Publisher);
            jsonApiEntry.SetAttribute("install_date", software.InstallDate?.ToString(DATE_TO_STRING_FORMAT));

            return jsonApiEntry;
        }

        /// <summary>
        /// Serialization for products, following the inventory payload schema.
        /// </summary>
        public override JsonApiEntry SerializeProduct(Product product, params object[] args)
        {
            String inventoryAction = (String)args[0];
            var jsonApiEntry = new JsonApiEntry("software_installation", "inventory", null, inventoryAction);

            AddDeviceRelationship(jsonApiEntry);

            jsonApiEntry.SetAttribute("agent_entry_id", product.Id());

            if (inventoryAction == "delete")
            {
                return jsonApiEntry;
            }

            // An update sends only the install date, version and vendor.
            jsonApiEntry.SetAttribute("install_date", product.InstallDate?.ToString(DATE_TO_STRING_FORMAT));
            jsonApiEntry.SetAttribute("version", product.Version);
            jsonApiEntry.SetAttribute("vendor", product.Vendor);

            if (inventoryAction == "update")
            {
                return jsonApiEntry;
            }

            jsonApiEntry.SetAttribute("name_found", product.Name);

            return jsonApiEntry;
        }

        /// <summary>
        /// Serialization for operating systems, following the inventory payload schema.
        /// </summary>
        public override JsonApiEntry SerializeOperatingSystem(OperatingSystem operatingSystem, params object[] args)
        {
            String inventoryAction = (String)args[0];
            var jsonApiEntry = new JsonApiEntry("operating_system_instance", "inventory", null, inventoryAction);

            AddDeviceRelationship(jsonApiEntry);

            // The id is the hash of Caption rather than the result of an Id() call. Two entries
            // with the same caption therefore share an id, and a null Caption throws even for
            // delete.
            jsonApiEntry.SetAttribute("agent_entry_id", operatingSystem.Caption.GetHashCode());

            if (inventoryAction == "delete")
            {
                return jsonApiEntry;
            }

            jsonApiEntry.SetAttribute("kernel", null);
            jsonApiEntry.SetAttribute("name_found", operatingSystem.Caption);
            jsonApiEntry.SetAttribute("service_pack_major_version", operatingSystem.ServicePackMajorVersion);
            jsonApiEntry.SetAttribute("service_pack_minor_version", operatingSystem.ServicePackMinorVersion);
            jsonApiEntry.SetAttribute("version", operatingSystem.Version);

            return jsonApiEntry;
        }

        /// <summary>
        /// Inventory payloads send the Guid of the device as a value in the device relationship attribute. This uses
        /// that relationship in order to identify which device the piece of inventory belongs to.
        /// </summary>
        private void AddDeviceRelationship(JsonApiEntry entry)
        {
            // Uses the agent's Guid when the global store exists and Guid.Empty otherwise, so
            // entries built before the store is set still get a link.
            var instanceId = GlobalStore.Instance != null ? GlobalStore.Instance.Guid.ToString() : Guid.Empty.ToString();
            var relationship = new JsonApiEntry("device", "inventory", null, null);
            // The device is identified by the int hash code of the Guid's string form.
            relationship.SetAttribute("agent_entry_id", instanceId.GetHashCode());
            var deviceRelationship = new JsonApiRelationship();
            deviceRelationship.Add(relationship);
            // Each entry gets its own new relationship object, so no two entries share one.
            entry.SetRelationship("device", deviceRelationship);
        }
    }
}
