/*
 * Describes one partition of a Win32Disk, both as a PartitionInfo and as a DiskExtent used to
 * match volumes. Style and type both depend on the disk's PartitionStyle string. The type is read
 * from the MBR type byte or from the GPT type GUID, and any value not listed becomes UNKNOWN.
 */
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Utils.PInvoke;

namespace Zenratec.Hdp.Timeback.Utils;

#pragma warning disable CA1822 // Mark members as static

internal class PartitionObject
{
    private Win32Disk disk;

    private PARTITION_INFORMATION_EX partition;

    public PartitionObject(Win32Disk disk, PARTITION_INFORMATION_EX partition)
    {
        this.disk = disk;
        this.partition = partition;
    }

    public PartitionInfo ToPartitionInfo()
    {
        return new PartitionInfo()
        {
            Number = (int)this.partition.PartitionNumber,
            Offset = this.partition.StartingOffset,
            Style = this.GetPartitionStyle(),
            Type = this.GetPartitionType(),
            Size = this.partition.PartitionLength,
        };
    }

    public DiskExtent GetDiskExtent()
    {
        // Built from the disk index and the partition's starting byte offset, so it equals a
        // volume extent only when both values match exactly.
        return new DiskExtent
        {
            DiskNumber = this.disk.Index,
            PartitionOffset = this.partition.StartingOffset,
        };
    }

    private int GetPartitionStyle()
    {
        return this.disk.PartitionStyle switch
        {
            "MBR" => (int)PartitionStyleEnum.MBR,
            "GPT" => (int)PartitionStyleEnum.GPT,
            "RAW" => (int)PartitionStyleEnum.RAW,
            _ => (int)PartitionStyleEnum.UNKNOWN,
        };
    }

    private int GetPartitionType()
    {
        if (this.disk.PartitionStyle.Equals("MBR"))
        {
            // For example, an MBR type byte of 0x07 gives NTFS_PARTITION and 0x27 gives
            // WINRE_PARTION.
            return this.partition.Mbr.PartitionType switch
            {
                0x07 => (int)PartitionTypeEnum.NTFS_PARTITION,
                0x27 => (int)PartitionTypeEnum.WINRE_PARTION,

                _ => (int)PartitionTypeEnum.UNKNOWN,
            };
        }
        else if (this.disk.PartitionStyle.Equals("GPT"))
        {
            var guid = this.partition.Gpt.PartitionType;
            // Guid.ToString produces the lowercase hyphenated form, which matches the literals
            // below; an uppercase literal would never match.
            return guid.ToString() switch
            {
                "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7" => (int)PartitionTypeEnum.BASIC_DATA_PARTITION,
                "c12a7328-f81f-11d2-ba4b-00a0c93ec93b" => (int)PartitionTypeEnum.EFI_PARTITION,
                "de94bba4-06d1-4d40-a16a-bfd50179d6ac" => (int)PartitionTypeEnum.WINRE_PARTION,
                "e3c9e316-0b5c-4db8-817d-f92df00215ae" => (int)PartitionTypeEnum.MSR_PARTITION,
                _ => (int)PartitionTypeEnum.UNKNOWN,
            };
        }

        return (int)PartitionTypeEnum.UNKNOWN;
    }
}
