// Stand-in for the blksnap kernel driver, which this machine lacks: it tracks no changes, keeps nothing
// in its storage files, and its snapshot of a device is the device itself.
using System.IO;

namespace Replay.Common.Implementation.Drivers
{
    public class BlockSnap : IBlockSnap
    {
        public void AttachDevice(string devicePath, string bitmapStoragePath)
        {
            RequireDevice(devicePath);
        }

        public void DetachDevice(string devicePath)
        {
            RequireDevice(devicePath);
        }

        public string CreateSnapshot(string devicePath, string copyOnWriteStoragePath)
        {
            return RequireDevice(devicePath);
        }

        public void DestroySnapshot(string devicePath)
        {
            RequireDevice(devicePath);
        }

        private static string RequireDevice(string devicePath)
        {
            if (!File.Exists(devicePath))
            {
                throw new IOException(string.Format("No block device '{0}'.", devicePath));
            }

            return devicePath;
        }
    }
}
