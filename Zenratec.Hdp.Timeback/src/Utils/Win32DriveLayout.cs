/*
 * Reads a drive layout structure from a native buffer and turns its fields into a partition style
 * name, a disk identifier string and a list of partition entries. Every method branches on the
 * layout's PartitionStyle value.
 */
using Zenratec.Hdp.Timeback.Utils.PInvoke;

namespace Zenratec.Hdp.Timeback.Utils;

internal class Win32DriveLayout
{
    private DRIVE_LAYOUT_INFORMATION_EX layout;

    /// <summary>
    /// The layout is read once here, and every method below reads only this field.
    /// </summary>
    public Win32DriveLayout(NativeBuffer buffer)
    {
        this.layout = buffer.ToStructure<DRIVE_LAYOUT_INFORMATION_EX>();
    }

    public string GetPartitionStyle()
    {
        return this.layout.PartitionStyle switch
        {
            (uint)PARTITION_STYLE.PARTITION_STYLE_MBR => "MBR",
            (uint)PARTITION_STYLE.PARTITION_STYLE_GPT => "GPT",
            (uint)PARTITION_STYLE.PARTITION_STYLE_RAW => "RAW",
            _ => string.Empty,
        };
    }

    public string GetUniqueId()
    {
        // MBR signatures are formatted as eight uppercase hex digits (sizeof(UInt32) * 2 = 8), so
        // 0x1A2B becomes "00001A2B"; GPT gives the uppercase GUID text; any other style gives
        // "00000000".
        return this.layout.PartitionStyle switch
        {
            (uint)PARTITION_STYLE.PARTITION_STYLE_MBR => this.layout.Mbr.Signature.ToString($"X{sizeof(UInt32) * 2}"),
            (uint)PARTITION_STYLE.PARTITION_STYLE_GPT => this.layout.Gpt.DiskId.ToString().ToUpper(),
            _ => "00000000",
        };
    }

    public PARTITION_INFORMATION_EX[] GetPartitions()
    {
        List<PARTITION_INFORMATION_EX> result = new();
        // Only MBR and GPT layouts produce entries; RAW or any other style returns an empty array.
        if (this.layout.PartitionStyle == (uint)PARTITION_STYLE.PARTITION_STYLE_MBR)
        {
            // Only the first PartitionCount slots of PartitionEntry are read.
            for (int i = 0; i < this.layout.PartitionCount; i++)
            {
                PARTITION_INFORMATION_EX partition = this.layout.PartitionEntry[i];
                // MBR slots with type 0 are unused and dropped; GPT entries are all kept.
                if (partition.Mbr.PartitionType != 0)
                {
                    result.Add(partition);
                }
            }
        }
        else if (this.layout.PartitionStyle == (uint)PARTITION_STYLE.PARTITION_STYLE_GPT)
        {
            for (int i = 0; i < this.layout.PartitionCount; i++)
            {
                PARTITION_INFORMATION_EX partition = this.layout.PartitionEntry[i];
                result.Add(partition);
            }
        }

        return result.ToArray();
    }
}
