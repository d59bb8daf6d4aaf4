/*
 * Identifies a partition or volume by disk number and starting byte offset; value equality and a
 * matching hash let extents built from different sources key the same dictionary.
 */
namespace Zenratec.Hdp.Timeback.Utils;

internal class DiskExtent
{
    public int DiskNumber { get; set; } = -1;

    public long PartitionOffset { get; set; } = -1;

    public override bool Equals(object? obj)
    {
        return obj is DiskExtent other
            && this.DiskNumber == other.DiskNumber
            && this.PartitionOffset == other.PartitionOffset;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(this.DiskNumber, this.PartitionOffset);
    }
}
