namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// Device info.
/// </summary>
public class DeviceInfo
{
    /// <summary> Computer name </summary>
    public string DeviceName { get; set; } = "";
    /// <summary> Operating system name </summary>
    public string OsName { get; set; } = "";
    /// <summary> Product id that identifies the machine </summary>
    public string ProductId { get; set; } = "";
    /// <summary> 0 for Windows' product id, 1 for the failover id </summary>
    public int ProductIdStatus { get; set; }
    /// <summary> Agent version </summary>
    public VersionInfo? Timeback { get; set; }
    /// <summary> Offset of the local time zone from UTC, in minutes </summary>
    public int TimezoneOffset { get; set; }
    /// <summary> Network adapters </summary>
    public NetworkAdapterInfo[] NetworkAdapters { get; set; } = [];
    /// <summary> Disks </summary>
    public DiskInfo[] Disks { get; set; } = [];
}
