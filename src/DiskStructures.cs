/*
 * Managed mirrors of the two Win32 structures that the context's geometry and partition queries
 * fill. Sequential layout keeps the field order and offsets matching the native ones.
 */
using System.Runtime.InteropServices;

namespace WBFSSync
{
    /// <summary>
    /// Win32 DISK_GEOMETRY, filled by IOCTL_DISK_GET_DRIVE_GEOMETRY.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DISK_GEOMETRY
    {
        public long Cylinders;
        // MEDIA_TYPE; 12 is FixedMedia.
        public int MediaType;
        public uint TracksPerCylinder;
        public uint SectorsPerTrack;
        public uint BytesPerSector;
    }

    /// <summary>
    /// Win32 PARTITION_INFORMATION, filled by IOCTL_DISK_GET_PARTITION_INFO.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PARTITION_INFORMATION
    {
        public long StartingOffset;
        public long PartitionLength;
        public uint HiddenSectors;
        public uint PartitionNumber;
        public byte PartitionType;
        /// <summary>
        /// Each bool is marshaled as one byte, as the native BOOLEAN is, so the struct keeps its
        /// native size.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool BootIndicator;
        [MarshalAs(UnmanagedType.U1)]
        public bool RecognizedPartition;
        [MarshalAs(UnmanagedType.U1)]
        public bool RewritePartition;
    }
}
