namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// Network adapter info.
/// </summary>
public class NetworkAdapterInfo
{
    /// <summary> WMI caption, e.g. "[00000001] Intel(R) Ethernet" </summary>
    public string Caption { get; set; } = "";
    /// <summary> Caption without its bracketed parts </summary>
    public string DisplayName { get; set; } = "";
    /// <summary> Interface name </summary>
    public string InterfaceName { get; set; } = "";
    /// <summary> IPv4 addresses </summary>
    public string[] Ipv4Address { get; set; } = [];
    /// <summary> MAC address </summary>
    public string MacAddress { get; set; } = "";
    /// <summary> First default gateway, if any </summary>
    public string? DefaultGateway { get; set; }
    /// <summary> Link speed, e.g. "1 Gbps" </summary>
    public string Speed { get; set; } = "";
}
