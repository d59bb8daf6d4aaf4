/*
 * Fills by hand the buffers that Windows' drive-layout call writes, then hands them to
 * Win32DriveLayout to check how it reads the partition style, disk id and partitions. NewLayout
 * sizes a NativeBuffer to DRIVE_LAYOUT_INFORMATION_EX and writes the style and entry count. Entry
 * writes one partition entry's offset, length and number at that entry's position. Each test then
 * adds the MBR- or GPT-specific bytes itself before parsing.
 */
using System.Runtime.InteropServices;
using Zenratec.Hdp.Timeback.Utils;
using Zenratec.Hdp.Timeback.Utils.PInvoke;

namespace Timeback.Tests.Agent.SystemRoutes;

/// <summary>
/// The disk and volume layouts as Windows writes them into the buffers of its disk calls
/// (byte offsets of the native structs), read back by the agent's disk code.
/// </summary>
public class DiskLayoutTests
{
    // DRIVE_LAYOUT_INFORMATION_EX: style 0, count 4, MBR/GPT part at 8, entries of 144 bytes at 48.
    private static NativeBuffer NewLayout(uint style, int count)
    {
        var buffer = new NativeBuffer(Marshal.SizeOf<DRIVE_LAYOUT_INFORMATION_EX>());
        Marshal.WriteInt32(buffer.Pointer, 0, (int)style);
        Marshal.WriteInt32(buffer.Pointer, 4, count);
        return buffer;
    }

    // PARTITION_INFORMATION_EX: offset at 8, length at 16, number at 24, MBR/GPT part at 32.
    private static IntPtr Entry(NativeBuffer buffer, int i, long offset, int number)
    {
        // Entry i starts 48 + i*144 bytes into the buffer. For example, entry 1 is at byte 192.
        var entry = buffer.Pointer + 48 + i * 144;
        Marshal.WriteInt64(entry, 8, offset);
        // Every entry gets the same 1 GiB length (1 << 30).
        Marshal.WriteInt64(entry, 16, 1L << 30);
        Marshal.WriteInt32(entry, 24, number);
        return entry;
    }

    [Fact]
    public void MbrLayout_KeepsUsedSlotsAndSignature()
    {
        using var buffer = NewLayout(0, 4);
        // For MBR, the four bytes at offset 8 hold the signature, which is read back as the hex id
        // 1234ABCD.
        Marshal.WriteInt32(buffer.Pointer, 8, 0x1234ABCD);
        // Byte 32 of an MBR entry is its partition type. Slots 0 and 1 get nonzero types and start
        // at 1 MiB and 2 MiB.
        Marshal.WriteByte(Entry(buffer, 0, 1 << 20, 1), 32, 0x07);
        Marshal.WriteByte(Entry(buffer, 1, 2 << 20, 2), 32, 0x27);
        Entry(buffer, 2, 0, 0);   // type 0: an unused slot

        var layout = new Win32DriveLayout(buffer);
        var partitions = layout.GetPartitions();

        Assert.Equal("MBR", layout.GetPartitionStyle());
        Assert.Equal("1234ABCD", layout.GetUniqueId());
        // Only the two slots given a nonzero type come back, in slot order.
        Assert.Equal(new[] { 1u, 2u }, partitions.Select(p => p.PartitionNumber));
        Assert.Equal(new byte[] { 0x07, 0x27 }, partitions.Select(p => p.Mbr.PartitionType));
        Assert.Equal(2L << 20, partitions[1].StartingOffset);
    }

    [Fact]
    public void GptLayout_ReadsDiskIdTypesAndNames()
    {
        var diskId = Guid.NewGuid();
        var efi = new Guid("c12a7328-f81f-11d2-ba4b-00a0c93ec93b");
        using var buffer = NewLayout(1, 2);
        // For GPT, the disk GUID fills the 16 bytes at offset 8 in Guid.ToByteArray order, and it
        // is reported in upper case.
        Marshal.Copy(diskId.ToByteArray(), 0, buffer.Pointer + 8, 16);
        var first = Entry(buffer, 0, 1 << 20, 1);
        // In a GPT entry, the type GUID sits at byte 32 and the name at byte 72 as UTF-16 chars,
        // since Marshal.Copy writes each char as two bytes.
        Marshal.Copy(efi.ToByteArray(), 0, first + 32, 16);
        Marshal.Copy("EFI system partition".ToCharArray(), 0, first + 72, 20);
        // The second entry gets no type or name; only its offset is checked.
        Entry(buffer, 1, 300 << 20, 2);

        var layout = new Win32DriveLayout(buffer);
        var partitions = layout.GetPartitions();

        Assert.Equal("GPT", layout.GetPartitionStyle());
        Assert.Equal(diskId.ToString().ToUpper(), layout.GetUniqueId());
        Assert.Equal(2, partitions.Length);
        Assert.Equal(efi, partitions[0].Gpt.PartitionType);
        Assert.Equal("EFI system partition", partitions[0].Gpt.Name);
        Assert.Equal(300L << 20, partitions[1].StartingOffset);
    }

    [Fact]
    public void RawLayout_HasNoIdAndNoPartitions()
    {
        // Style 2 with zero entries.
        using var buffer = NewLayout(2, 0);
        var layout = new Win32DriveLayout(buffer);

        Assert.Equal("RAW", layout.GetPartitionStyle());
        Assert.Equal("00000000", layout.GetUniqueId());
        Assert.Empty(layout.GetPartitions());
    }

}
