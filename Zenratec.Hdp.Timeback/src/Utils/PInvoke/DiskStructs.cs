using System.Runtime.InteropServices;

namespace Zenratec.Hdp.Timeback.Utils.PInvoke
{
    public enum PARTITION_STYLE : uint
    {
        PARTITION_STYLE_MBR = 0,
        PARTITION_STYLE_GPT = 1,
        PARTITION_STYLE_RAW = 2,
    }

    /// <summary>
    /// 144 bytes natively: the MBR or GPT part shares offset 32.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct PARTITION_INFORMATION_EX
    {
        [FieldOffset(0)]  public uint PartitionStyle;
        [FieldOffset(8)]  public long StartingOffset;
        [FieldOffset(16)] public long PartitionLength;
        [FieldOffset(24)] public uint PartitionNumber;
        [FieldOffset(28)] [MarshalAs(UnmanagedType.U1)] public bool RewritePartition;
        [FieldOffset(29)] [MarshalAs(UnmanagedType.U1)] public bool IsServicePartition;
        [FieldOffset(32)] public PARTITION_INFORMATION_MBR Mbr;
        [FieldOffset(32)] public PARTITION_INFORMATION_GPT Gpt;
    }

    /// <summary>
    /// The MBR or GPT part shares offset 8 and the entries start at 48. Room is made for 128
    /// entries, the most a GPT disk holds; only PartitionCount of them are in use.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    struct DRIVE_LAYOUT_INFORMATION_EX
    {
        [FieldOffset(0)]  public uint PartitionStyle;
        [FieldOffset(4)]  public uint PartitionCount;
        [FieldOffset(8)]  public DRIVE_LAYOUT_INFORMATION_MBR Mbr;
        [FieldOffset(8)]  public DRIVE_LAYOUT_INFORMATION_GPT Gpt;
        [FieldOffset(48)] [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public PARTITION_INFORMATION_EX[] PartitionEntry;
    }
}
