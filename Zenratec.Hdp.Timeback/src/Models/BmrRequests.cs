namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// Request to install a driver from its INF file.
/// </summary>
public class InstallDriverRequest
{
    public required string InfPath { get; set; }
}

/// <summary>
/// Request to run wpeutil: "reboot" or "shutdown".
/// </summary>
public class WpeUtilRequest
{
    public required string Operation { get; set; }
}

/// <summary>
/// Request to set the addresses of a network adapter: ConfigType "manual" for static addresses,
/// "dhcp" for automatic ones.
/// </summary>
public class SetNetworkRequest
{
    public required string Caption { get; set; }
    public required string ConfigType { get; set; }
    public string[] IpAddresses { get; set; } = [];
    public string[] SubnetMasks { get; set; } = [];
    public string[] DefaultGateways { get; set; } = [];
    public string[] DnsServers { get; set; } = [];
}
