/*
 * Holds the shared enums, data shapes and small conversions used across the program: file system
 * and OS kinds, mount flags, LVM and RAID layouts, and the bitmap interface. The position of each
 * FileSystemType value matters, because IsLinux and IsWindows test ranges of the enum instead of
 * listing members. GetOSInfo builds OperatingSystemFamily member names from text, so those names
 * must keep their family, major version and _X form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.Contracts.Metadata.Storage
{
    // Raw: no file system known; then the Linux ones, from Ext2 to Swap, and the Windows ones from Ntfs
    public enum FileSystemType { Raw, Ext2, Ext3, Ext4, Xfs, Btrfs, Jfs, ReiserFs, F2Fs, Iso9660, Swap, Ntfs, Vfat, Exfat, Refs }

    public enum DataSourceType { Volume, Disk }
}

namespace Replay.Common.Contracts.Metadata.System
{
    // the CentOS-based families, told apart by their major version; any other system is Unknown
    public enum OperatingSystemFamily
    {
        Unknown, CentosLinux6_X, CentosLinux7_X, CentosLinux8_X, OelLinux6_X, OelLinux7_X, OelLinux8_X, RhelLinux6_X, RhelLinux7_X, RhelLinux8_X
    }

    public enum ProcessorArchitecture { Unknown, x86, x64, Arm, Arm64 }
}

namespace Replay.Common.Contracts.Utilities.Converters
{
    public static class FileSystemTypeConverter
    {
        public static FileSystemType ToFileSystemType(this string name)
        {
            FileSystemType fsType;
            // Matches names ignoring case, e.g. 'xfs' gives Xfs; unknown text gives Raw, and
            // Enum.TryParse also accepts numeric strings.
            return Enum.TryParse(name, true, out fsType) ? fsType : FileSystemType.Raw;
        }

        public static string ToFileSystemName(this FileSystemType fsType)
        {
            // e.g. Ext4 gives 'ext4' and F2Fs gives 'f2fs'.
            return fsType.ToString().ToLowerInvariant();
        }

        public static bool IsLinux(this FileSystemType fsType)
        {
            // Relies on Ext2 to Swap being contiguous; a new Linux type must go inside that range.
            return fsType >= FileSystemType.Ext2 && fsType <= FileSystemType.Swap;
        }

        public static bool IsWindows(this FileSystemType fsType)
        {
            // Counts every value from Ntfs on, so a type added at the end is treated as Windows.
            return fsType >= FileSystemType.Ntfs;
        }

        public static bool IsCentosBased(this OperatingSystemFamily family)
        {
            // Every named family is CentOS-based, so this is only a check against Unknown.
            return family != OperatingSystemFamily.Unknown;
        }
    }
}

namespace Replay.Common.Contracts.VirtualDiskDriver
{
    /// <summary>
    /// The values are powers of two so they combine, e.g. Writable | NoAutomount is 3.
    /// </summary>
    [Flags]
    public enum MountFlags { None = 0, Writable = 1, NoAutomount = 2 }
}

namespace Replay.Common.Contracts.Storage
{
    public class VolumeName
    {
        public VolumeName(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; private set; }
    }
}

namespace Replay.Common.Contracts.Lvm
{
    public interface ILvmMetadataService
    {
        LvmMetadata GetMetadata();
    }

    public class LvmMetadata
    {
        public List<LvmVolumeGroup> VolumeGroups { get; set; }
        public LvmConfiguration Configuration { get; set; }
    }

    public class LvmConfiguration
    {
        public string MetadataBackupDirectory { get; set; }
    }

    public class LvmVolumeGroup
    {
        public string Name { get; set; }
        public List<LvmPhysicalVolume> PhysicalVolumes { get; set; }
        public List<LvmLogicalVolume> LogicalVolumes { get; set; }
    }

    public class LvmPhysicalVolume
    {
        public string Device { get; set; }
    }

    public class LvmLogicalVolume
    {
        public string Name { get; set; }
        public string DeviceName { get; set; }
    }
}

namespace Replay.Common.Contracts.Raid
{
    public interface IRaidMetadataService
    {
        RaidMetadata GetMetadata();
    }

    public class RaidMetadata
    {
        public List<RaidVolumeGroup> VolumeGroups { get; set; }
    }

    public class RaidVolumeGroup
    {
        public bool Active { get; set; }
        public RaidLogicalVolume LogicalVolume { get; set; }
        public List<RaidPhysicalVolume> PhysicalVolumes { get; set; }
    }

    public class RaidPhysicalVolume
    {
        public string Device { get; set; }
    }

    public class RaidLogicalVolume
    {
        public string Name { get; set; }
        public string DeviceName { get; set; }
    }
}

namespace Replay.Common.Containers.Contracts.Collections
{
    // One bit a unit; Save writes the bits, the lowest first in each byte
    public interface IBitmap
    {
        ulong Length { get; }
        bool Get(ulong index);
        void SetRange(ulong start, ulong count, bool value);
        void Save(Stream stream);
    }
}
