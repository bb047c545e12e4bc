/*
 * Implements the console command handlers for unmounting attached remote volumes, listing them
 * with their local mount points, prompting for server credentials, writing a boot loader through
 * an external script, and copying a block device into an image file plus an allocation bitmap. The
 * unmount path goes from the attached-volume lookup to local unmounts, where partitions, LVM
 * groups and RAID arrays on the device are each taken apart before the volume is unattached.
 * Listing reads mount points once and matches each volume's device, its partitions, and any LVM or
 * RAID volumes built on them. Snapshotting enables volume logging, takes a driver snapshot for
 * Linux file systems, builds a bitmap of used 512-byte sectors, saves it, and then transfers only
 * those sectors.
 */
namespace Replay.Quanevex.Handlers
{
    #region namespaces

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Replay.Quanevex.Commands;
    using Replay.Common.Containers.Contracts.Collections;
    using Replay.Common.Containers.Implementation.Collections;
    using Replay.Common.Contracts.Lvm;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Raid;
    using Replay.Common.Contracts.Storage;
    using Replay.Common.Contracts.Utilities.Converters;
    using Replay.Common.Implementation.Drivers;
    using Replay.Common.Implementation.Lvm;
    using Replay.Common.Implementation.Raid;
    using Replay.Common.Implementation.Utilities;
    using Replay.Common.Implementation.Win32Api;

    #endregion namespaces

    /// <summary>
    /// Unmount handler: finds the attached remote volume whose display name equals the given
    /// network block device, takes down everything mounted from that device, then unattaches the
    /// volume.
    /// </summary>
    internal class UnmountCommandHandler : CommandHandler
    {
        #region ctors

        /// <summary>
        ///     Constructor used by CommandLineHost
        /// </summary>
        public UnmountCommandHandler(CommandParser parser)
            : base(parser)
        {
        }

        /// <summary>
        ///     Constructor used by InteractiveCommandLineHost
        /// </summary>
        public UnmountCommandHandler(InteractiveStateManager manager)
            : base(manager)
        {
        }

        #endregion ctors

        /// <summary>
        /// Works depth-first: every numbered partition is handled first, then the whole device. A
        /// partition or device that is an LVM physical volume or RAID member is handed to
        /// UnmountLvm or UnmountRaid, and anything else is unmounted directly. UnmountRaid calls
        /// back into this method for an array's own partitions, so the recursion ends with devices
        /// that have no partitions and no LVM or RAID signature.
        /// </summary>
        private void ProcessUnmountDevice(string devicePath, bool deleteBaseMountPath = false)
        {
            FsInfoLinux recognizedFileSystem = null;

            var devIdx = 1;
            // Partitions are probed by name, so for "/dev/nbd0" the loop tries "/dev/nbd0p1",
            // "/dev/nbd0p2" and so on, stopping at the first missing node; a numbering gap ends
            // the scan early.
            var curDevPath = devicePath + "p1";
            while (File.Exists(curDevPath))
            {
                // The probe result is kept in the outer variable, but it is overwritten below by
                // the whole-device probe before any later use.
                recognizedFileSystem = FileSystemLinux.GetFileSystemInformation(curDevPath, true, false, true);

                if ((recognizedFileSystem != null) && (string.CompareOrdinal(recognizedFileSystem.FsType, "LVM2_member") == 0))
                {
                    // Passing true also removes the directory above the volume group's mount base,
                    // because the partition case removes one directory level more than the
                    // whole-device case.
                    UnmountLvm(curDevPath, true);
                }
                else if ((recognizedFileSystem != null) && (string.CompareOrdinal(recognizedFileSystem.FsType, "linux_raid_member") == 0))
                {
                    UnmountRaid(curDevPath, true);
                }
                else
                {
                    var curMp = GetMountPointForDevice(curDevPath);

                    if ((curMp != null) && UnmountMp(curMp))
                    {
                        // Directory.Delete without the recursive flag only succeeds on an empty
                        // directory, so this runs only after the unmount succeeded and the mount
                        // point is empty again.
                        Directory.Delete(curMp.MountPath);

                        if (deleteBaseMountPath)
                        {
                            // Removes the parent of the mount point as well, e.g. "/mnt/vol/p1"
                            // gives "/mnt/vol", which is deleted only if it still exists; it must
                            // already be empty.
                            var curMountPathBase = curMp.MountPath.Substring(0, curMp.MountPath.LastIndexOf('/'));
                            if (!string.IsNullOrEmpty(curMountPathBase) && Directory.Exists(curMountPathBase))
                            {
                                Directory.Delete(curMountPathBase);
                            }
                        }
                    }
                }

                curDevPath = string.Format("{0}p{1}", devicePath, ++devIdx);
            }

            // The whole device is checked after its partitions, because it can itself carry an LVM
            // or RAID signature with no partition table.
            recognizedFileSystem = FileSystemLinux.GetFileSystemInformation(devicePath, true, false, true);

            if ((recognizedFileSystem != null) && (string.CompareOrdinal(recognizedFileSystem.FsType, "LVM2_member") == 0))
            {
                UnmountLvm(devicePath, false);
                return;
            }

            if ((recognizedFileSystem != null) && (string.CompareOrdinal(recognizedFileSystem.FsType, "linux_raid_member") == 0))
            {
                UnmountRaid(devicePath, false);
                return;
            }

            // Plain case: unmounts the device only if it appears as a mounted device path;
            // UnmountMp does nothing for an unmounted device.
            UnmountDevice(devicePath);
        }

        /// <summary>
        /// Finds every volume group that has this device as a physical volume, unmounts and removes
        /// the mount points of all its logical volumes, deactivates the group, and deletes the
        /// group's metadata backup file. Afterwards it removes the directory above the last removed
        /// mount point, plus that directory's own parent when deleteBaseMountPath is set.
        /// </summary>
        private void UnmountLvm(string devicePath, bool deleteBaseMountPath = false)
        {
            var metadataService = GetLvmMetadataService();
            var lvmMetadata = metadataService.GetMetadata();
            if (lvmMetadata != null)
            {
                foreach (var vg in lvmMetadata.VolumeGroups)
                {
                    // Matching is by exact device path, so "/dev/nbd0p1" does not match a physical
                    // volume recorded as "/dev/nbd0".
                    if (vg.PhysicalVolumes.Any(pv => string.CompareOrdinal(pv.Device, devicePath) == 0))
                    {
                        // Keeps only the mount path of the last logical volume that was unmounted;
                        // the base-directory cleanup below is derived from that one path.
                        var curMountPath = string.Empty;

                        foreach (var lv in vg.LogicalVolumes)
                        {
                            var curMp = GetMountPointForDevice(lv.DeviceName);

                            if ((curMp != null) && UnmountMp(curMp))
                            {
                                Directory.Delete(curMp.MountPath);
                                curMountPath = curMp.MountPath;
                            }
                        }

                        // Deactivation comes after every logical volume has been unmounted, since
                        // the logical volumes' device nodes stay in use while they are mounted.
                        LinuxUtilities.ExecuteLvmCommand("vgchange -a n " + vg.Name);

                        // The backup file is named after the group inside the configured metadata
                        // backup directory, e.g. "<backupdir>/vg0", and is deleted only if
                        // present.
                        var mdBkpPath = lvmMetadata.Configuration.MetadataBackupDirectory + "/" + vg.Name;
                        if (File.Exists(mdBkpPath))
                        {
                            File.Delete(mdBkpPath);
                        }

                        if (!string.IsNullOrEmpty(curMountPath))
                        {
                            var curMountPathBase = curMountPath.Substring(0, curMountPath.LastIndexOf('/'));
                            if (!string.IsNullOrEmpty(curMountPathBase) && Directory.Exists(curMountPathBase))
                            {
                                Directory.Delete(curMountPathBase);

                                if (deleteBaseMountPath)
                                {
                                    // Climbs one level further, so for "/mnt/x/lv" the base
                                    // "/mnt/x" is removed first and then "/mnt"-level parent "/",
                                    // hence both deletes require empty directories.
                                    var parentDir = curMountPathBase.Substring(0, curMountPathBase.LastIndexOf('/'));
                                    if (!string.IsNullOrEmpty(parentDir) && Directory.Exists(parentDir))
                                    {
                                        Directory.Delete(parentDir);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles each RAID group that lists this device as a member: unmounts the array device,
        /// or its partitions when the array itself is not mounted, detaches the array from the
        /// snapshot driver if one exists, stops the array, and saves the RAID configuration when
        /// the stop succeeds.
        /// </summary>
        private void UnmountRaid(string devicePath, bool deleteBaseMountPath = false)
        {
            var driver = GetBlockSnapDriver();
            var hardwareEnumerator = GetLinuxHardware();

            // Devices are refreshed before the metadata is read so that the RAID metadata reflects
            // the arrays currently present.
            hardwareEnumerator.RefreshDevices();

            var metadataService = GetRaidMetadataService();
            var metadata = metadataService.GetMetadata();
            if (metadata != null)
            {
                foreach (var vg in metadata.VolumeGroups)
                {
                    if (vg.PhysicalVolumes.Any(pv => string.CompareOrdinal(pv.Device, devicePath) == 0))
                    {
                        // Set only when the array device itself was unmounted; it stays empty when
                        // the partition branch was taken, which skips the base cleanup below.
                        var curMountPath = string.Empty;

                        var curMp = GetMountPointForDevice(vg.LogicalVolume.DeviceName);

                        if ((curMp != null) && UnmountMp(curMp))
                        {
                            Directory.Delete(curMp.MountPath);
                            curMountPath = curMp.MountPath;
                        }
                        else
                        {
                            // When the array is not mounted as a whole, its partitions, LVM
                            // members or RAID members are handled recursively, with base directory
                            // removal enabled.
                            ProcessUnmountDevice(vg.LogicalVolume.DeviceName, true);
                        }

                        // eject disk
                        if (driver != null)
                        {
                            driver.DetachDevice(vg.LogicalVolume.DeviceName);
                        }

                        // stop raid
                        var stdOut = string.Empty;
                        // The configuration backup only runs after a successful stop, so a failed
                        // stop leaves the saved configuration unchanged.
                        if (LinuxUtilities.ExecuteRaidCommand("--stop " + vg.LogicalVolume.DeviceName, ref stdOut))
                        {
                            LinuxUtilities.BackupRaidConfig();
                        }

                        if (!string.IsNullOrEmpty(curMountPath))
                        {
                            if (deleteBaseMountPath)
                            {
                                var curMountPathBase = curMountPath.Substring(0, curMountPath.LastIndexOf('/'));
                                if (!string.IsNullOrEmpty(curMountPathBase) && Directory.Exists(curMountPathBase))
                                {
                                    Directory.Delete(curMountPathBase);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unmount flow for one device: resolves the attached volume, runs the local unmounts, then
        /// unattaches. A null argument object only prints the usage error.
        /// </summary>
        private void PerformUnmount(UnmountCommandArguments args)
        {
            if (args != null)
            {
                // This check prints a warning but does not return; whether anything is unmounted
                // is decided by the attached-volume lookup below.
                if (!File.Exists(args.DevicePath) || !args.DevicePath.StartsWith("/dev/nbd", StringComparison.Ordinal))
                {
                    Console.WriteLine("The network block device '{0}' does not exist or is invalid.", args.DevicePath);
                }

                // Requires an exact, case-sensitive match between a volume's display name and the
                // device path, e.g. "/dev/nbd0".
                var curVolumeName = GetAttachedVolumeNames().FirstOrDefault(mvn => mvn.DisplayName == args.DevicePath);
                if (curVolumeName != null)
                {
                    // Local file systems, LVM groups and RAID arrays are taken down before the
                    // volume is unattached, because the device they sit on disappears once it is
                    // unattached. An unmount failure throws here, so the volume is then not
                    // unattached and no success message is printed.
                    ProcessUnmountDevice(args.DevicePath);

                    UnattachVolume(curVolumeName);
                    Console.WriteLine("Successfully unmounted remote recovery point volume.");
                }
                else
                {
                    Console.WriteLine("The network block device '{0}' is not currently attached to a remote recovery point volume", args.DevicePath);
                }
            }
            else
            {
                Console.WriteLine("Invalid arguments for unmount command.  Please enter valid arguments or type help for more information.");
            }
        }

        public override void HandleCommand()
        {
            // Splitting on a single space turns repeated spaces into empty entries;
            // CreateFromInteractive receives them as they are.
            var args = UnmountCommandArguments.CreateFromInteractive(Parser.CommandArguments.Arguments.Split(new[] { ' ' }));
            PerformUnmount(args);
        }

        public override void HandleInteractiveCommand()
        {
            var args = UnmountCommandArguments.CreateFromInteractive(StateManager.CommandParameters);
            PerformUnmount(args);
        }

        #region private methods

        /// <summary>
        /// Any exception from dismounting is caught and reported on the console, so callers
        /// continue and still print their success message.
        /// </summary>
        private void UnattachVolume(VolumeName volume)
        {
            Console.WriteLine("Unattaching '{0}' from remote recovery point volume", volume.DisplayName);

            try
            {
                // Unattach
                GetTevoLibWrapper().DismountVirtualDiskVolume(volume);
            }
            catch
            {
                Console.WriteLine("Failed to unattach '{0}' from remote recovery point volume.", volume.DisplayName);
            }
        }

        /// <summary>
        /// Resolves the mount point by device identifier rather than by path string, then unmounts
        /// it.
        /// </summary>
        private bool UnmountVolume(VolumeName volume)
        {
            return UnmountMp(GetMountPointForVolume(volume));
        }

        private bool UnmountDevice(string devicePath)
        {
            return UnmountMp(GetMountPointForDevice(devicePath));
        }

        /// <summary>
        /// Returns true both when there is nothing mounted and after a successful unmount. A failed
        /// unmount prints a hint about permissions and is then raised as InvalidOperationException
        /// rather than returned as false.
        /// </summary>
        private bool UnmountMp(LinuxMountPoint mp)
        {
            var success = true;
            if (mp != null)
            {
                // Console.Write leaves the line open so that "success." or "failed." completes the
                // same output line.
                Console.Write("Detected '{0}' was mounted to '{1}', unmounting...", mp.DevicePath, mp.MountPath);

                // unmount the local file system
                try
                {
                    LinuxUtilities.UnmountDevice(mp.MountPath, false, false);
                }
                catch
                {
                    success = false;
                }

                if (success)
                {
                    Console.WriteLine("success.");
                }
                else
                {
                    Console.WriteLine("failed.  Please make sure you have the appropriate permissions.  Are you running with sudo?");
                    throw new InvalidOperationException(string.Format(
                        "Failed to unmount '{0}' from '{1}'.  Check permissions or unmount manually.", mp.DevicePath, mp.MountPath));
                }
            }

            return success;
        }

        /// <summary>
        /// Compares device identifiers, so a mount that names the device through a different path
        /// to the same node still matches.
        /// </summary>
        private LinuxMountPoint GetMountPointForVolume(VolumeName volume)
        {
            var mountPoints = LinuxMountPoint.GetMountPoints();
            var devId = LinuxDeviceId.FromPath(volume.DisplayName);
            return mountPoints.FirstOrDefault(mp => (mp.DeviceId == devId));
        }

        private LinuxMountPoint GetMountPointForDevice(string devicePath)
        {
            // Exact string match on the device path as reported for the mount point; returns null
            // when the device is not mounted.
            return LinuxMountPoint.GetMountPoints().FirstOrDefault(mp => (mp.DevicePath == devicePath));
        }

        #endregion private methods
    }

    /// <summary>
    ///     Handler for the serverinfo command, to set or show credentials stored on this host
    /// </summary>
    public class ServerInfoHandler : CommandHandler
    {
        /// <summary>
        /// Constructor used by InteractiveCommandLineHost
        /// </summary>
        public ServerInfoHandler(InteractiveStateManager manager)
            : base(manager)
        {
            // Cleared because this command's only work is prompting for and storing credentials.
            RequiresServerCredentials = false;
        }

        public override void HandleInteractiveCommand()
        {
            StateManager.PromptUserForCredentials();
        }
    }

    /// <summary>
    ///     Handler for list volumes command
    /// </summary>
    public class ListLocalMountsHandler : CommandHandler
    {
        #region ctors

        /// <summary>
        /// Constructor used by CommandLineHost
        /// </summary>
        public ListLocalMountsHandler(CommandParser p)
            : base(p)
        {
            // Listing needs only local device and mount information, so server credentials are not
            // required.
            RequiresServerCredentials = false;
        }

        /// <summary>
        /// Constructor used by InteractiveCommandLineHost
        /// </summary>
        public ListLocalMountsHandler(InteractiveStateManager manager)
            : base(manager)
        {
            RequiresServerCredentials = false;
        }

        #endregion ctors

        #region methods

        /// <summary>
        /// Prints one table row per attached volume with the file system kind and every local mount
        /// point that derives from it. Mount points and LVM metadata are read once for all volumes;
        /// RAID metadata is loaded lazily on the first RAID device seen. An empty list prints only
        /// a notice.
        /// </summary>
        public void DisplayVolumes(List<VolumeName> vols)
        {
            if (vols.Count > 0)
            {
                Console.WriteLine("Found {0} attached remote volume(s):", vols.Count);
                Console.WriteLine();
                // Header and rows share this format: a 4-character right-aligned index, a
                // 20-character device, a 15-character file system, 5 spaces, then the left-aligned
                // mount list.
                Console.WriteLine("{0,4}{1,20}{2,15}{3,5}{4,-36}", string.Empty, "Device", "Filesystem", string.Empty, "Mount Points");

                var hardwareEnumerator = GetLinuxHardware();
                var mountPoints = LinuxMountPoint.GetMountPoints();
                // Read once before the loop so each volume is matched against the same snapshot of
                // mount and LVM state.
                var lvmMetadata = GetLvmMetadataService().GetMetadata();

                RaidMetadata raidMetadata = null;

                for (var i = 0; i < vols.Count; ++i)
                {
                    var vol = vols[i];
                    var mps = string.Empty;
                    var volDevId = LinuxDeviceId.FromPath(vol.DisplayName);

                    var devMounts = new List<string>();
                    // Holds the kind of the last matching mount point, so a volume with several
                    // mounts shows only one type.
                    string curFs = string.Empty;

                    foreach (var mp in mountPoints)
                    {
                        // Direct mount of the volume device: the reported type is the mounted file
                        // system.
                        if (mp.DeviceId == volDevId)
                        {
                            devMounts.Add(mp.MountPath);
                            curFs = mp.MountedFilesystemType;
                        }
                        else
                        {
                            // Partition of the volume: the character right after the volume name
                            // must be 'p', so "/dev/nbd0p2" matches "/dev/nbd0" while "/dev/nbd10"
                            // does not match "/dev/nbd1", because its next character is '0'.
                            if (mp.DevicePath.StartsWith(vol.DisplayName, StringComparison.Ordinal) && (mp.DevicePath.Length > vol.DisplayName.Length) && (mp.DevicePath[vol.DisplayName.Length] == 'p'))
                            {
                                devMounts.Add(mp.MountPath);
                                curFs = "disk";
                            }
                            else
                            {
                                if ((lvmMetadata != null) && LinuxDisk.IsDeviceLvm(mp.DevicePath))
                                {
                                    foreach (var vg in lvmMetadata.VolumeGroups)
                                    {
                                        if (vg.LogicalVolumes.Any(lv => string.CompareOrdinal(lv.DeviceName, mp.DevicePath) == 0))
                                        {
                                            // The group must have a physical volume that is the
                                            // volume device itself or one of its 'p' partitions,
                                            // using the same prefix rule as the partition check.
                                            if (vg.PhysicalVolumes.Any(pv => pv.Device.StartsWith(vol.DisplayName, StringComparison.Ordinal) && ((pv.Device.Length == vol.DisplayName.Length) || (pv.Device.Length > vol.DisplayName.Length) && pv.Device[vol.DisplayName.Length] == 'p')))
                                            {
                                                devMounts.Add(mp.MountPath);
                                                curFs = "lvm";
                                            }

                                            // Stops at the first group owning this logical volume,
                                            // whether or not that group belongs to the current
                                            // volume.
                                            break;
                                        }
                                    }
                                }
                                else if (LinuxDisk.IsDeviceRaid(mp.DevicePath))
                                {
                                    // Devices are refreshed and RAID metadata is read at most once
                                    // per call, and only when some mount point is a RAID device.
                                    if (raidMetadata == null)
                                    {
                                        hardwareEnumerator.RefreshDevices();
                                        raidMetadata = GetRaidMetadataService().GetMetadata();
                                    }

                                    if (raidMetadata != null)
                                    {
                                        foreach (var vg in raidMetadata.VolumeGroups)
                                        {
                                            // Matches the array device itself or one of its
                                            // partitions, e.g. "/dev/md0p1" for the array
                                            // "/dev/md0".
                                            if ((string.CompareOrdinal(vg.LogicalVolume.DeviceName, mp.DevicePath) == 0) || mp.DevicePath.StartsWith(vg.LogicalVolume.DeviceName + "p", StringComparison.Ordinal))
                                            {
                                                if (vg.PhysicalVolumes.Any(pv => pv.Device.StartsWith(vol.DisplayName, StringComparison.Ordinal) && ((pv.Device.Length == vol.DisplayName.Length) || (pv.Device.Length > vol.DisplayName.Length) && pv.Device[vol.DisplayName.Length] == 'p')))
                                                {
                                                    devMounts.Add(mp.MountPath);
                                                    curFs = "raid";
                                                }

                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (devMounts.Count > 0)
                    {
                        mps = string.Join(", ", devMounts);
                    }

                    // Row numbers are 1-based, and the mount column is empty when nothing derived
                    // from the volume is mounted.
                    Console.WriteLine("{0,4}{1,20}{2,15}{3,5}{4,-36}", i + 1, vol.DisplayName, curFs, string.Empty, mps);
                }
            }
            else
            {
                Console.WriteLine("No remote volumes are currently mounted to this machine");
            }
        }

        public override void HandleCommand()
        {
            var vols = GetAttachedVolumeNames();
            DisplayVolumes(vols);
        }

        public override void HandleInteractiveCommand()
        {
            var vols = GetAttachedVolumeNames();
            DisplayVolumes(vols);
        }

        #endregion methods
    }

    /// <summary>
    ///     Handler for the mbrwriter command
    /// </summary>
    internal class MbrWriterCommandHandler : CommandHandler
    {
        #region static memebers

        /// <summary>
        /// Reads the boot loader install script path from the application settings, printing a
        /// notice and falling back to a built-in path when the setting is missing or empty.
        /// </summary>
        private static string GetGrubWriterConf()
        {
            var grubWriterPath = System.Configuration.ConfigurationManager.AppSettings["grubInstallScriptPath"];
            if (string.IsNullOrEmpty(grubWriterPath))
            {
                Console.WriteLine("Configuration error: Cannot find the script file path in config. Using the default value");
                grubWriterPath = "/opt/apprecovery/scripts/grubinstall.sh";
            }

            return grubWriterPath;
        }

        /// <summary>
        /// Initialized once when the type is first used, so changing the setting later has no
        /// effect in a running process.
        /// </summary>
        private static string _grubWriter = GetGrubWriterConf();

        #endregion static memebers

        /// <summary>
        ///     Constructor used by InteractiveCommandLineHost
        /// </summary>
        public MbrWriterCommandHandler(InteractiveStateManager manager)
            : base(manager)
        {
        }

        /// <summary>
        /// Validates in order: the partition device exists, its mount point is exactly "/" or
        /// "/boot", and the target drive exists. The first failure prints a message and stops
        /// before the script runs.
        /// </summary>
        public override void HandleInteractiveCommand()
        {
            var args = MbrWriterCommandArguments.CreateFromInteractive(StateManager.CommandParameters);

            if (args != null)
            {
                if (!File.Exists(args.DevicePath))
                {
                    Console.WriteLine("The block device '{0}' does not exist or is invalid.", args.DevicePath);
                    return;
                }

                // Exact string comparison, so variants such as "/boot/" are rejected.
                if (args.MountPoint != "/" && args.MountPoint != "/boot")
                {
                    Console.WriteLine("Input partition should have mount point / or /boot");
                    return;
                }

                if (!File.Exists(args.DrivePath))
                {
                    Console.WriteLine("The block device '{0}' does not exist or is invalid.", args.DrivePath);
                    return;
                }

                InstallMbr(args);
            }
            else
            {
                Console.WriteLine("Invalid arguments for mbrwriter command.  Please enter valid arguments or type help for more information.");
            }
        }

        #region private methods

        /// <summary>
        /// Runs the install script with the partition device, its mount point and the target drive
        /// as space-separated arguments, then prints everything the script wrote to standard
        /// output.
        /// </summary>
        private void InstallMbr(MbrWriterCommandArguments args)
        {
            var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = _grubWriter,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                Arguments = string.Format("{0} {1} {2}", args.DevicePath, args.MountPoint, args.DrivePath)
            });
            // Standard output is read to the end before WaitForExit, because the child can block
            // on a full pipe if nobody drains it while the parent waits.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Console.WriteLine(output);
        }

        #endregion private methods
    }

    /// <summary>
    /// Snapshot handler: copies a source block device into a target image file plus a companion
    /// ".bitmap" file of the 512-byte sectors that were copied.
    /// </summary>
    internal class SnapshotCommandHandler : CommandHandler
    {
        /// <summary>
        /// Snapshot driver obtained once per handler instance in either constructor and shared by
        /// every snapshot this handler takes.
        /// </summary>
        private IBlockSnap _blksnap;

        #region ctors

        /// <summary>
        ///     Constructor used by CommandLineHost
        /// </summary>
        public SnapshotCommandHandler(CommandParser parser)
            : base(parser)
        {
            RequiresServerCredentials = false;
            _blksnap = GetBlockSnapDriver();
        }

        /// <summary>
        ///     Constructor used by InteractiveCommandLineHost
        /// </summary>
        public SnapshotCommandHandler(InteractiveStateManager manager)
            : base(manager)
        {
            RequiresServerCredentials = false;
            _blksnap = GetBlockSnapDriver();
        }

        #endregion ctors

        public override void HandleCommand()
        {
            // Non-interactive runs pass askUser false, so an existing target file is replaced
            // without reading a reply.
            var args = SnapshotCommandArguments.CreateFromInteractive(Parser.CommandArguments.Arguments.Split(new[] { ' ' }));
            PerformSnapshot(args, false);
        }

        public override void HandleInteractiveCommand()
        {
            LogDebugInfo();
            var args = SnapshotCommandArguments.CreateFromInteractive(StateManager.CommandParameters);
            PerformSnapshot(args);
        }

        #region private methods

        /// <summary>
        /// Validates the arguments, enables change logging on the source volume if needed, refuses
        /// a target on the source itself, pre-sizes the image file, then builds and saves the
        /// allocation bitmap and transfers the data. Linux file systems are read through a driver
        /// snapshot that is completed on success or cancelled on failure; other file systems are
        /// read straight from the source device.
        /// </summary>
        private void PerformSnapshot(SnapshotCommandArguments args, bool askUser = true)
        {
            // Both paths must be absolute: the source must start with "/dev/" and the target with
            // "/"; empty or null values fail here.
            if ((args == null) ||
                string.IsNullOrEmpty(args.SourceDevice) || !args.SourceDevice.StartsWith("/dev/", StringComparison.Ordinal) ||
                string.IsNullOrEmpty(args.TargetPath) || !args.TargetPath.StartsWith("/", StringComparison.Ordinal))
            {
                Console.WriteLine("Invalid arguments for snapshot command.  Please enter valid arguments or type help for more information.");
                return;
            }

            _logger.Debug("Source device ({0}) exists? {1}", args.SourceDevice, File.Exists(args.SourceDevice));

            if (!File.Exists(args.SourceDevice))
            {
                Console.WriteLine("The source device does not exist.  Please specify a valid source device.");
                return;
            }

            var hardwareEngine = GetLinuxHardware();
            hardwareEngine.RefreshDevices();
            // Devices are refreshed first so the partition lookup sees the current device list;
            // without a partition there is no size or file system to work with.
            var devP = hardwareEngine.GetPartitionForDevice(args.SourceDevice);
            if (devP == null)
            {
                Console.WriteLine("Failed to get partition for source device.");
                return;
            }

            // The driver API is addressed through a volume name built from the partition's GUID
            // name, not from the device path.
            var volName = new VolumeName(devP.GuidName);

            var dmm = GetDriverMetadataManager();
            var apiImpl = new DriverApiImplementation(hardwareEngine, _blksnap, dmm);

            // Logging is enabled only when the driver metadata does not already show it, and a
            // failure to enable it ends the command.
            if (!dmm.IsEnabled(devP))
            {
                try
                {
                    apiImpl.EnableVolumeLogging(volName);
                }
                catch (Exception ex)
                {
                    _logger.DebugException(ex, "Failed to enable source device volume logging");
                    Console.WriteLine("Failed to enable source device volume logging.");
                    return;
                }
            }

            var targetDev = hardwareEngine.GetDeviceForFile(args.TargetPath);
            if (targetDev != null)
            {
                // The target file's device is compared with both its short and full path forms, so
                // writing the image onto the device being copied is refused either way.
                if ((string.CompareOrdinal(args.SourceDevice, targetDev.DevicePath) == 0) || (string.CompareOrdinal(args.SourceDevice, targetDev.DeviceFullPath) == 0))
                {
                    Console.WriteLine("We can not put snapshot of device to itself.");
                    return;
                }
            }

            if (File.Exists(args.TargetPath))
            {
                Console.WriteLine(string.Format("Target file '{0}' already exists and will be rewrited.", args.TargetPath));
                Console.Write("Are you sure you want to proceed? (Y/N) ");
                // Only "yes" or "y" after lowering case and trimming proceeds; any other reply
                // returns with the existing file untouched.
                var input = askUser ? Console.ReadLine().ToLower().Trim() : "yes";

                if ((input != "yes") && (input != "y"))
                {
                    return;
                }

                File.Delete(args.TargetPath);
            }

            try
            {
                var fs = File.Create(args.TargetPath);
                // The file is pre-sized to the partition's byte count, so sectors that are never
                // transferred remain as the file's unwritten region.
                fs.SetLength((long)devP.NumberOfBytes);
                fs.Close();
            }
            catch (Exception ex)
            {
                _logger.DebugException(ex, "Failed to create device snapshot file.");
                Console.WriteLine("Failed to create device snapshot file.");
                return;
            }

            // Only Linux file systems go through a driver snapshot; everything else is read from
            // the live source device.
            var useSnapshot = devP.FileSystem.ToFileSystemType().IsLinux();
            var useSnapshotDevice = string.Empty;
            try
            {
                // With a snapshot the bitmap and the data both come from the returned snapshot
                // device, so they describe the same frozen state.
                useSnapshotDevice = useSnapshot
                    ? apiImpl.RequestSnapshot(args.SourceDevice, false)
                    : args.SourceDevice;

                var bitmap = GetAllocatedBlocks(devP, useSnapshotDevice, dmm);
                // The bitmap is written beside the image, e.g. "/backup/sda1.img" gets
                // "/backup/sda1.img.bitmap", before the data transfer begins.
                SaveBitmap(bitmap, args.TargetPath + ".bitmap");
                TransferData(bitmap, useSnapshotDevice, args.TargetPath, devP.NumberOfBytes);

                if (useSnapshot)
                {
                    apiImpl.CompleteSnapshot(args.SourceDevice);
                }
            }
            catch (Exception ex)
            {
                _logger.DebugException(ex, "Failed to get device snapshot.");
                Console.WriteLine("Failed to get device snapshot.");

                // Cancelled only when a snapshot device was actually returned, since a failure
                // inside RequestSnapshot leaves the variable empty.
                if (useSnapshot && !string.IsNullOrEmpty(useSnapshotDevice))
                {
                    apiImpl.CancelSnapshot(args.SourceDevice);
                }
            }
        }

        /// <summary>
        /// Writes the bitmap's own serialized form to a new file, replacing any existing one.
        /// </summary>
        private void SaveBitmap(IBitmap bitmap, string path)
        {
            using (var fs = File.Create(path))
            {
                bitmap.Save(fs);
                fs.Close();
            }
        }

        /// <summary>
        /// Builds the bitmap of 512-byte sectors to copy, sized by rounding the partition length
        /// up, e.g. 1000 bytes gives 2 sectors. Swap and raw partitions and file systems that
        /// cannot be parsed fall back to fixed ranges; parsed Linux file systems use their own
        /// allocation bitmap.
        /// </summary>
        private IBitmap GetAllocatedBlocks(LinuxPartition partition, string snapshotDevicePath, IDriverMetadataManager dmm)
        {
            if (partition.IsSwap)
            {
                // For swap only the leading 8 sectors, starting at 0, are marked; the rest of the
                // swap area is not copied.
                var swapBitmap = new SparseBitmap((ulong)Math.Ceiling(partition.NumberOfBytes / 512d));
                swapBitmap.SetRange(0, 8, true);

                return swapBitmap;
            }

            if (partition.IsRaw)
            {
                // A raw partition has no file system to read allocation from, so every sector is
                // marked.
                var numBlocks = (ulong)Math.Ceiling(partition.NumberOfBytes / 512d);
                var rawBitmap = new SparseBitmap(numBlocks);
                rawBitmap.SetRange(0, numBlocks, true);

                return rawBitmap;
            }

            var fsType = partition.FileSystem.ToFileSystemType();

            if (_useAafsLib && fsType.IsLinux())
            {
                var linuxFs = FileSystemLinux.GetFileSystemInformation(snapshotDevicePath, false, false, true);
                // The parsed file system is used only when it supplies an allocation bitmap and a
                // nonzero block size and block count; otherwise the whole partition is marked
                // below.
                if ((linuxFs != null) && (linuxFs.FsBitmap != null) && (linuxFs.BlockSize != UInt32.MinValue) && (linuxFs.BlockCount != UInt64.MinValue))
                {
                    // The bitmap is first built in file system blocks and then converted to
                    // 512-byte units; with 4096-byte blocks each allocated block becomes 8
                    // sectors.
                    var allocatedBitmap = new SparseBitmap((ulong)Math.Ceiling(partition.NumberOfBytes / ((double)linuxFs.BlockSize)));
                    allocatedBitmap.SetBytes(0, linuxFs.FsBitmap, linuxFs.BlockCount);

                    var fsBitmap = allocatedBitmap.TranslateUnits(linuxFs.BlockSize, 512);

                    // Extent exclusion runs only for file system types outside the listed
                    // exceptions, and it needs the snapshot mounted read-only under a temporary
                    // directory.
                    if (_useFileExtents && (fsType != FileSystemType.Xfs) && (fsType != FileSystemType.Swap) && (fsType != FileSystemType.Jfs) && (fsType != FileSystemType.Ext2))
                    {
                        // The temporary mount directory is named after the partition's unique id
                        // under "/tmp".
                        var mountTempDir = Path.Combine("/tmp", partition.UniqueId.ToString());
                        bool snapshotMounted = false;

                        try
                        {
                            Directory.CreateDirectory(mountTempDir);

                            var args = LinuxUtilities.GetMountArgs(fsType, true, snapshotDevicePath);
                            LinuxUtilities.MountDevice(snapshotDevicePath, mountTempDir, args, _mountTimeout);
                            snapshotMounted = true;

                            ExcludeCopyOnWriteStorageFileExtentsFromBitmap(snapshotDevicePath, mountTempDir, linuxFs.FsType, linuxFs.BlockSize, fsBitmap, dmm);
                            ExcludeBitmapStorageFileExtentsFromBitmap(snapshotDevicePath, mountTempDir, linuxFs.FsType, linuxFs.BlockSize, fsBitmap, dmm);
                        }
                        catch (Exception ex)
                        {
                            _logger.ErrorException(ex, string.Format("Failed to process files extents for device '{0}'.", snapshotDevicePath));
                        }
                        finally
                        {
                            // Unmounting and removing the directory happen only after a successful
                            // mount, so an unmounted directory is not removed here.
                            if (snapshotMounted)
                            {
                                LinuxUtilities.UnmountDevice(mountTempDir, false, true);
                                Directory.Delete(mountTempDir);
                            }
                        }
                    }

                    return fsBitmap;
                }
            }

            // Fallback for non-Linux or unparsed file systems: every sector of the partition is
            // marked so the whole device is copied.
            var blockCount = (ulong)Math.Ceiling(partition.NumberOfBytes / 512d);
            var bitmap = new SparseBitmap(blockCount, DefaultBlockSize);
            bitmap.SetRange(0, blockCount, true);

            return bitmap;
        }

        #endregion private methods
    }
}
