/*
 * Runs external Linux tools and builds on them. Run captures a program's exit code, output and
 * error text; Execute turns a non-zero exit into an exception, while the LVM and RAID helpers
 * report success as a bool instead. The mount helpers compose the -o options and call mount and
 * umount. A file logger, readers of the OS family and processor architecture, and a byte-count
 * formatter sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Implementation.Utilities;

namespace Replay.Common.Implementation.Utilities
{
    public static class LinuxUtilities
    {
        private const string RaidConfigPath = "/etc/mdadm/mdadm.conf";

        public static (int ExitCode, string Output, string Error) Run(string fileName, string arguments, int timeoutSeconds = 0)
        {
            using (var process = Process.Start(new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            }))
            {
                // Both streams are read asynchronously before waiting, so the child cannot stall
                // on a full pipe while this side waits for it to exit.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                // A timeout of zero or less waits without limit.
                if (!process.WaitForExit(timeoutSeconds > 0 ? timeoutSeconds * 1000 : -1))
                {
                    // Kill(true) ends the whole process tree before the timeout is reported.
                    process.Kill(true);
                    throw new TimeoutException(string.Format("'{0} {1}' did not end in {2} seconds.", fileName, arguments, timeoutSeconds));
                }

                return (process.ExitCode, output.Result, error.Result);
            }
        }

        public static string Execute(string fileName, string arguments, int timeoutSeconds = 0)
        {
            var result = Run(fileName, arguments, timeoutSeconds);
            if (result.ExitCode != 0)
            {
                throw new InvalidOperationException(string.Format("'{0} {1}' failed: {2}", fileName, arguments, result.Error.Trim()));
            }

            return result.Output;
        }

        public static Dictionary<string, string> ParseKeyValues(string text)
        {
            // Splits each line at its first '=', trims key and value and strips surrounding
            // quotes; lines without '=' are dropped and the first of repeated keys wins, e.g.
            // VERSION_ID="8.4" gives 8.4.
            return text.Split('\n').Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .GroupBy(p => p[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim().Trim('"'));
        }

        public static bool ExecuteLvmCommand(string arguments)
        {
            var output = string.Empty;
            return ExecuteLvmCommand(arguments, ref output);
        }

        public static bool ExecuteLvmCommand(string arguments, ref string stdOut)
        {
            return Succeeds("lvm", arguments, ref stdOut);
        }

        public static bool ExecuteRaidCommand(string arguments, ref string stdOut)
        {
            return Succeeds("mdadm", arguments, ref stdOut);
        }

        /// <summary>
        /// A failed exit shows only in the return value, and the output is handed back either way;
        /// Run still throws when the program cannot be started.
        /// </summary>
        private static bool Succeeds(string fileName, string arguments, ref string stdOut)
        {
            var result = Run(fileName, arguments);
            stdOut = result.Output;
            return result.ExitCode == 0;
        }

        public static void BackupLvmConfig()
        {
            // The result is ignored.
            ExecuteLvmCommand("vgcfgbackup");
        }

        // Keeps the configuration's other lines and writes the ARRAY lines of the arrays running now
        public static void BackupRaidConfig()
        {
            var scan = string.Empty;
            // Nothing is written when the scan fails.
            if (ExecuteRaidCommand("--detail --scan", ref scan))
            {
                // Old ARRAY lines are dropped so the scan's lines replace them instead of
                // repeating them.
                var lines = File.Exists(RaidConfigPath) ? File.ReadAllLines(RaidConfigPath).Where(l => !l.StartsWith("ARRAY", StringComparison.Ordinal)) : new string[0];
                Directory.CreateDirectory(Path.GetDirectoryName(RaidConfigPath));
                File.WriteAllText(RaidConfigPath, string.Join("\n", lines.Concat(new[] { scan.Trim() })) + "\n");
            }
        }

        // devicePath names the device of a snapshot, whose xfs has the same uuid as its mounted source
        public static string GetMountArgs(FileSystemType fsType, bool readOnly, string devicePath = null)
        {
            var args = readOnly ? "ro" : "rw";
            if (readOnly && (fsType == FileSystemType.Ext3 || fsType == FileSystemType.Ext4))
            {
                // For read-only ext3 and ext4, noload skips replaying the journal, which would
                // write to the device.
                args += ",noload";
            }

            if (fsType == FileSystemType.Xfs)
            {
                // e.g. read-only Xfs with a devicePath gives 'ro,norecovery,nouuid'; types other
                // than ext3, ext4 and xfs get only ro or rw.
                args += (readOnly ? ",norecovery" : string.Empty) + (devicePath != null ? ",nouuid" : string.Empty);
            }

            return args;
        }

        public static void MountDevice(string devicePath, string mountPath, string mountArgs, int timeoutSeconds)
        {
            // Throws through Execute when mount fails or runs past timeoutSeconds.
            Execute("mount", string.Format("-o {0} {1} {2}", mountArgs, devicePath, mountPath), timeoutSeconds);
        }

        public static void UnmountDevice(string mountPath, bool force, bool lazy)
        {
            // Each chosen flag carries its own trailing space, e.g. force and lazy give 'umount -f
            // -l /mnt/x'.
            Execute("umount", string.Format("{0}{1}{2}", force ? "-f " : string.Empty, lazy ? "-l " : string.Empty, mountPath));
        }
    }

    public class Logger
    {
        /// <summary>
        /// One log file in the program's base directory, shared by every Logger.
        /// </summary>
        private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "Quanevex.log");
        private readonly string _name;

        public Logger(string name)
        {
            _name = name;
        }

        public void Trace(string format, params object[] args)
        {
            Write("TRACE", null, format, args);
        }

        public void Debug(string format, params object[] args)
        {
            Write("DEBUG", null, format, args);
        }

        public void TraceException(Exception ex, string format, params object[] args)
        {
            Write("TRACE", ex, format, args);
        }

        public void DebugException(Exception ex, string text)
        {
            Write("DEBUG", ex, text);
        }

        public void ErrorException(Exception ex, string text)
        {
            Write("ERROR", ex, text);
        }

        private void Write(string level, Exception ex, string format, params object[] args)
        {
            // With no args the text is used as is, so braces in it are not read as placeholders;
            // DebugException and ErrorException always take this path.
            var text = args.Length == 0 ? format : string.Format(format, args);
            // Opens and appends for each entry; each line holds the local time in round-trip
            // format, the level, the logger's name and the exception's full ToString text.
            File.AppendAllText(LogPath, string.Format("{0:O} {1} {2}: {3}{4}\n", DateTime.Now, level, _name, text, ex == null ? string.Empty : " " + ex));
        }
    }
}

namespace Replay.Common.Implementation.Metadata
{
    public static class CommonMetadataService
    {
        public static OperatingSystemFamily GetOSInfo()
        {
            // Throws if /etc/os-release cannot be read.
            var release = LinuxUtilities.ParseKeyValues(File.ReadAllText("/etc/os-release"));
            var names = new Dictionary<string, string> { { "centos", "CentosLinux" }, { "ol", "OelLinux" }, { "rhel", "RhelLinux" } };
            string id, version, name;
            OperatingSystemFamily family;
            // e.g. ID=rhel with VERSION_ID="8.4" builds RhelLinux8_X; an unmapped ID, a missing
            // key or a major version with no member, such as 9, gives Unknown.
            return release.TryGetValue("ID", out id) && names.TryGetValue(id, out name) && release.TryGetValue("VERSION_ID", out version) &&
                   Enum.TryParse(name + version.Split('.')[0] + "_X", out family) ? family : OperatingSystemFamily.Unknown;
        }

        public static ProcessorArchitecture GetOSArchitecture()
        {
            ProcessorArchitecture architecture;
            // RuntimeInformation's names X86, X64, Arm and Arm64 match ignoring case; any other
            // architecture gives Unknown.
            return Enum.TryParse(RuntimeInformation.OSArchitecture.ToString(), true, out architecture) ? architecture : ProcessorArchitecture.Unknown;
        }
    }
}

namespace Replay.Common.Containers.Implementation.Buffers
{
    public static class ByteCount
    {
        public static string Format(ulong bytes)
        {
            var units = new[] { "B", "KB", "MB", "GB", "TB", "PB" };
            var value = (double)bytes;
            var unit = 0;
            // Divides by 1024 until the value is below it or the unit is PB, e.g. 1536 gives '1.5
            // KB' and 1023 gives '1023 B'; the invariant culture keeps a dot as the separator.
            for (; value >= 1024 && unit < units.Length - 1; unit++)
            {
                value /= 1024;
            }

            return string.Format(CultureInfo.InvariantCulture, "{0:0.##} {1}", value, units[unit]);
        }
    }
}
