/*
 * Builds network adapter descriptions by joining .NET network interfaces with WMI adapter records
 * on their MAC address. The constructor queries WMI once and caches MAC-to-caption pairs.
 * GetNetworkAdapterInfo then looks each interface up in that cache, skips it when it has no IPv4
 * address or no cached caption, and adds the first gateway and a formatted link speed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Utils;

namespace Zenratec.Hdp.Timeback.Services;

/// <summary>
/// Implements <see cref="ISystemService.GetNetworkAdapters"/>.
/// </summary>
internal partial class NetworkAdapterInfoHelper
{
    /// <summary>
    /// Keyed by the WMI MACAddress string; when two adapters share a MAC, the one read later wins.
    /// </summary>
    private Dictionary<string, string> captionMap = new();

    /// <summary>
    /// Initializes a new <see cref="NetworkAdapterInfoHelper"/>.
    /// </summary>
    public NetworkAdapterInfoHelper()
    {
        var searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_NetworkAdapter");
        foreach (ManagementBaseObject mo in searcher.Get())
        {
            var mac = mo.Properties["MACAddress"].Value?.ToString();
            // Adapters with no MAC or no caption are never cached, so any interface that matches
            // them yields null.
            if (string.IsNullOrEmpty(mac))
            {
                continue;
            }

            var caption = mo.Properties["Caption"].Value?.ToString();
            if (string.IsNullOrEmpty(caption))
            {
                continue;
            }

            captionMap[mac] = caption;
        }
    }

    /// <summary>
    /// Converts a <see cref="NetworkInterface"/> instance to <see cref="NetworkAdapterInfo"/>.
    /// </summary>
    /// <param name="ni">A <see cref="NetworkInterface"/> object.</param>
    /// <returns>A <see cref="NetworkAdapterInfo"/> object.</returns>
    public NetworkAdapterInfo? GetNetworkAdapterInfo(NetworkInterface ni)
    {
        var ipv4Addresses = NetworkUtils.GetIpv4Addresses(ni);
        if (ipv4Addresses.Length == 0)
        {
            return null;
        }

        var mac = NetworkUtils.GetMacAddress(ni);
        // The dictionary compares keys as exact strings, so the MAC returned here must match the
        // WMI text exactly.
        if (!captionMap.TryGetValue(mac, out string? caption))
        {
            return null;
        }

        // Removes every bracketed segment and the whitespace after it; for example, "[00000001]
        // Intel Adapter" becomes "Intel Adapter".
        var pattern = CaptionPattern();
        return new()
        {
            Caption = caption,
            DisplayName = pattern.Replace(caption, ""),
            InterfaceName = ni.Name,
            Ipv4Address = ipv4Addresses,
            MacAddress = mac,
            DefaultGateway = GetGateway(ni),
            Speed = GetSpeed(ni.Speed),
        };
    }

    private string? GetGateway(NetworkInterface ni)
    {
        var ipProp = ni.GetIPProperties();
        if (ipProp is null)
        {
            return null;
        }

        var gwAddresses = ipProp.GatewayAddresses;
        if (gwAddresses is null)
        {
            return null;
        }

        // Only the first gateway is reported; an empty list gives null.
        return gwAddresses
            .Select(x => x.Address.ToString())
            .FirstOrDefault();
    }

    /// <summary>
    /// Divides by 1000 until the value is under 1000 or the unit is Gbps; for example,
    /// 2,500,000,000 gives "2.5 Gbps", and 10^13 stays "10000 Gbps".
    /// </summary>
    private string GetSpeed(long bps)
    {
        var labels = new[] { "bps", "Kbps", "Mbps", "Gbps" };
        var i = 0;
        double val = bps;
        while (val >= 1000 && i < labels.Length - 1)
        {
            val /= 1000;
            i++;
        }
        return val.ToString("0.#") + " " + labels[i];
    }

    [GeneratedRegex(@"\[.*?\]\s*")]
    private static partial Regex CaptionPattern();
}
