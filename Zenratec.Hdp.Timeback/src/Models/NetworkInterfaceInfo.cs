using System.Net.NetworkInformation;
using Zenratec.Hdp.Timeback.Utils;

namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// The IPv4 interface index and addresses of a network interface.
/// </summary>
public class NetworkInterfaceInfo
{
    public NetworkInterfaceInfo(NetworkInterface ni)
    {
        Index = ni.GetIPProperties().GetIPv4Properties().Index;
        Ipv4Addresses = NetworkUtils.GetIpv4Addresses(ni);
    }

    public int Index { get; }

    public string[] Ipv4Addresses { get; }
}
