/*
 * Holds the shared base for the command handlers: each handler is built either from a command-line
 * parser or from the interactive state manager, and that choice decides where server details come
 * from. It also hands out new service and driver objects and attaches remote recovery point
 * volumes. Copying a device by a bitmap takes two steps. First the driver's own storage files are
 * cleared from the bitmap by looking up their physical extents with filefrag, then TransferData
 * copies only the 512-byte units still set. Both steps count the bitmap in 512-byte units, so they
 * must keep agreeing on that unit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Contracts.Lvm;
using Replay.Common.Contracts.Raid;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.Implementation.Drivers;
using Replay.Common.Implementation.Lvm;
using Replay.Common.Implementation.Metadata;
using Replay.Common.Implementation.Raid;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.VirtualDiskDriver;
using Replay.Common.Implementation.Win32Api;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Quanevex.Commands;

namespace Replay.Quanevex.Handlers
{
    public abstract class CommandHandler
    {
        protected const uint DefaultBlockSize = 4096;
        protected readonly Logger _logger;
        protected int _mountTimeout = 60;
        protected bool _useAafsLib = true;
        protected bool _useFileExtents = true;
        private LinuxHardware _linuxHardware;

        /// <summary>
        /// Chains to the other constructor for the logger, so a handler built this way has a null
        /// StateManager and reads server details from Parser.
        /// </summary>
        protected CommandHandler(CommandParser parser)
            : this((InteractiveStateManager)null)
        {
            Parser = parser;
        }

        protected CommandHandler(InteractiveStateManager manager)
        {
            StateManager = manager;
            _logger = new Logger(GetType().Name);
        }

        public CommandParser Parser { get; private set; }
        public InteractiveStateManager StateManager { get; private set; }
        public bool RequiresServerCredentials { get; protected set; }

        /// <summary>
        /// Builds a new client on each access; Parser wins over StateManager, and its
        /// ServerInformation is null when no -s option was given.
        /// </summary>
        protected CoreClient CoreClient
        {
            get { return new CoreClient(Parser != null ? Parser.ServerInformation : StateManager.ServerInformation); }
        }

        /// <summary>
        /// A handler that does not override this prints the message when it is run from the command
        /// line.
        /// </summary>
        public virtual void HandleCommand()
        {
            Console.WriteLine("This command is available in interactive mode only.");
        }

        public abstract void HandleInteractiveCommand();

        /// <summary>
        /// Created on first use and then reused for the life of this handler.
        /// </summary>
        protected LinuxHardware GetLinuxHardware()
        {
            return _linuxHardware ?? (_linuxHardware = new LinuxHardware());
        }

        protected ILvmMetadataService GetLvmMetadataService()
        {
            return new LvmMetadataService();
        }

        protected IRaidMetadataService GetRaidMetadataService()
        {
            return new RaidMetadataService();
        }

        protected TevoLibWrapperLinux GetTevoLibWrapper()
        {
            return new TevoLibWrapperLinux();
        }

        protected IBlockSnap GetBlockSnapDriver()
        {
            return new BlockSnap();
        }

        protected IDriverMetadataManager GetDriverMetadataManager()
        {
            return new DriverMetadataManager(DriverMetadataManager.DefaultDirectory);
        }

        protected List<VolumeName> GetAttachedVolumeNames()
        {
            return GetTevoLibWrapper().GetAttachedVolumes();
        }

        // volumeName: the device to attach at, or null for the first free one
        protected VolumeName AttachRemoteVolume(string imageId, ServerInformation serverInfo, MountFlags flags, VolumeName volumeName, uint blockSize)
        {
            Console.WriteLine("Attaching remote recovery point volume...");
            var volume = GetTevoLibWrapper().MountVirtualDiskVolume(serverInfo, imageId, flags, volumeName, blockSize);
            Console.WriteLine("Attached to '{0}'.", volume.DisplayName);
            return volume;
        }

        protected void LogDebugInfo()
        {
            _logger.Debug("{0} {1} on {2} ({3}, {4})", GetType().Assembly.GetName().Name, GetType().Assembly.GetName().Version,
                Environment.OSVersion, CommonMetadataService.GetOSInfo(), CommonMetadataService.GetOSArchitecture());
        }

        /// <summary>
        /// Clears from the bitmap the blocks that the driver's copy-on-write storage files occupy,
        /// so a later TransferData skips them.
        /// </summary>
        protected void ExcludeCopyOnWriteStorageFileExtentsFromBitmap(string snapshotDevicePath, string mountPath, string fsType, uint blockSize, IBitmap bitmap, IDriverMetadataManager dmm)
        {
            ExcludeFileExtentsFromBitmap(dmm.GetCopyOnWriteStorageFiles(), snapshotDevicePath, mountPath, fsType, blockSize, bitmap);
        }

        protected void ExcludeBitmapStorageFileExtentsFromBitmap(string snapshotDevicePath, string mountPath, string fsType, uint blockSize, IBitmap bitmap, IDriverMetadataManager dmm)
        {
            ExcludeFileExtentsFromBitmap(dmm.GetBitmapStorageFiles(), snapshotDevicePath, mountPath, fsType, blockSize, bitmap);
        }

        // copies each 512-byte unit set in the bitmap to the same offset of the target
        protected void TransferData(IBitmap bitmap, string sourceDevice, string targetPath, ulong numberOfBytes)
        {
            // Runs of set units are copied with one read and one write each, at most this 1 MiB
            // buffer, that is 2048 units.
            var buffer = new byte[1 << 20];
            // The source is opened with ReadWrite sharing, so a device still open elsewhere can be
            // read; the target must already exist, as FileMode.Open does not create it.
            using (var source = new FileStream(sourceDevice, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var target = new FileStream(targetPath, FileMode.Open, FileAccess.Write))
            {
                for (ulong unit = 0; unit < bitmap.Length && unit * 512 < numberOfBytes; unit++)
                {
                    if (!bitmap.Get(unit))
                    {
                        continue;
                    }

                    var first = unit;
                    // Extends the run while the next unit is set and the run still fits the
                    // buffer; e.g. units 10 to 5000, all set, are copied as runs of 2048, 2048 and
                    // 895 units.
                    while (unit + 1 < bitmap.Length && bitmap.Get(unit + 1) && (unit + 1 - first) * 512 < (ulong)buffer.Length)
                    {
                        unit++;
                    }

                    // A run may reach past numberOfBytes, so its byte count is cut there; e.g. a
                    // run of units 8 to 15 with numberOfBytes 6000 copies 6000 - 4096 = 1904
                    // bytes.
                    var count = (int)Math.Min((unit - first + 1) * 512, numberOfBytes - first * 512);
                    source.Position = target.Position = (long)first * 512;
                    // ReadExactly throws EndOfStreamException if the source ends before count
                    // bytes.
                    source.ReadExactly(buffer, 0, count);
                    target.Write(buffer, 0, count);
                }
            }
        }

        // a storage file lies on the snapshot when it is under a mount of the snapshotted device; mountPath is the snapshot's own mount
        private void ExcludeFileExtentsFromBitmap(string[] files, string devicePath, string mountPath, string fsType, uint blockSize, IBitmap bitmap)
        {
            var deviceId = LinuxDeviceId.FromPath(devicePath);
            // Finds a live mount of the same device other than the snapshot's own mount; with
            // none, the files cannot be located and nothing is cleared.
            var source = LinuxMountPoint.GetMountPoints().FirstOrDefault(mp => mp.DeviceId == deviceId && mp.MountPath != mountPath);
            if (source == null)
            {
                return;
            }

            // Keeps only files under that mount; trimming the slash and adding it back makes both
            // '/' and '/data' work as prefixes and keeps '/data2/x' from matching '/data'.
            foreach (var file in files.Where(f => f.StartsWith(source.MountPath.TrimEnd('/') + "/", StringComparison.Ordinal)))
            {
                // Re-roots the file at the snapshot mount, e.g. '/var/cow' under '/' with the
                // snapshot at '/mnt/snap' becomes '/mnt/snap/var/cow'; -b makes filefrag report
                // blockSize units, and Execute throws if it fails.
                var extents = LinuxUtilities.Execute("filefrag", string.Format("-e -b{0} {1}", blockSize, Path.Combine(mountPath, Path.GetRelativePath(source.MountPath, file))));
                // Each extent row yields its physical start and end block; header and summary
                // lines do not match.
                foreach (Match extent in Regex.Matches(extents, @"^\s*\d+:\s*\d+\.\.\s*\d+:\s*(\d+)\.\.\s*(\d+):", RegexOptions.Multiline))
                {
                    var first = ulong.Parse(extent.Groups[1].Value);
                    // Converts blocks to 512-byte units: with blockSize 4096, blocks 100 to 103
                    // clear 32 units from unit 800; SetRange ignores units past the bitmap's
                    // Length.
                    bitmap.SetRange(first * blockSize / 512, (ulong.Parse(extent.Groups[2].Value) - first + 1) * blockSize / 512, false);
                }

                _logger.Debug("Excluded the extents of '{0}' from the {1} bitmap of '{2}'", file, fsType, devicePath);
            }
        }
    }
}
