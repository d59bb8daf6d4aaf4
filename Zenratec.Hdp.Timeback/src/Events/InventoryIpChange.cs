/*
 * Matches the inventory's hostname to one of its listed adapters. It then finds the local network
 * interface with that adapter's MAC address and reads that interface's current IPv4 address. The
 * constructor runs these lookups in order and throws if either match fails.
 */
using Zenratec.Hdp.Timeback.Utils;
using System.Net.NetworkInformation;

namespace Zenratec.Hdp.Timeback.Events
{
	internal class InventoryIpChange
	{
		private dynamic inventory;

		public InventoryIpChange(dynamic inventory)
		{
			this.inventory = inventory;

			var mainMacAddress = FindMainMacAddress(inventory);
			NetAdapter = FindNetworkInterface(mainMacAddress);
			// NewIp is null when the interface is not Up or has no IPv4 address; when there are
			// several, only the first is used.
			NewIp = GetIpv4Address(NetAdapter);
		}

		/// <summary>
		/// Read from the inventory on every access, so it gives the recorded address rather than
		/// the live one.
		/// </summary>
		public string OriginalIp => (string)inventory.hostname;
		public string? NewIp { get; }
		public NetworkInterface NetAdapter { get; }
		private string FindMainMacAddress(dynamic inventory)
		{
			// The hostname is compared as a string against each adapter's ipv4_address, and the
			// first match wins.
			var ipAddress = (string)inventory.hostname;
			foreach (var adapter in inventory.network_interfaces)
				if ((string)adapter.ipv4_address == ipAddress)
					return (string)adapter.mac_address;

			throw new Exception("Could not find a main mac address.");
		}

		private NetworkInterface FindNetworkInterface(string macAddress)
		{
			foreach (var ni in Utils.NetworkUtils.GetAllNetworkInterfaces())
				if (Utils.NetworkUtils.GetMacAddress(ni).Equals(macAddress))
					return ni;

			throw new Exception($"Could not find a network interface of MAC address: {macAddress}.");
		}

		private string? GetIpv4Address(NetworkInterface ni)
		{
			if (ni.OperationalStatus != OperationalStatus.Up)
				return null;

			var ips = Utils.NetworkUtils.GetIpv4Addresses(ni);
			if (ips.Length == 0)
				return null;

			return ips[0];
		}
	}
}
