/*
 * Checks whether this machine's main IPv4 address still matches the hostname recorded in the
 * inventory and, if not, can push the new address to the inventory. Handle reads the inventory,
 * finds the inventory interface whose IPv4 equals the hostname, maps that interface's MAC to a
 * local network interface, and compares the interface's first IPv4 address with the hostname.
 * IgnoreTooCloseEvent is a separate debounce check that callers can use before Handle.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using System.Net.NetworkInformation;
using Zenratec.Hdp.Timeback.Utils;

namespace Zenratec.Hdp.Timeback.Events {
    internal class IpChangeEventHandler {
        /// <summary>
        /// Static, so one timestamp is shared by all instances; MinValue lets the first call
        /// through.
        /// </summary>
        private static DateTime lastTriggerTime = DateTime.MinValue;

        private ILogger logger;

        public IpChangeEventHandler (ILogger logger) {
            this.logger = logger;
        }

        [MethodImpl (MethodImplOptions.Synchronized)]
        public bool IgnoreTooCloseEvent () {
            DateTime now = DateTime.Now;
            double interval = (now - lastTriggerTime).TotalSeconds;
            if (interval <= 10) {
                return true;
            } else {
                lastTriggerTime = now;
                return false;
            }
        }

        /// <summary>
        /// Returns null when there is no inventory, the hostname when nothing changed, or else the
        /// new address; exceptions from the lookups propagate to the caller.
        /// </summary>
        public string Handle (bool update = true) {
            var inventory = HdpUtils.GetInventory ();
            if (inventory == null) {
                return null;
            }

            var mainMacAddress = FindMainMacAddress (inventory);
            var networkInterface = FindNetworkInterface (mainMacAddress);
            var ipAddress = GetIpv4Address (networkInterface);
            string currentIp = (string) inventory.hostname;
            // The inventory hostname holds an IP address, so the two strings are compared
            // directly.
            if (currentIp.Equals (ipAddress)) {
                logger.LogInformation ("The changed network interface is not selected by the inventory.");
                return currentIp;
            }

            logger.LogInformation ($"Inventory IP changed: {currentIp} -> {ipAddress}.");

            // At some cases the update is just to verify the IP address not to change the inventory data,
            // so provide an option to skip updating.
            if (update) {
                UpdateInventory (inventory, ipAddress);
            }
            return ipAddress;
        }

        private string FindMainMacAddress (dynamic inventory) {
            string ipAddress = (string) inventory.hostname;
            foreach (dynamic ni in inventory.network_interfaces) {
                if (((string) ni.ipv4_address).Equals (ipAddress)) {
                    return (string) ni.mac_address;
                }
            }
            // Reached when no listed interface carries the hostname's IPv4, so the changed
            // interface cannot be identified.
            throw new Exception ("Could not find a main mac address.");
        }

        private NetworkInterface FindNetworkInterface (string macAddress) {
            foreach (NetworkInterface ni in NetworkUtils.GetNetworkInterfaces ()) {
                // Plain string equality, so the inventory MAC must use the same format as
                // NetworkUtils.GetMacAddress.
                if (NetworkUtils.GetMacAddress (ni).Equals (macAddress)) {
                    return ni;
                }
            }
            throw new Exception ("Could not find a network interface of mac address: " + macAddress + ".");
        }

        private string GetIpv4Address (NetworkInterface ni) {
            string[] addresses = NetworkUtils.GetIpv4Addresses (ni);
            if (addresses.Length == 0) {
                throw new Exception ("No IPv4 address is set to the network interface.");
            }
            // Only the first IPv4 address counts when the interface has several.
            return addresses[0];
        }

        private void UpdateInventory (dynamic inventory, string ipAddress) {
            var proxy = Application.GetService<Services.Interfaces.IHdpProxyService>();
            // The PUT body keeps the inventory's existing route_mode and replaces only the
            // address.
            var req = new Models.HdpApiRequest {
                Method = "PUT",
                Endpoint = "/timeback/inventories/" + (string) inventory.uuid + "/networks",
                Payload = JsonSerializer.Serialize(new { route_mode = (int)inventory.route_mode, address = ipAddress }),
            };
            var response = proxy.InvokeApi(req);
            if (!response.IsSuccess)
            {
                // The response text becomes the exception message, so a failed update makes Handle
                // throw instead of returning the address.
                throw new Exception(response.ToString());
            }
        }
    }
}
