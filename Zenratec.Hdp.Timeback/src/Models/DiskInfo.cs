namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// Disk info.
/// </summary>
public class DiskInfo
{
    /// <summary> Disk number </summary>
    public int Number { get; set; } = -1;
    /// <summary> Bytes per sector </summary>
    public int SectorSize { get; set; } = -1;
    /// <summary> Plug and Play device id </summary>
    public string DeviceId { get; set; } = "";
    /// <summary> Model name </summary>
    public string ModelName { get; set; } = "";
    /// <summary> Type, see <see cref="DiskTypeEnum"/> </summary>
    public int DiskType { get; set; } = -1;
    /// <summary> Whether the disk is an external hard disk </summary>
    public bool IsExternal { get; set; }
    /// <summary> Size (bytes) </summary>
    public long Size { get; set; } = -1;
    /// <summary> MBR signature or GPT disk id </summary>
    public string UniqueId { get; set; } = "";
    /// <summary> State, see <see cref="DiskStateEnum"/> </summary>
    public int State { get; set; } = -1;
    /// <summary> Backing file of a virtual disk </summary>
    public string VirtualDiskLocation { get; set; } = "";
    /// <summary> Partitions </summary>
    public PartitionInfo[] Partitions { get; set; } = [];
}

/// <summary> Disk type; UNKNOWN is below 0. </summary>
public enum DiskTypeEnum
{
    UNKNOWN = -1,
    HARD_DISK = 1,
    DYNAMIC_DISK = 2,
    REMOVABLE_RIGID_DISK = 3,
}

/// <summary> Disk state. </summary>
public enum DiskStateEnum
{
    UNKNOWN = -1,
    ONLINE = 1,
    OFFLINE = 2,
}

/// <summary> Partition style. </summary>
public enum PartitionStyleEnum
{
    UNKNOWN = -1,
    MBR = 1,
    GPT = 2,
    RAW = 3,
}

/// <summary> Partition type. </summary>
public enum PartitionTypeEnum
{
    UNKNOWN = -1,
    NTFS_PARTITION = 1,
    BASIC_DATA_PARTITION = 2,
    EFI_PARTITION = 3,
    MSR_PARTITION = 4,
    WINRE_PARTION = 5,
}
