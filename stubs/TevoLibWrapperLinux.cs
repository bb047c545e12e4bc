// Stand-in for the NBD client library, which this machine lacks (its kernel has no nbd module).
// It copies the volume image from the Core through the project's Core client, attaches the copy to a loop
// device (read-only unless Writable) and makes /dev/nbdN and /dev/nbdNpK nodes on the loop device's numbers.
// The attached volumes are the /dev/nbdN nodes; dismounting undoes all of it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Win32Api;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Quanevex.Commands;

namespace Replay.Common.Implementation.VirtualDiskDriver
{
    public class TevoLibWrapperLinux
    {
        public const int NbdDevicesCount = 16;

        public List<VolumeName> GetAttachedVolumes()
        {
            return Directory.GetFiles("/dev", "nbd*").Where(p => Regex.IsMatch(p, @"^/dev/nbd\d+$"))
                .OrderBy(p => p.Length).ThenBy(p => p).Select(p => new VolumeName(p)).ToList();
        }

        public VolumeName MountVirtualDiskVolume(ServerInformation server, string imageId, MountFlags flags, VolumeName volumeName, uint blockSize)
        {
            var device = volumeName != null ? volumeName.DisplayName : Enumerable.Range(0, NbdDevicesCount).Select(i => "/dev/nbd" + i).First(p => !File.Exists(p));
            var copy = Path.Combine(Path.GetTempPath(), Path.GetFileName(device) + ".img");
            new CoreClient(server).RecoveryPointsManagement.DownloadVolumeImage(imageId, copy);
            var loop = LinuxUtilities.Execute("losetup", string.Format("-f --show -P{0}{1} {2}",
                (flags & MountFlags.Writable) == MountFlags.Writable ? string.Empty : " -r", blockSize != 0 ? " -b " + blockSize : string.Empty, copy)).Trim();
            LinuxUtilities.Run("partx", "-a " + loop);
            MakeNode(device, loop);
            foreach (var partition in Directory.GetFiles("/dev", Path.GetFileName(loop) + "p*"))
            {
                MakeNode(device + partition.Substring(loop.Length), partition);
            }

            return new VolumeName(device);
        }

        public void DismountVirtualDiskVolume(VolumeName volume)
        {
            var loopNumber = LinuxDeviceId.FromPath(volume.DisplayName).Minor;
            var copy = File.ReadAllText(string.Format("/sys/block/loop{0}/loop/backing_file", loopNumber)).Trim();
            LinuxUtilities.Run("partx", "-d /dev/loop" + loopNumber);
            LinuxUtilities.Execute("losetup", "-d /dev/loop" + loopNumber);
            foreach (var node in Directory.GetFiles("/dev", Path.GetFileName(volume.DisplayName) + "*").Where(p => Regex.IsMatch(p, "^" + volume.DisplayName + @"(p\d+)?$")))
            {
                File.Delete(node);
            }

            File.Delete(copy);
        }

        private static void MakeNode(string node, string device)
        {
            var id = LinuxDeviceId.FromPath(device);
            LinuxUtilities.Execute("mknod", string.Format("{0} b {1} {2}", node, id.Major, id.Minor));
        }
    }
}
