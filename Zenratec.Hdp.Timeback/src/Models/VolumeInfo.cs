namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// Volume info.
/// </summary>
public class VolumeInfo
{
    /// <summary> Filesystem </summary>
    public int Filesystem { get; set; } = -1;
    /// <summary> Whether compressed or not </summary>
    public bool Compressed { get; set; }
    /// <summary> Whether read only or not </summary>
    public bool IsReadOnly { get; set; }
    /// <summary> Is system volume </summary>
    public bool IsSystemVolume { get; set; }
    /// <summary> The GUID (excluding surrounding curly-brackets) </summary>
    public string Guid { get; set; } = "";
    /// <summary> The volume's drive letter (if any) </summary>
    public string DriveLetter { get; set; } = "";
    /// <summary> The volume's volume label (name) </summary>
    public string Name { get; set; } = "";
    /// <summary> Total capacity (bytes) </summary>
    public long Capacity { get; set; } = -1;
    /// <summary> Volume free space (bytes) </summary>
    public long FreeSize { get; set; } = -1;
    /// <summary> The mount points / folders of the volume. </summary>
    /// <remarks> Does not include any drive letters. </remarks>
    public string[] MountedFolders { get; set; } = [];
}
