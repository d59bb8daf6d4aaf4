namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// Partition info.
/// </summary>
public class PartitionInfo
{
    /// <summary> Start block </summary>
    public long Offset { get; set; } = -1;
    /// <summary> Partition number </summary>
    public int Number { get; set; } = -1;
    /// <summary> Style </summary>
    public int Style { get; set; } = -1;
    /// <summary> Type </summary>
    public int Type { get; set; } = -1;
    /// <summary> Size </summary>
    public long Size { get; set; } = -1;
    /// <summary> Volume </summary>
    public VolumeInfo? Volume { get; set; }
}
