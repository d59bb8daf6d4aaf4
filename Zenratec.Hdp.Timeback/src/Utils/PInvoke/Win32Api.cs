/*
 * Declares Win32 flag values and struct mirrors for native interop. These cover file access flags,
 * credential types and records, token groups, memory status, and disk, partition, drive-layout and
 * volume-extent data. The native memory layout follows field order, field types and explicit
 * offsets, so reordering or resizing any field breaks marshaling. TOKEN_GROUPS, DISK_GEOMETRY_EX
 * and VOLUME_DISK_EXTENTS end in a single element that stands for a variable-length native tail.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenratec.Hdp.Timeback.Utils.PInvoke
{
    enum FileAccess: uint
    {
        Read = 0x80000000
    }

    enum FileFlags: uint
    {
        NoBuffering = 0x20000000,
    }

    public enum CredentialType: uint
    {
        Generic             = 0x01,
        DomainPassword      = 0x02,
        DomainCertificate   = 0x03,
        DomainVisiblePassword   = 0x04,
        GenericCertificate  = 0x05,
        DomainExtended      = 0x06,
        Maximum             = 0x07,
        /// <summary>
        /// MaximumEx is Maximum plus 1000, which is 7 + 1000 = 1007.
        /// </summary>
        MaximumEx           = Maximum + 1000,
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SID_AND_ATTRIBUTES
    {
        public IntPtr Sid;
        public uint Attributes;
    }

    /// <summary>
    /// C# structs are sequential by default, so this layout holds without an attribute. Only the
    /// first group is declared, and any further groups follow it in the native buffer.
    /// </summary>
    public unsafe struct TOKEN_GROUPS
    {
        public uint GroupCount;
        public SID_AND_ATTRIBUTES Groups;
    }

    /// <summary>
    /// The offsets advance by 16 for each Guid and by 8 for the ulong. With Unicode, Name is 36
    /// characters, or 72 bytes, starting at offset 40.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
    public struct PARTITION_INFORMATION_GPT
    {
        [FieldOffset(0)]  public Guid  PartitionType;
        [FieldOffset(16)] public Guid  PartitionId;
        [FieldOffset(32)] public ulong Attributes;
        [FieldOffset(40)] [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 36)] public string Name;
    }

    /// <summary>
    /// Default alignment adds one padding byte after the three byte fields, so HiddenSectors sits
    /// at offset 4.
    /// </summary>
    public struct PARTITION_INFORMATION_MBR
    {
        public byte PartitionType;
        public byte BootIndicator;
        public byte RecognizedPartition;
        public uint HiddenSectors;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    unsafe struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public IntPtr TargetName;
        public IntPtr Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public IntPtr TargetAlias;
        public IntPtr UserName;
    }

    struct DISK_GEOMETRY
    {
        public long Cylinders;
        public int MediaType;
        public uint TracksPerCylinder;
        public uint SectorsPerTrack;
        public uint BytesPerSector;
    }

    struct DISK_GEOMETRY_EX
    {
        public DISK_GEOMETRY Geometry;
        public long DiskSize;
        /// <summary>
        /// Only one byte of trailing data is marshaled; any more has to be read from the native
        /// buffer directly.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public byte[] Data;
    }

    struct GET_DISK_ATTRIBUTES
    {
        public uint Version;
        public uint Reserved1;
        public ulong Attributes;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DRIVE_LAYOUT_INFORMATION_GPT
    {
        public Guid DiskId;
        public long StartingUsableOffset;
        public long UsableLength;
        public uint MaxPartitionCount;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DRIVE_LAYOUT_INFORMATION_MBR
    {
        public uint Signature;
    }

    struct VOLUME_DISK_EXTENTS
    {
        public uint NumberOfDiskExtents;
        /// <summary>
        /// Only the first extent is copied. Each DISK_EXTENT is 24 bytes and the first starts at
        /// offset 8, so extent i starts at 8 + 24 * i; the second, for example, is at 32.
        /// NumberOfDiskExtents says how many the buffer holds.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public DISK_EXTENT[] Extents;
    }

    struct DISK_EXTENT {
        public uint DiskNumber;
        public long StartingOffset;
        public long ExtentLength;
    }
}
