/*
 * Finds the host's Linux block devices and their file systems, and drives a block snapshot driver
 * through IBlockSnap. FileSystemLinux runs blkid, and dumpe2fs for ext file systems, to learn a
 * device's type, UUID and used blocks. LinuxPartition reads a device's numbers and size from sysfs
 * and probes its file system once, on first use. LinuxHardware keeps the partition list from the
 * last RefreshDevices and matches device paths and files to it by major:minor number.
 * DriverApiImplementation depends on that list to name a partition's bitmap and copy-on-write
 * files, which the metadata manager keeps in one directory, while mount points, LVM volume groups
 * and RAID arrays are read from the kernel's and tools' text output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Replay.Common.Contracts.Lvm;
using Replay.Common.Contracts.Raid;
using Replay.Common.Contracts.Storage;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Win32Api;

namespace Replay.Common.Implementation.Drivers
{
    /// <summary>
    /// Result of one probe; BlockSize, BlockCount and FsBitmap are filled only for ext file systems
    /// when the bitmap is asked for, and otherwise stay zero and null.
    /// </summary>
    public class FsInfoLinux
    {
        public string FsType { get; set; }
        public string Uuid { get; set; }
        public uint BlockSize { get; set; }
        public ulong BlockCount { get; set; }
        // bit n (lowest first in each byte) is set when block n is in use
        public byte[] FsBitmap { get; set; }
    }

    public static class FileSystemLinux
    {
        // skipBitmap: only the type; throwOnError: a failing blkid throws instead of giving null; lowLevelProbe: read the device, not blkid's cache
        public static FsInfoLinux GetFileSystemInformation(string devicePath, bool skipBitmap, bool throwOnError = false, bool lowLevelProbe = true)
        {
            // With -o export blkid prints one KEY=value line per tag, such as TYPE and UUID, which
            // ParseKeyValues turns into the dictionary read below.
            var result = LinuxUtilities.Run("blkid", (lowLevelProbe ? "-p " : string.Empty) + "-o export " + devicePath);
            // blkid exits with 2 when it identifies nothing on the device, so an empty or raw
            // device is not an error even with throwOnError; it falls through and gives null at
            // the next check.
            if (throwOnError && result.ExitCode != 0 && result.ExitCode != 2)
            {
                throw new IOException(string.Format("blkid failed on '{0}': {1}", devicePath, result.Error.Trim()));
            }

            var values = LinuxUtilities.ParseKeyValues(result.Output);
            string type, uuid;
            // Null for any failing exit code when not throwing, for exit code 2, and for a device
            // where blkid reported no TYPE tag.
            if (result.ExitCode != 0 || !values.TryGetValue("TYPE", out type))
            {
                return null;
            }

            // A file system without a UUID leaves Uuid null, which LinuxPartition.UniqueId handles
            // by hashing the device path.
            values.TryGetValue("UUID", out uuid);
            var info = new FsInfoLinux { FsType = type, Uuid = uuid };
            // Only types starting with ext get a block count and bitmap; any other type returns
            // with the block fields at zero and FsBitmap null.
            if (!skipBitmap && type.StartsWith("ext", StringComparison.Ordinal))
            {
                var dump = LinuxUtilities.Execute("dumpe2fs", devicePath);
                // Output lacking the Block count or Block size line leaves the group empty, and
                // the parse throws FormatException.
                info.BlockCount = ulong.Parse(Regex.Match(dump, @"^Block count:\s*(\d+)", RegexOptions.Multiline).Groups[1].Value);
                info.BlockSize = uint.Parse(Regex.Match(dump, @"^Block size:\s*(\d+)", RegexOptions.Multiline).Groups[1].Value);
                // Every bit starts set (in use) and only the ranges listed as free are cleared, so
                // blocks dumpe2fs does not mention count as used. The length rounds up: 20000
                // blocks give (20000 + 7) / 8 = 2500 bytes, and 20001 blocks give 2501, whose
                // spare high bits stay set.
                info.FsBitmap = Enumerable.Repeat((byte)0xFF, (int)((info.BlockCount + 7) / 8)).ToArray();
                // The leading-space anchor reads only indented Free blocks lines, the per-group
                // lists, so an unindented line of the same name is skipped; each comma-separated
                // item such as 8-10 or 17 becomes one match, and a line with an empty list adds
                // none.
                var freeRanges = Regex.Matches(dump, @"^ +Free blocks: (.*)$", RegexOptions.Multiline).SelectMany(l => Regex.Matches(l.Groups[1].Value, @"(\d+)(?:-(\d+))?"));
                foreach (var free in freeRanges)
                {
                    // A single block such as 17 has no second group, so the range is that block
                    // alone.
                    var last = ulong.Parse(free.Groups[2].Success ? free.Groups[2].Value : free.Groups[1].Value);
                    for (var block = ulong.Parse(free.Groups[1].Value); block <= last; block++)
                    {
                        // Block n lives in byte n / 8 at bit n % 8: the range 8-10 clears bits 0,
                        // 1 and 2 of byte 1, turning 0xFF into 0xF8.
                        info.FsBitmap[block / 8] &= (byte)~(1 << (int)(block % 8));
                    }
                }
            }

            return info;
        }
    }

    /// <summary>
    /// One entry of /sys/class/block; the constructor reads sysfs at once, while the file system is
    /// probed only when a property first needs it.
    /// </summary>
    public class LinuxPartition
    {
        private FsInfoLinux _fsInfo;
        private bool _probed;

        public LinuxPartition(string name)
        {
            var sysPath = "/sys/class/block/" + name;
            DevicePath = "/dev/" + name;
            // Device-mapper devices such as LVM volumes have a dm/name file, so their full path
            // becomes the /dev/mapper name; other devices keep the /dev path.
            DeviceFullPath = File.Exists(sysPath + "/dm/name") ? "/dev/mapper/" + File.ReadAllText(sysPath + "/dm/name").Trim() : DevicePath;
            // The sysfs dev file holds major:minor in decimal, for example 8:1.
            DeviceId = LinuxDeviceId.Parse(File.ReadAllText(sysPath + "/dev").Trim());
            // sysfs gives the size in 512-byte sectors whatever the device's block size: 32768
            // sectors are 16777216 bytes.
            NumberOfBytes = ulong.Parse(File.ReadAllText(sysPath + "/size").Trim()) * 512;
        }

        public string DevicePath { get; private set; }
        public string DeviceFullPath { get; private set; }
        public LinuxDeviceId DeviceId { get; private set; }
        public ulong NumberOfBytes { get; private set; }
        /// <summary>
        /// Empty when blkid found nothing or failed, which makes IsRaw true.
        /// </summary>
        public string FileSystem { get { return FsInfo != null ? FsInfo.FsType : string.Empty; } }
        public bool IsSwap { get { return FileSystem == "swap"; } }
        public bool IsRaw { get { return FileSystem.Length == 0; } }
        /// <summary>
        /// The UniqueId in braced form, the name EnableVolumeLogging compares with a volume's
        /// DisplayName.
        /// </summary>
        public string GuidName { get { return UniqueId.ToString("B"); } }

        // the file system's uuid, else one derived from the device path
        public Guid UniqueId
        {
            get
            {
                Guid id;
                // Guid.TryParse fails on a null or non-GUID UUID; then the 16-byte MD5 of the
                // device path becomes the Guid, so the same path gives the same id on every call
                // and every run.
                return FsInfo != null && Guid.TryParse(FsInfo.Uuid, out id) ? id : new Guid(MD5.HashData(Encoding.UTF8.GetBytes(DevicePath)));
            }
        }

        private FsInfoLinux FsInfo
        {
            get
            {
                // The separate flag caches a null result too, so a device blkid cannot identify is
                // probed only once per object.
                if (!_probed)
                {
                    // The type is enough here, so the bitmap is skipped, and a failing blkid gives
                    // null, a raw partition, rather than throwing.
                    _fsInfo = FileSystemLinux.GetFileSystemInformation(DevicePath, true);
                    _probed = true;
                }

                return _fsInfo;
            }
        }
    }

    public class LinuxHardware
    {
        public List<LinuxPartition> Partitions { get; private set; } = new List<LinuxPartition>();

        public void RefreshDevices()
        {
            // Replaces the list with one partition per sysfs block entry, whole disks, partitions,
            // loop and device-mapper devices alike; until this runs the list is empty and the
            // lookups below find nothing.
            Partitions = Directory.EnumerateFileSystemEntries("/sys/class/block").Select(p => new LinuxPartition(Path.GetFileName(p))).ToList();
        }

        public LinuxPartition GetPartitionForDevice(string devicePath)
        {
            // stat -L follows symlinks such as /dev/mapper names to the device node, and the
            // record's value equality matches its numbers against each partition's; null when no
            // partition from the last refresh has them.
            var id = LinuxDeviceId.FromPath(devicePath);
            return Partitions.FirstOrDefault(p => p.DeviceId == id);
        }

        // the device of the file system that holds the path, which need not exist yet
        public LinuxPartition GetDeviceForFile(string path)
        {
            var fullPath = Path.GetFullPath(path);
            // Appending a slash to both sides keeps /home from matching /homework, and the root
            // mount trims to an empty string plus a slash, so it matches every path. The longest
            // matching mount path wins: for /home/u/a.txt with / and /home mounted, /home is
            // chosen. Null when no mount matches or its device numbers are not among the
            // partitions.
            var mountPoint = LinuxMountPoint.GetMountPoints()
                .Where(mp => (fullPath + "/").StartsWith(mp.MountPath.TrimEnd('/') + "/", StringComparison.Ordinal))
                .OrderBy(mp => mp.MountPath.Length).LastOrDefault();
            return mountPoint == null ? null : Partitions.FirstOrDefault(p => p.DeviceId == mountPoint.DeviceId);
        }
    }

    public interface IBlockSnap
    {
        void AttachDevice(string devicePath, string bitmapStoragePath);
        void DetachDevice(string devicePath);
        string CreateSnapshot(string devicePath, string copyOnWriteStoragePath);
        void DestroySnapshot(string devicePath);
    }

    public interface IDriverMetadataManager
    {
        bool IsEnabled(LinuxPartition partition);
        string GetBitmapStoragePath(LinuxPartition partition);
        string GetCopyOnWriteStoragePath(LinuxPartition partition);
        string[] GetBitmapStorageFiles();
        string[] GetCopyOnWriteStorageFiles();
    }

    // A volume's logging is enabled while its bitmap storage file is in the directory
    public class DriverMetadataManager : IDriverMetadataManager
    {
        public const string DefaultDirectory = "/var/lib/apprecovery/blksnap";
        private readonly string _directory;

        public DriverMetadataManager(string directory)
        {
            _directory = directory;
            // CreateDirectory also makes missing parents and does nothing when the directory
            // exists.
            Directory.CreateDirectory(directory);
        }

        public bool IsEnabled(LinuxPartition partition)
        {
            return File.Exists(GetBitmapStoragePath(partition));
        }

        public string GetBitmapStoragePath(LinuxPartition partition)
        {
            // Files are named by the partition's UniqueId in its default dashed form, so a
            // partition keeps its files while its file system UUID, or without one its device
            // path, stays the same.
            return Path.Combine(_directory, partition.UniqueId + ".bitmap");
        }

        public string GetCopyOnWriteStoragePath(LinuxPartition partition)
        {
            return Path.Combine(_directory, partition.UniqueId + ".cow");
        }

        public string[] GetBitmapStorageFiles()
        {
            // Lists every bitmap file in the directory, including ones for partitions the hardware
            // list no longer holds.
            return Directory.GetFiles(_directory, "*.bitmap");
        }

        public string[] GetCopyOnWriteStorageFiles()
        {
            return Directory.GetFiles(_directory, "*.cow");
        }
    }

    public class DriverApiImplementation
    {
        private readonly LinuxHardware _hardware;
        private readonly IBlockSnap _blksnap;
        private readonly IDriverMetadataManager _dmm;

        public DriverApiImplementation(LinuxHardware hardware, IBlockSnap blksnap, IDriverMetadataManager dmm)
        {
            _hardware = hardware;
            _blksnap = blksnap;
            _dmm = dmm;
        }

        public void EnableVolumeLogging(VolumeName volume)
        {
            // volume.DisplayName must equal a partition's braced GuidName from the last
            // RefreshDevices; First throws InvalidOperationException when none does.
            var partition = _hardware.Partitions.First(p => p.GuidName == volume.DisplayName);
            var storagePath = _dmm.GetBitmapStoragePath(partition);
            _blksnap.AttachDevice(partition.DevicePath, storagePath);
            // The empty bitmap file is created only after AttachDevice returns, so a failing
            // attach leaves IsEnabled false for the partition.
            File.Create(storagePath).Dispose();
        }

        public string RequestSnapshot(string devicePath, bool useMemoryStorage)
        {
            // With memory storage the driver gets a null storage path and no file is made;
            // otherwise devicePath must belong to a partition from the last RefreshDevices to name
            // its .cow file.
            var storagePath = useMemoryStorage ? null : _dmm.GetCopyOnWriteStoragePath(_hardware.GetPartitionForDevice(devicePath));
            if (storagePath != null)
            {
                // File.Create empties a leftover file from an earlier snapshot of the same
                // partition before the driver gets it.
                File.Create(storagePath).Dispose();
            }

            return _blksnap.CreateSnapshot(devicePath, storagePath);
        }

        public void CompleteSnapshot(string devicePath)
        {
            // Completing and cancelling both destroy the snapshot and remove its storage file.
            ReleaseSnapshot(devicePath);
        }

        public void CancelSnapshot(string devicePath)
        {
            ReleaseSnapshot(devicePath);
        }

        private void ReleaseSnapshot(string devicePath)
        {
            // The snapshot is destroyed before its storage file is deleted; File.Delete does not
            // throw when the file is missing, so a snapshot taken with memory storage is released
            // the same way, though the device must still be in the partition list.
            _blksnap.DestroySnapshot(devicePath);
            File.Delete(_dmm.GetCopyOnWriteStoragePath(_hardware.GetPartitionForDevice(devicePath)));
        }
    }
}

namespace Replay.Common.Implementation.Win32Api
{
    /// <summary>
    /// A record, so two ids with equal Major and Minor compare equal with ==, which the partition
    /// and mount lookups rely on.
    /// </summary>
    public sealed record LinuxDeviceId(uint Major, uint Minor)
    {
        public static LinuxDeviceId Parse(string majorMinor)
        {
            var parts = majorMinor.Split(':');
            // Parses decimal text such as 253:2; input without a colon throws
            // IndexOutOfRangeException.
            return new LinuxDeviceId(uint.Parse(parts[0]), uint.Parse(parts[1]));
        }

        public static LinuxDeviceId FromPath(string path)
        {
            // stat prints a device node's major and minor in hex with %t:%T, so fd:2 becomes 253
            // and 2.
            var parts = LinuxUtilities.Execute("stat", "-L -c %t:%T " + path).Trim().Split(':');
            return new LinuxDeviceId(Convert.ToUInt32(parts[0], 16), Convert.ToUInt32(parts[1], 16));
        }
    }

    public class LinuxMountPoint
    {
        public string DevicePath { get; private set; }
        public string MountPath { get; private set; }
        public string MountedFilesystemType { get; private set; }
        public LinuxDeviceId DeviceId { get; private set; }

        public static List<LinuxMountPoint> GetMountPoints()
        {
            // Each mountinfo line is split on single spaces: field 2 is major:minor and field 4
            // the mount point; the optional fields after them end at a lone dash, which is
            // followed by the file system type and the source.
            return File.ReadAllLines("/proc/self/mountinfo").Select(l => l.Split(' ')).Select(f => new LinuxMountPoint
            {
                DeviceId = LinuxDeviceId.Parse(f[2]),
                MountPath = Unescape(f[4]),
                MountedFilesystemType = f[Array.IndexOf(f, "-") + 1],
                DevicePath = Unescape(f[Array.IndexOf(f, "-") + 2])
            }).ToList();
        }

        private static string Unescape(string text)
        {
            // mountinfo writes some characters in paths, such as a space, as a backslash and three
            // octal digits; \040 becomes char 32, a space.
            return Regex.Replace(text, @"\\([0-7]{3})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 8)).ToString());
        }
    }

    public static class LinuxDisk
    {
        public static bool IsDeviceLvm(string devicePath)
        {
            // Decides by the path's prefix alone, without looking at the device: any /dev/mapper
            // path counts as LVM.
            return devicePath.StartsWith("/dev/mapper/", StringComparison.Ordinal);
        }

        public static bool IsDeviceRaid(string devicePath)
        {
            // A prefix test on the path, so /dev/md0 and /dev/md127 both count.
            return devicePath.StartsWith("/dev/md", StringComparison.Ordinal);
        }
    }
}

namespace Replay.Common.Implementation.Lvm
{
    public class LvmMetadataService : ILvmMetadataService
    {
        public LvmMetadata GetMetadata()
        {
            string report = null, config = null;
            // The && skips the config command after a failed report command, and either failure
            // gives null.
            return LinuxUtilities.ExecuteLvmCommand("fullreport --reportformat json --configreport vg -o vg_name --configreport pv -o pv_name --configreport lv -o lv_name,lv_dm_path", ref report) &&
                   LinuxUtilities.ExecuteLvmCommand("config --typeconfig full backup/backup_dir", ref config)
                ? Parse(report, config) : null;
        }

        // report: lvm fullreport's json; config: the backup_dir line of lvm config. Null when there is no volume group.
        public static LvmMetadata Parse(string report, string config)
        {
            // JsonElements are valid only while the document lives, so the ToList calls run every
            // GetString inside the using block.
            using (var document = JsonDocument.Parse(report))
            {
                // Entries whose vg array is empty are skipped, so a report holding only such
                // entries gives null.
                var groups = document.RootElement.GetProperty("report").EnumerateArray().Where(r => r.GetProperty("vg").GetArrayLength() > 0).Select(r => new LvmVolumeGroup
                {
                    Name = r.GetProperty("vg")[0].GetProperty("vg_name").GetString(),
                    PhysicalVolumes = r.GetProperty("pv").EnumerateArray().Select(pv => new LvmPhysicalVolume { Device = pv.GetProperty("pv_name").GetString() }).ToList(),
                    LogicalVolumes = r.GetProperty("lv").EnumerateArray().Select(lv => new LvmLogicalVolume
                    {
                        Name = lv.GetProperty("lv_name").GetString(), DeviceName = lv.GetProperty("lv_dm_path").GetString()
                    }).ToList()
                }).ToList();
                // config must hold a backup_dir key, or the indexer throws KeyNotFoundException.
                return groups.Count == 0 ? null : new LvmMetadata
                {
                    VolumeGroups = groups,
                    Configuration = new LvmConfiguration { MetadataBackupDirectory = LinuxUtilities.ParseKeyValues(config)["backup_dir"] }
                };
            }
        }
    }
}

namespace Replay.Common.Implementation.Raid
{
    public class RaidMetadataService : IRaidMetadataService
    {
        private readonly string _mdstatPath;

        public RaidMetadataService(string mdstatPath = "/proc/mdstat")
        {
            _mdstatPath = mdstatPath;
        }

        // lines such as "md0 : active raid1 nbd1[1] nbd0p2[0]"; null when there is no array
        public RaidMetadata GetMetadata()
        {
            // No mdstat file gives null, as does a file with no array lines.
            if (!File.Exists(_mdstatPath))
            {
                return null;
            }

            // Only lines starting with md and then ' : ' are arrays: for md0 : active raid1
            // nbd1p1[1] nbd0p1[0], group 1 is md0, group 2 active and group 3 the rest, whose
            // words with a bracketed index become members, so raid1 is left out and nbd2[0](S)
            // still yields nbd2.
            var groups = File.ReadAllLines(_mdstatPath).Select(l => Regex.Match(l, @"^(md\S*) : (\S+)(.*)$")).Where(m => m.Success).Select(m => new RaidVolumeGroup
            {
                Active = m.Groups[2].Value == "active",
                LogicalVolume = new RaidLogicalVolume { Name = m.Groups[1].Value, DeviceName = "/dev/" + m.Groups[1].Value },
                PhysicalVolumes = Regex.Matches(m.Groups[3].Value, @"(\S+)\[\d+\]").Select(d => new RaidPhysicalVolume { Device = "/dev/" + d.Groups[1].Value }).ToList()
            }).ToList();
            return groups.Count == 0 ? null : new RaidMetadata { VolumeGroups = groups };
        }
    }
}
