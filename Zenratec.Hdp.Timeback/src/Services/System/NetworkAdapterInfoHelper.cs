/*
 * Turns a NetworkInterface into NetworkAdapterInfo by joining it to the WMI Win32_NetworkAdapter
 * caption with the same MAC address. The constructor queries WMI once and builds the
 * MAC-to-caption map. Each later GetNetworkAdapterInfo call looks up that map and adds the gateway
 * and a readable speed.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Utils;

namespace Zenratec.Hdp.Timeback.Services.System;

internal partial class NetworkAdapterInfoHelper
{
    private readonly Dictionary<string, string> captionMap = new();

    public NetworkAdapterInfoHelper()
    {
        var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter");
        foreach (ManagementObject wmiObject in searcher.Get())
        {
            var macAddress = wmiObject.Properties["MACAddress"].Value?.ToString();
            // Adapters without a MAC or caption can't be matched, so they are skipped; if two
            // share a MAC, the last one wins.
            if (string.IsNullOrEmpty(macAddress)) continue;

            var caption = wmiObject.Properties["Caption"].Value?.ToString();
            if (!string.IsNullOrEmpty(caption)) captionMap[macAddress] = caption;
        }
    }

    public NetworkAdapterInfo? GetNetworkAdapterInfo(NetworkInterface ni)
    {
        var ipv4 = NetworkUtils.GetIpv4Addresses(ni);
        if (ipv4.Length == 0) return null;

        var macAddress = NetworkUtils.GetMacAddress(ni);
        // The MAC text from NetworkUtils must match WMI's MACAddress format, or the adapter is
        // dropped.
        if (!captionMap.TryGetValue(macAddress, out var caption)) return null;

        return new NetworkAdapterInfo
        {
            Caption = caption,
            DisplayName = CaptionPattern().Replace(caption, ""),
            InterfaceName = ni.Name,
            Ipv4Address = ipv4,
            MacAddress = macAddress,
            DefaultGateway = GetGateway(ni),
            Speed = GetSpeed(ni.Speed)
        };
    }

    private string? GetGateway(NetworkInterface ni)
    {
        var ipProp = ni.GetIPProperties();
        if (ipProp is null) return null;

        var gateways = ipProp.GatewayAddresses;
        if (gateways is null) return null;

        return gateways.Select(x => x.Address.ToString()).FirstOrDefault();
    }

    private string GetSpeed(long bps)
    {
        string[] prefixes = ["b", "K", "M", "G"];
        var prefix = 0;

        var speed = (double)bps;
        // Divides by 1000 until below 1000 or the prefixes run out; 2500000000 gives "2.5 Gbps".
        for (; speed >= 1000 && prefix < prefixes.Length - 1; prefix++) speed /= 1000;

        return $"{speed:0.#} {prefixes[prefix]}bps";
    }

    /// <summary>
    /// Removes bracketed parts, such as a leading index, from the caption for display.
    /// </summary>
    [GeneratedRegex(@"\[.*?\]\s*")]
    private static partial Regex CaptionPattern();
}
