/*
 * Attaches a remote recovery point volume image to a local nbd device and mounts what it finds
 * there on Linux. PerformMount runs the checks: a free nbd device, the mount directory, an
 * existing mount, and file system compatibility. It then attaches the image and passes the device
 * to ProcessAttachedDevice. That method probes the file system and sends LVM and RAID members,
 * after a console confirmation, to MountLvm or MountRaid. It walks whole disks through their pN
 * partitions and mounts plain file systems with MountDevice. MountRaid feeds each assembled array
 * back into ProcessAttachedDevice. Results are combined with &=, so one failed mount makes the
 * overall result false while the remaining devices are still processed.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Quanevex.Commands;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Utilities.Converters;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.Implementation.Metadata;
using Replay.Common.Implementation.VirtualDiskDriver;
using Replay.Common.Implementation.Drivers;
using Replay.Common.Implementation.Win32Api;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Lvm;
using Replay.Common.Contracts.Raid;
using System.Configuration;

namespace Replay.Quanevex.Handlers
{
	public class MountCommandHandler : CommandHandler
	{
        /// <summary>
        /// Refreshed in MountRaid before RAID metadata is read, so array devices assembled by the
        /// incremental add are seen.
        /// </summary>
        private LinuxHardware _linuxHardware;
        /// <summary>
        /// Read only after vgscan has run, in ProcessAttachedDevice or MountLvm.
        /// </summary>
        private ILvmMetadataService _lvmMetadataService;
		private IRaidMetadataService _raidMetadataService;

        [DllImport("libc", EntryPoint = "mount")]
        static extern int mount(string path);

		/// <summary>
		/// Both constructors obtain the same hardware and metadata services before any mount path
		/// uses them.
		/// </summary>
		public MountCommandHandler(CommandParser parser)
			: base(parser)
		{
            _linuxHardware = GetLinuxHardware();
            _lvmMetadataService = GetLvmMetadataService();
			_raidMetadataService = GetRaidMetadataService();

			RequiresServerCredentials = true;
        }

        public MountCommandHandler(InteractiveStateManager manager)
            : base(manager)
        {
            _linuxHardware = GetLinuxHardware();
            _lvmMetadataService = GetLvmMetadataService();
			_raidMetadataService = GetRaidMetadataService();

			RequiresServerCredentials = true;
        }

		public override void HandleCommand()
		{
			var state = new InteractiveStateManager(Parser.ServerInformation);

    		state.GetAgents();

            // The args may be null when parsing fails; PerformMount reports that case.
            var args = MountCommandArguments.CreateFromInteractive(Parser.CommandArguments.Arguments.Split(' '), state);
            PerformMount(args, Parser.ServerInformation);
		}

        public override void HandleInteractiveCommand()
        {
            var args = MountCommandArguments.CreateFromInteractive(StateManager.CommandParameters, StateManager);
            PerformMount(args, StateManager.ServerInformation);
        }

        /// <summary>
        /// Accepts Linux file systems other than ISO9660 and F2FS, and accepts XFS only when
        /// canMountXfs is set. For example, Xfs with canMountXfs false gives (false | false), which
        /// is rejected, while Ext4 with false gives (true | false), which is accepted.
        /// </summary>
        private bool CanMountFs(FileSystemType fsType, bool canMountXfs = true)
        {
            return fsType.IsLinux() && fsType != FileSystemType.Iso9660 && fsType != FileSystemType.F2Fs &&
                   (fsType != FileSystemType.Xfs | canMountXfs);
        }

        /// <summary>
        /// Returns true unless an attempted mount fails. Declined prompts, unsupported file systems
        /// and NoAutomount leave it true. A Disk source with no file system on the whole device is
        /// treated as a partitioned disk.
        /// </summary>
        private bool ProcessAttachedDevice(string devicePath, DataSourceType dataSourceType, string mountPath, MountFlags mountFlags, bool canMountXfs)
        {
            GetLinuxHardware().RefreshDevices();
            bool result = true;
            var fsInfo = FileSystemLinux.GetFileSystemInformation(devicePath, true);
            bool attachedWholeDisk = dataSourceType == DataSourceType.Disk && fsInfo == null;
            bool mountedLvm = false;
            bool mountedRaid = false;

            if (fsInfo != null)
            {
                if (string.CompareOrdinal(fsInfo.FsType, "LVM2_member") == 0)
                {
                    mountedLvm = true;
                    Console.WriteLine(string.Format("{0} detected on '{1}'", fsInfo.FsType, devicePath));
                    Console.Write("Mounting LVM with existing VG name can take unexpected result. Are you sure you want to proceed? (Y/N) ");
                    // Any answer other than y or yes skips the mount. Because mountedLvm is
                    // already set, the single-file-system branch below is skipped as well.
                    string answer = Console.ReadLine().ToLower().Trim();
                    if (answer == "yes" || answer == "y")
                        result &= MountLvm(devicePath, mountPath, mountFlags, null, canMountXfs);
                }
                else if (string.CompareOrdinal(fsInfo.FsType, "linux_raid_member") == 0)
                {
                    mountedRaid = true;
                    Console.WriteLine(string.Format("{0} detected on '{1}'", fsInfo.FsType, devicePath));
                    Console.Write("Mounting RAID with existing name can take unexpected result. Are you sure you want to proceed? (Y/N) ");
                    string answer = Console.ReadLine().ToLower().Trim();
                    if (answer == "yes" || answer == "y")
                        result &= MountRaid(devicePath, mountPath, mountFlags, canMountXfs);
                }
            }

            if (attachedWholeDisk)
            {
                Console.WriteLine(string.Format("Disk mounted to '{0}', trying to get partitions...", devicePath));
                LvmMetadata lvmMetadata = null;
                int nPartNumber = 1;
                // Partitions are probed as devicePath plus "p1", "p2" and so on until the first
                // missing node, so "/dev/nbd0" gives "/dev/nbd0p1". Each partition is mounted
                // under mountPath/pN; for example "/mnt/rp/" becomes "/mnt/rp/p1".
                string partitionName = devicePath + "p1";
                while (File.Exists(partitionName))
                {
                    Console.Write(string.Format("Got partition #'{0}', trying to get fs type... ", nPartNumber));
                    fsInfo = FileSystemLinux.GetFileSystemInformation(partitionName, true);
                    if (fsInfo != null)
                    {
                        Console.WriteLine(string.Format("{0} detected on '{1}'", fsInfo.FsType, partitionName));
                        var partitionMountPath = mountPath.TrimEnd('/') + string.Format("/p{0}", nPartNumber);
                        if (string.CompareOrdinal(fsInfo.FsType, "LVM2_member") == 0)
                        {
                            Console.Write("Mounting LVM with existing VG name can take unexpected result. Are you sure you want to proceed? (Y/N) ");
                            var answer = Console.ReadLine().ToLower().Trim();
                            if (answer == "yes" || answer == "y")
                            {
                                // LVM metadata is scanned once per disk and reused for later LVM
                                // partitions. If vgscan fails it stays null, and MountLvm attempts
                                // the scan itself.
                                if (lvmMetadata == null && LinuxUtilities.ExecuteLvmCommand("vgscan --mknodes"))
                                {
                                    LinuxUtilities.BackupLvmConfig();
                                    lvmMetadata = _lvmMetadataService.GetMetadata();
                                }

                                result &= MountLvm(partitionName, partitionMountPath, mountFlags, lvmMetadata, canMountXfs);
                            }
                        }
                        else if (string.CompareOrdinal(fsInfo.FsType, "linux_raid_member") == 0)
                        {
                            Console.Write("Mounting RAID with existing name can take unexpected result. Are you sure you want to proceed? (Y/N) ");
                            var answer = Console.ReadLine().ToLower().Trim();
                            if (answer == "yes" || answer == "y")
                                result &= MountRaid(partitionName, partitionMountPath, mountFlags, canMountXfs);
                        }
						else
                        {
                            var fs = FileSystemTypeConverter.ToFileSystemType(fsInfo.FsType);
                            // NoAutomount suppresses plain file system mounts here. The mount is
                            // read-only unless the Writable flag is set.
                            if (CanMountFs(fs, canMountXfs) &&
                                (mountFlags & MountFlags.NoAutomount) != MountFlags.NoAutomount)
                                result &= MountDevice(partitionName, partitionMountPath, fs, (mountFlags & MountFlags.Writable) != MountFlags.Writable);
                        }
                    }
                    else
                    {
                        Console.WriteLine("Failed");
                    }

                    // Numbering advances even after a failed probe; only a missing partition node
                    // ends the loop.
                    partitionName = devicePath + string.Format("p{0}", ++nPartNumber);
                }
            }
            else if (!mountedLvm && !mountedRaid && (mountFlags & MountFlags.NoAutomount) != MountFlags.NoAutomount)
            {
                // fsInfo can be null here for a non-Disk source, so the converted type decides
                // through CanMountFs whether to mount or to warn.
                var fs = FileSystemTypeConverter.ToFileSystemType(fsInfo?.FsType);
                if (CanMountFs(fs, canMountXfs))
                {
                    // This is plain assignment because it is the only mount on this path.
                    result = MountDevice(devicePath, mountPath, fs, (mountFlags & MountFlags.Writable) != MountFlags.Writable);
                }
                else
                {
                    Console.WriteLine(string.Format("WARNING! Mounting {0} RP to the system can lead to the unexpected result.", fs.ToFileSystemName()));
                    Console.WriteLine("Skipping mount operation...");
                    Console.WriteLine("You can perform mount manually from the command line with appropriate mount flags.");
                }
            }
            return result;
        }

        /// <summary>
        /// Activates each volume group whose physical volumes are all nbd devices and include
        /// devicePath. Unless NoAutomount is set, it then mounts every supported logical volume at
        /// mountPath/VG/LV. Groups that fail pvscan or vgchange are skipped without changing the
        /// result.
        /// </summary>
        private bool MountLvm(string devicePath,
                              string mountPath,
                              MountFlags mountFlags,
                              LvmMetadata lvmMetadata = null,
                              bool canMountXfs = true)
        {
            bool result = true;

            // Metadata passed in by the caller is reused. Otherwise vgscan runs, the LVM config is
            // backed up and the metadata is read. If vgscan fails, nothing is mounted and the
            // method returns true.
            if (lvmMetadata == null && LinuxUtilities.ExecuteLvmCommand("vgscan --mknodes"))
            {
                LinuxUtilities.BackupLvmConfig();
                lvmMetadata = _lvmMetadataService.GetMetadata();
            }

            if (lvmMetadata != null)
            {
                foreach (var volumeGroup in lvmMetadata.VolumeGroups)
                {
                    // Groups with any physical volume outside /dev/nbd are left alone, so volume
                    // groups that include local disks are never activated here.
                    if (!volumeGroup.PhysicalVolumes.All(pv => pv.Device.StartsWith("/dev/nbd", StringComparison.Ordinal)))
                        continue;

                    if (!volumeGroup.PhysicalVolumes.Any(pv => string.CompareOrdinal(pv.Device, devicePath) == 0))
                        continue;

                    if (!LinuxUtilities.ExecuteLvmCommand("pvscan --cache"))
                        continue;

                    if (!LinuxUtilities.ExecuteLvmCommand("vgchange -a y " + volumeGroup.Name))
                        continue;

                    // With NoAutomount the group stays activated but nothing is mounted.
                    if ((mountFlags & MountFlags.NoAutomount) != MountFlags.NoAutomount)
                    {
                        if (!Directory.Exists(mountPath))
                            Directory.CreateDirectory(mountPath);

                        var volumeGroupMountPath = mountPath + "/" + volumeGroup.Name;
                        if (!Directory.Exists(volumeGroupMountPath))
                            Directory.CreateDirectory(volumeGroupMountPath);

                        foreach (var logicalVolume in volumeGroup.LogicalVolumes)
                        {
                            // Logical volumes without a recognized or supported file system are
                            // skipped without affecting the result.
                            var fsInfo = FileSystemLinux.GetFileSystemInformation(logicalVolume.DeviceName, true);
                            if (fsInfo != null)
                            {
                                var fs = FileSystemTypeConverter.ToFileSystemType(fsInfo.FsType);
                                if (CanMountFs(fs, canMountXfs))
                                {
                                    var lvmMountPath = volumeGroupMountPath + "/" + logicalVolume.Name;
                                    result &= MountDevice(logicalVolume.DeviceName, lvmMountPath, fs, (mountFlags & MountFlags.Writable) != MountFlags.Writable);
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Adds devicePath to a RAID array incrementally and backs up the RAID config only when
        /// that command succeeds. The devices are refreshed and the RAID metadata is read in either
        /// case.
        /// </summary>
        private bool MountRaid(string devicePath, string mountPath, MountFlags mountFlags, bool canMountXfs = true)
        {
            bool result = true;
            string output = String.Empty;
            if (LinuxUtilities.ExecuteRaidCommand("--incremental " + devicePath, ref output))
            {
                LinuxUtilities.BackupRaidConfig();
            }

            _linuxHardware.RefreshDevices();
            var raidMetadata = _raidMetadataService.GetMetadata();
            if (raidMetadata != null)
            {
                foreach (var volumeGroup in raidMetadata.VolumeGroups)
                {
                    // Only active arrays made entirely of nbd members that include devicePath are
                    // considered.
                    if (!volumeGroup.Active) continue;

                    if (!volumeGroup.PhysicalVolumes.All(pv => pv.Device.StartsWith("/dev/nbd", StringComparison.Ordinal)))
                        continue;

                    if (!volumeGroup.PhysicalVolumes.Any(pv => string.CompareOrdinal(pv.Device, devicePath) == 0))
                        continue;

                    if ((mountFlags & MountFlags.NoAutomount) != MountFlags.NoAutomount)
                    {
                        if (!Directory.Exists(mountPath))
                            Directory.CreateDirectory(mountPath);

                        var raidPhysicalVolumeMountPath = mountPath + "/" + volumeGroup.LogicalVolume.Name;
                        // The array device goes back through ProcessAttachedDevice as a whole
                        // disk, so its partitions, LVM or plain file system are handled at
                        // mountPath/arrayName.
                        result &= ProcessAttachedDevice(volumeGroup.LogicalVolume.DeviceName,
                                                        DataSourceType.Disk,
                                                        raidPhysicalVolumeMountPath,
                                                        mountFlags,
                                                        canMountXfs);
                    }
                }
            }
            return result;
        }

		private void PerformMount(MountCommandArguments args, ServerInformation serverInfo)
		{
            _logger.Trace("entering PerformMount()");
            _logger.Trace("args = {0}", args);
            _logger.Trace("serverInfo = {0}", serverInfo);

            var mountedVolumeNames = GetAttachedVolumeNames();
            // Refuses when the number of attached volumes has reached the nbd device count.
            if (mountedVolumeNames.Count >= TevoLibWrapperLinux.NbdDevicesCount)
            {
                Console.WriteLine("All nbd devices are busy.  Please try again later.");
                return;
            }

			if (args != null)
			{
				// determine mount directory validity
				if ((args.Flags & MountFlags.NoAutomount) == MountFlags.NoAutomount || Directory.Exists(args.MountPath))
				{
                    // determine if mount point is already mounted
					var mountPoints = LinuxMountPoint.GetMountPoints();
                    var mountedMountPoint = mountPoints.FirstOrDefault(x => string.CompareOrdinal(x.MountPath, args.MountPath) == 0);

                    // mount if no automount flagged or if the mount point is not already mounted
					if ((args.Flags & MountFlags.NoAutomount) == MountFlags.NoAutomount || mountedMountPoint == null)
					{
						var imageId = args.VolumeImageId;
						// Details are fetched before attaching, so incompatible images are
						// rejected without occupying an nbd device.
						VolumeImageInfo volumeInfo = CoreClient.RecoveryPointsManagement.GetVolumeImageDetails(imageId);

                        if (volumeInfo.FileSystem.IsWindows())
                        {
                            Console.WriteLine("Failed to mount volume image. The file system of source volume '{0}' does not compatible with machine's operating system.", volumeInfo.FileSystem.ToFileSystemName());
                            return;
                        }

                        // XFS is unsupported only on CentOS-based x86 systems. The flag also gates
                        // XFS found later inside partitions, LVM or RAID.
                        bool xfsIsSupported = !CommonMetadataService.GetOSInfo().IsCentosBased() || CommonMetadataService.GetOSArchitecture() != ProcessorArchitecture.x86;
                        if (volumeInfo.FileSystem == FileSystemType.Xfs && !xfsIsSupported)
                        {
                            Console.WriteLine("Failed to mount volume image. The file system of source volume '{0}' does not compatible with machine's operating system.", volumeInfo.FileSystem.ToFileSystemName());
                            return;
                        }

                        // Set block size for xfs filesystem on OEL and centos-6 distros
                        uint xfsBlockSize = 0;
                        // The block size stays 0 for other file systems and distributions;
                        // otherwise DefaultBlockSize is passed to AttachRemoteVolume.
                        if (volumeInfo.FileSystem == FileSystemType.Xfs)
                        {
                            var osFamily = CommonMetadataService.GetOSInfo();
                            if (osFamily == OperatingSystemFamily.CentosLinux6_X ||
                                osFamily == OperatingSystemFamily.OelLinux6_X ||
                                osFamily == OperatingSystemFamily.OelLinux7_X ||
                                osFamily == OperatingSystemFamily.OelLinux8_X)
                            {
                                xfsBlockSize = DefaultBlockSize;
                            }
                        }

                        // The attached volume's DisplayName is used as its device path.
                        var volumeName = AttachRemoteVolume(imageId, serverInfo, args.Flags, null, xfsBlockSize);
						// Success returns silently; any failed mount falls through to the
						// permissions hint.
						if (ProcessAttachedDevice(volumeName.DisplayName, volumeInfo.DataSourceType, args.MountPath, args.Flags, xfsIsSupported))
						{
							return;
						}
                        Console.WriteLine("Please make sure you have the appropriate permissions.  Are you running with sudo?");
					}
					else
					{
						Console.WriteLine("Unable to mount remote recovery point volume.  Device '{0}' already mounted to '{1}'.", mountedMountPoint.DevicePath, mountedMountPoint.MountPath);
					}
				}
				else
				{
					Console.WriteLine("Unable to mount remote recovery point volume.  Local mount directory '{0}' does not exist.", args.MountPath);
				}
			}
			else
			{
				Console.WriteLine("Invalid arguments for mount command.  Please enter valid arguments or type help for more information.");
			}
		}

        /// <summary>
        /// Mount options come from the file system type and read-only flag. The timeout is re-read
        /// from the rollbackMountTimeout setting on every call, and a missing or non-numeric value
        /// leaves it at 0. Any exception, including one from creating the directory, prints
        /// "failed.", is logged and returns false.
        /// </summary>
        private bool MountDevice(string devicePath, string mountPath, FileSystemType fsType, bool readonlyFlag = true)
        {
            string mountOptions = LinuxUtilities.GetMountArgs(fsType, readonlyFlag);
            int.TryParse(ConfigurationManager.AppSettings["rollbackMountTimeout"], out _mountTimeout);

            _logger.Debug("Mounting '{0}' to '{1}' mount arguments '{2}'...", devicePath, mountPath, mountOptions);
            Console.Write("Mounting '{0}' to '{1}' {2}", devicePath, mountPath, readonlyFlag ? "as readonly... " : "writable... ");
            try
            {
                if (!Directory.Exists(mountPath))
                    Directory.CreateDirectory(mountPath);

                LinuxUtilities.MountDevice(devicePath, mountPath, mountOptions, _mountTimeout);
                
                Console.WriteLine("success.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("failed.");
                _logger.TraceException(ex, "Failed to mount '{0}' to '{1}'", devicePath, mountPath);
                return false;
            }
            return true;
        }
	}
}
