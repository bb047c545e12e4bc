/*
 * Runs the program end to end as root against a local Core server started from CoreServer.Program,
 * with real loop devices, file systems and mounts. CoreFixture builds, once per test class, a
 * temporary folder holding a recovery point repository made by shell commands, picks a free port
 * and starts the server on a background thread, and the tests share that folder and port. Each
 * test drives the program through Run, which feeds text to standard input and returns what was
 * printed, then checks the output, the mounted files or the devices left behind. The LVM and RAID
 * test alone parses fixed text, without the server or any tool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Replay.Common.Implementation.Lvm;
using Replay.Common.Implementation.Raid;
using Xunit;

namespace Replay.Quanevex.Tests
{
    // As root: a Core repository (machineA: an ext3 volume and an empty one, then a partitioned disk (ext3, ext4) and the volume again; machineB: nothing)
    // served by the Core stand-in; the working directory is the project's root, where the settings find the GRUB stand-in
    public class CoreFixture
    {
        public CoreFixture()
        {
            var root = AppContext.BaseDirectory;
            // Walks up from the test binaries' folder until one holds a stubs folder, the
            // project's root, and makes it the working directory.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }

            Directory.SetCurrentDirectory(root);
            // A fresh temporary folder per fixture; Sh runs its commands inside it.
            Folder = Directory.CreateTempSubdirectory("quanevex").FullName;
            // Builds root.img, a 16 MB ext3 image of files; the older recovery point gets it plus
            // a 1 MB zero.img with no file system, the newer one it plus disk.img. disk.img is 24
            // MB with a DOS table: partition 1 starts at sector 2048, byte 2048 × 512 = 1048576,
            // and spans 16384 sectors or 8 MB; partition 2 starts at sector 18432, byte 9437184,
            // and fills the last 15 MB, and each mkfs writes at those offsets. machineB gets no
            // recovery point.
            Sh("mkdir -p files/p2 repo/machineA/20261201120000 repo/machineA/20261205093000 repo/machineB && echo hello > files/hello.txt && " +
               "seq 1 20000 > files/numbers.txt && echo second > files/p2/second.txt && truncate -s 16M root.img && mkfs.ext3 -q -d files root.img && " +
               "cp root.img repo/machineA/20261201120000 && truncate -s 1M repo/machineA/20261201120000/zero.img && cp root.img repo/machineA/20261205093000 && D=repo/machineA/20261205093000/disk.img && " +
               "truncate -s 24M $D && printf 'label: dos\\nstart=2048,size=16384\\nstart=18432\\n' | sfdisk -q $D && " +
               "mkfs.ext3 -q -d files -E offset=1048576 $D 8M && mkfs.ext4 -q -d files/p2 -E offset=9437184 $D 15M");
            // Binding port 0 lets the system pick a free port, which is read and released for the
            // server to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            // The server loops forever, so it runs on a background thread that does not keep the
            // test process alive.
            new Thread(() => CoreServer.Program.Main(new[] { Path.Combine(Folder, "repo"), Port, "admin", "secret" })) { IsBackground = true }.Start();
            // Waits up to 100 × 50 ms, five seconds, for the port to accept connections, and
            // carries on either way.
            for (var tries = 0; tries < 100 && !Listening(); tries++)
            {
                Thread.Sleep(50);
            }
        }

        public string Folder { get; private set; }
        public string Port { get; private set; }

        private bool Listening()
        {
            try
            {
                // A bare TCP connect shows the listener is up; the connection is closed at once.
                new TcpClient("localhost", int.Parse(Port)).Dispose();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public string Sh(string command)
        {
            // bash -e stops at the first failing command, and the working directory makes relative
            // paths land in Folder.
            var process = Process.Start(new ProcessStartInfo("bash", new[] { "-ec", command }) { WorkingDirectory = Folder, RedirectStandardOutput = true });
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // A nonzero exit fails the test with the command as the message.
            Assert.True(process.ExitCode == 0, command);
            // Trimmed so one-line outputs such as a loop device path can be used directly.
            return output.Trim();
        }
    }

    public class QuanevexTests : IClassFixture<CoreFixture>
    {
        private readonly CoreFixture _core;

        public QuanevexTests(CoreFixture core)
        {
            _core = core;
        }

        [Fact]
        public void TheHostsStartTheHandlers()
        {
            // These calls cover both ways of running: one command from the arguments, and several
            // read from standard input up to exit.
            Assert.Contains("'/dev/nbd15' is not currently attached to a remote recovery point volume", Run(string.Empty, "unmount", "/dev/nbd15"));
            var output = Run("help\nbogus\nsnapshot /dev/loop0 relative.img\nexit\n");
            Assert.Contains("mbrwriter <partition device> </ or /boot> <drive device>", output);
            Assert.Contains("Unknown command 'bogus'.", output);
            Assert.Contains("Invalid arguments for snapshot command.", output);
        }

        [Fact]
        public void ListRecoveryPointsListsAMachinesRecoveryPointsNewestFirst()
        {
            var output = Run(string.Empty, WithCore("list-recoverypoints", "machineA"));
            // Expected times are converted to local time and formatted with the current culture,
            // as the output shows them.
            var newest = output.IndexOf(new DateTime(2026, 12, 5, 9, 30, 0, DateTimeKind.Utc).ToLocalTime().ToString());
            Assert.Contains("Found 2 recovery points", output);
            // The newest point must appear at an index from 0 up to the older one's, which also
            // proves it was found.
            Assert.InRange(newest, 0, output.IndexOf(new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc).ToLocalTime().ToString()));
            // disk.img has a partition table but no file system of its own, so it lists as raw;
            // images are numbered in file name order, disk before root.
            Assert.Matches(@"1   disk +raw   24 MB +[0-9a-f-]{36}\n +2   root +ext3  16 MB", output);
            // An extra argument of 1 lists a single recovery point.
            Assert.Contains("Found 1 recovery points", Run(string.Empty, WithCore("list-recoverypoints", "machineA", "1")));
            Assert.Contains("No recovery points were found", Run(string.Empty, WithCore("list-recoverypoints", "machineB")));
        }

        [Fact]
        public void CommandsRefuseWrongArgumentsAndCredentials()
        {
            // An unknown machine is reported as invalid arguments, like a missing one.
            Assert.Contains("Invalid arguments for list-recoverypoints command", Run(string.Empty, WithCore("list-recoverypoints", "nobody")));
            Assert.Contains("Invalid arguments for list-recoverypoints command", Run(string.Empty, WithCore("list-recoverypoints")));
            Assert.Contains("Invalid arguments for mount command.", Run(string.Empty, WithCore("mount")));
            // Without -s, -u and -p the program names the missing options.
            Assert.Contains("missing: -s -u -p", Run(string.Empty, "list-recoverypoints", "machineA"));
            var refused = Run(string.Empty, "list-recoverypoints", "-s", "localhost:" + _core.Port, "-u", "admin", "-p", "wrong", "machineA");
            // The wrong password reaches the Core, whose 401 becomes the
            // UnauthorizedAccessException message printed after Error:.
            Assert.Equal("Error: The Core at localhost:" + _core.Port + " refused the credentials of 'admin'.", refused.Trim());
        }

        [Fact]
        public void ServerInfoSetsTheCoreForTheNextCommands()
        {
            // serverinfo reads host, port, user and password from the next four input lines, and
            // the following list-recoverypoints uses them without options.
            var output = Run(string.Format("serverinfo\nlocalhost\n{0}\nadmin\nsecret\nlist-recoverypoints machineA\nexit\n", _core.Port));
            Assert.Contains("Found 2 recovery points", output);
        }

        [Fact]
        public void MountListAndUnmountAVolume()
        {
            var mountPath = Directory.CreateTempSubdirectory().FullName;
            // Recovery point 2 is the older one in the newest-first listing and its image 1 is
            // root.img, so an ext3 volume is mounted read-only.
            var output = Run(string.Empty, WithCore("mount", "machineA", "2", "1", mountPath));
            var device = Regex.Match(output, "Attached to '(.+)'").Groups[1].Value;
            Assert.Contains(string.Format("Mounting '{0}' to '{1}' as readonly... success.", device, mountPath), output);
            // A file the image was built from must read back identically through the mount.
            Assert.Equal(File.ReadAllText(Path.Combine(_core.Folder, "files/numbers.txt")), File.ReadAllText(Path.Combine(mountPath, "numbers.txt")));
            Assert.Matches(device + " +ext3 +" + mountPath, Run(string.Empty, "list-volumes"));
            Assert.Contains("Successfully unmounted remote recovery point volume.", Run(string.Empty, "unmount", device));
            // Unmounting must remove the device node and free its loop device.
            Assert.False(File.Exists(device));
            Assert.DoesNotContain(Path.GetFileName(device), _core.Sh("losetup -a"));
            Assert.DoesNotContain(device, Run(string.Empty, "list-volumes"));

            // Image 2 of that point is zero.img, which has no file system, so the program warns
            // before mounting it raw.
            output = Run(string.Empty, WithCore("mount", "machineA", "2", "2", mountPath));
            Assert.Contains("WARNING! Mounting raw RP to the system can lead to the unexpected result.", output);
            Run(string.Empty, "unmount", Regex.Match(output, "Attached to '(.+)'").Groups[1].Value);
        }

        [Fact]
        public void MountAPartitionedDisk()
        {
            var mountPath = Directory.CreateTempSubdirectory().FullName;
            // Image 1 of the newest point is disk.img; each partition is mounted in its own p1 or
            // p2 folder below mountPath.
            var device = Regex.Match(Run(string.Empty, WithCore("mount", "machineA", "1", "1", mountPath)), "Attached to '(.+)'").Groups[1].Value;
            Assert.True(File.Exists(Path.Combine(mountPath, "p1/hello.txt")));
            // second.txt sits at the top of partition 2 because that file system was built from
            // files/p2.
            Assert.Equal("second\n", File.ReadAllText(Path.Combine(mountPath, "p2/second.txt")));
            Run(string.Empty, "unmount", device);
            // Unmounting also removes the partition folders.
            Assert.Empty(Directory.GetDirectories(mountPath));
        }

        [Fact]
        public void LvmAndRaidMetadataAreReadFromTheToolsOutput()
        {
            // Two report entries: one volume group, and one with an empty vg array that Parse must
            // skip.
            const string report = "{\"report\": [{\"vg\": [{\"vg_name\":\"vgdata\"}], \"pv\": [{\"pv_name\":\"/dev/nbd0p2\"}], " +
                                  "\"lv\": [{\"lv_name\":\"home\", \"lv_dm_path\":\"/dev/mapper/vgdata-home\"}]}, {\"vg\": [], \"pv\": [{\"pv_name\":\"/dev/nbd1\"}], \"lv\": []}]}";
            var lvm = LvmMetadataService.Parse(report, "backup_dir=\"/etc/lvm/backup\"\n");
            var vg = Assert.Single(lvm.VolumeGroups);
            Assert.Equal(new[] { "vgdata", "/dev/nbd0p2", "home", "/dev/mapper/vgdata-home", "/etc/lvm/backup" },
                new[] { vg.Name, vg.PhysicalVolumes.Single().Device, vg.LogicalVolumes.Single().Name, vg.LogicalVolumes.Single().DeviceName, lvm.Configuration.MetadataBackupDirectory });
            // A report with no entries gives null.
            Assert.Null(LvmMetadataService.Parse("{\"report\": []}", string.Empty));

            var mdstat = Path.Combine(_core.Folder, "mdstat");
            // An active raid1 array of two partitions and an inactive array with one member marked
            // (S), among header, status and unused devices lines that must not match.
            File.WriteAllText(mdstat, "Personalities : [raid1]\nmd0 : active raid1 nbd1p1[1] nbd0p1[0]\n      10176 blocks super 1.2 [2/2] [UU]\n\n" +
                                      "md127 : inactive nbd2[0](S)\n      10176 blocks super 1.2\n\nunused devices: <none>\n");
            var raid = new RaidMetadataService(mdstat).GetMetadata().VolumeGroups;
            Assert.Equal(new[] { true, false }, raid.Select(g => g.Active));
            Assert.Equal(new[] { "/dev/md0", "/dev/md127" }, raid.Select(g => g.LogicalVolume.DeviceName));
            Assert.Equal(new[] { "/dev/nbd1p1", "/dev/nbd0p1", "/dev/nbd2" }, raid.SelectMany(g => g.PhysicalVolumes).Select(p => p.Device));
            // A missing mdstat file gives null.
            Assert.Null(new RaidMetadataService(Path.Combine(_core.Folder, "no-mdstat")).GetMetadata());
        }

        [Fact]
        public void SnapshotCopiesTheUsedBlocksOfADevice()
        {
            // The source is a copy of root.img on a new loop device, so the snapshot has a known
            // file system and contents.
            var loop = _core.Sh("mkdir -p snap/m && cp root.img snap/source.img && losetup -f --show snap/source.img");
            try
            {
                Run(string.Empty, "snapshot", loop, Path.Combine(_core.Folder, "snap/s.img"));
                // The bitmap file is written next to the image and named after it.
                Assert.True(File.Exists(Path.Combine(_core.Folder, "snap/s.img.bitmap")));
                // stat %b counts allocated 512-byte blocks; fewer allocated bytes than the file's
                // length show the image is sparse, holding only the blocks in use.
                Assert.True(long.Parse(_core.Sh("stat -c %b snap/s.img")) * 512 < new FileInfo(Path.Combine(_core.Folder, "snap/s.img")).Length);
                // The snapshot must mount as ext3 and hold the same file contents.
                _core.Sh("mount -o ro,loop snap/s.img snap/m");
                Assert.Equal(File.ReadAllText(Path.Combine(_core.Folder, "files/numbers.txt")), File.ReadAllText(Path.Combine(_core.Folder, "snap/m/numbers.txt")));
                _core.Sh("mkdir snap/source && mount " + loop + " snap/source");
                // A target folder on the mounted source device is refused.
                Assert.Contains("We can not put snapshot of device to itself.", Run(string.Empty, "snapshot", loop, Path.Combine(_core.Folder, "snap/source")));
            }
            finally
            {
                // The || true lets losetup -d run even when an unmount fails, which bash -e would
                // otherwise stop at.
                _core.Sh("umount snap/m snap/source || true; losetup -d " + loop);
            }
        }

        [Fact]
        public void MbrWriterRunsTheGrubScript()
        {
            // -P and partx give the disk image's partitions their own nodes; || true keeps a
            // failing partx from ending the script.
            var loop = _core.Sh("L=$(losetup -f --show -P repo/machineA/20261205093000/disk.img); partx -a $L || true; echo $L");
            try
            {
                var output = Run(string.Format("mbrwriter {0}p1 /boot {0}\nexit\n", loop));
                // The message must name the drive and the partition with its mount point as given.
                Assert.Contains(string.Format("drive '{0}' for the partition '{0}p1' mounted at '/boot'", loop), output);
            }
            finally
            {
                _core.Sh("losetup -d " + loop);
            }
        }

        private string[] WithCore(params string[] args)
        {
            // Puts the connection options right after the command name: mount, machineA becomes
            // mount, -s, localhost:port, -u, the user, -p, the password, machineA.
            return args.Take(1).Concat(new[] { "-s", "localhost:" + _core.Port, "-u", "admin", "-p", "secret" }).Concat(args.Skip(1)).ToArray();
        }

        private static string Run(string input, params string[] args)
        {
            // Main runs in this process, so Console's streams are swapped to capture output and
            // supply input, and restored even when Main throws; xUnit runs one class's tests one
            // at a time, so the swap does not mix their output.
            var output = new StringWriter();
            var consoleOut = Console.Out;
            var consoleIn = Console.In;
            Console.SetOut(output);
            Console.SetIn(new StringReader(input));
            try
            {
                Program.Main(args);
            }
            finally
            {
                Console.SetOut(consoleOut);
                Console.SetIn(consoleIn);
            }

            return output.ToString();
        }
    }
}
