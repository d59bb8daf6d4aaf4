/*
 * Opens a physical drive by index and reads its size, attributes and partition layout through
 * three device queries, storing the results in properties that other classes read. All of this
 * work happens in the constructor. If the drive cannot be opened or a query fails, the affected
 * properties keep their defaults: Size -1, IsOffline null, empty PartitionStyle and UniqueId, and
 * no partitions.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Utils.PInvoke;

namespace Zenratec.Hdp.Timeback.Utils;

#pragma warning disable CA1822 // Mark members as static

internal class Win32Disk
{
    private static ILogger logger = Application.GetLogger<Win32Api>();

    public Win32Disk(uint diskIndex)
    {
        this.Index = (int)diskIndex;
        using var diskHandle = Win32Api.CreateFile($@"\\.\PhysicalDrive{diskIndex}");
        // A null handle skips every query, so the object is still created but carries only default
        // values.
        if (diskHandle != null)
        {
            this.GetDiskSize(diskHandle);
            this.GetDiskAttributes(diskHandle);
            // The three queries are independent; a failure in one is logged and does not stop the
            // others.
            this.GetDriveLayout(diskHandle);
        }
    }

    public int Index { get; }

    public long Size { get; private set; } = -1;

    public bool? IsOffline { get; set; }

    public string PartitionStyle { get; private set; } = string.Empty;

    public string UniqueId { get; private set; } = string.Empty;

    public PARTITION_INFORMATION_EX[] Partitions { get; private set; } = Array.Empty<PARTITION_INFORMATION_EX>();

    private void GetDiskSize(SafeHandle handle)
    {
        using NativeBuffer? buffer = Win32Api.GetDriveGeometry(handle);
        if (buffer == null)
        {
            logger.LogWarning($"GetDriveGeometry failed for Disk {this.Index}.");
            return;
        }

        var diskGeometry = buffer.ToStructure<DISK_GEOMETRY_EX>();
        this.Size = diskGeometry.DiskSize;
    }

    private void GetDiskAttributes(SafeHandle handle)
    {
        using NativeBuffer? buffer = Win32Api.GetDiskAttributes(handle);
        if (buffer == null)
        {
            logger.LogWarning($"GetDiskAttributes failed for Disk {this.Index}.");
            return;
        }

        var diskAttribute = buffer.ToStructure<GET_DISK_ATTRIBUTES>();
        // Only bit 0 of the attributes is tested: 0x1 gives offline true and 0x0 gives false.
        this.IsOffline = (diskAttribute.Attributes & 0x0000000000000001) != 0;
    }

    private void GetDriveLayout(SafeHandle handle)
    {
        using NativeBuffer? buffer = Win32Api.GetDriveLayout(handle);
        if (buffer == null)
        {
            logger.LogWarning($"GetDriveLayout failed for Disk {this.Index}.");
            return;
        }

        var driveLayout = new Win32DriveLayout(buffer);
        // IsDynamicDisk depends on both the PartitionStyle and the Partitions set here, so it
        // returns false after a failed layout read.
        this.PartitionStyle = driveLayout.GetPartitionStyle();
        this.UniqueId = driveLayout.GetUniqueId();
        this.Partitions = driveLayout.GetPartitions();
    }

    public bool IsDynamicDisk()
    {
        // The disk counts as dynamic if any MBR partition has type byte 0x42 or any GPT partition
        // has one of the two type GUIDs below; any other style always returns false.
        if (this.PartitionStyle.Equals("MBR"))
        {
            foreach (var partition in this.Partitions)
            {
                if (partition.Mbr.PartitionType == 0x42)
                {
                    return true;
                }
            }
        }
        else if (this.PartitionStyle.Equals("GPT"))
        {
            Guid ldmPartitionType = new("5808c8aa-7e8f-42e0-85d2-e1e90434cfb3");
            Guid ldmMetadata = new("af9b60a0-1431-4f62-bc68-3311714a69ad");

            foreach (var partition in this.Partitions)
            {
                var partitionType = partition.Gpt.PartitionType;
                if (partitionType == ldmPartitionType || partitionType == ldmMetadata)
                {
                    return true;
                }
            }
        }

        return false;
    }
}
