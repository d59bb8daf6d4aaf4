using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Zenratec.Hdp.Timeback.Utils;

internal static class NetworkUtils
{
    /// <summary>
    /// Every adapter, including those that are down.
    /// </summary>
    public static NetworkInterface[] GetAllNetworkInterfaces() => NetworkInterface.GetAllNetworkInterfaces();

    /// <summary>
    /// The adapters that are up, loopback aside.
    /// </summary>
    public static NetworkInterface[] GetAvailableNetworkInterfaces()
    {
        return GetAllNetworkInterfaces()
            .Where(ni => ni.OperationalStatus == OperationalStatus.Up &&
                         ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .ToArray();
    }

    public static NetworkInterface[] GetNetworkInterfaces() => GetAvailableNetworkInterfaces();

    public static string[] GetIpv4Addresses(NetworkInterface ni)
    {
        return ni.GetIPProperties().UnicastAddresses
            .Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(x => x.Address.ToString())
            .ToArray();
    }

    /// <summary>
    /// The MAC address as WMI writes it, e.g. "00:1A:2B:3C:4D:5E".
    /// </summary>
    public static string GetMacAddress(NetworkInterface ni)
    {
        return string.Join(":", ni.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
    }
}
