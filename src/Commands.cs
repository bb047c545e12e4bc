/*
 * Turns user input into the values that commands run with. On the command line, CommandParser
 * takes the first word as the command, pulls out the -s, -u and -p options and joins the rest into
 * one argument string. In interactive mode, InteractiveStateManager keeps the server details and a
 * cached agent list between commands. Each argument class's CreateFromInteractive checks the split
 * words and resolves machine, recovery point and volume numbers against the server, returning null
 * when the words do not fit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Quanevex.Data;

namespace Replay.Quanevex.Commands
{
    public class ServerInformation
    {
        public const int DefaultPort = 8006;

        public string Server { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Leaves the password out of the text.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}:{1} as '{2}'", Server, Port, UserName);
        }
    }

    public class CommandArguments
    {
        public string Arguments { get; set; }
    }

    // <command> [-s server[:port]] [-u user] [-p password] [arguments]
    public class CommandParser
    {
        /// <summary>
        /// Each of these takes the next word as its value; if one is repeated, the last value wins.
        /// </summary>
        private static readonly string[] ServerOptions = { "-s", "-u", "-p" };

        public CommandParser(string[] args)
        {
            var options = new Dictionary<string, string>();
            var arguments = new List<string>();
            for (var i = 1; i < args.Length; i++)
            {
                // An option given as the last word has no value and is kept as an ordinary
                // argument.
                if (ServerOptions.Contains(args[i]) && i + 1 < args.Length)
                {
                    options[args[i]] = args[++i];
                }
                else
                {
                    arguments.Add(args[i]);
                }
            }

            Command = args.Length > 0 ? args[0] : string.Empty;
            // e.g. 'mount -s core:9000 pc1 2' gives Command 'mount', Arguments 'pc1 2' and
            // MissingServerOptions '-u' and '-p'.
            CommandArguments = new CommandArguments { Arguments = string.Join(" ", arguments) };
            MissingServerOptions = ServerOptions.Where(o => !options.ContainsKey(o)).ToArray();
            string server;
            // Without -s, ServerInformation stays null even if -u or -p were given.
            if (options.TryGetValue("-s", out server))
            {
                // Splits at the last colon: 'core:9000' gives core and 9000, 'core' alone gets
                // DefaultPort, and a port that is not a number makes int.Parse throw
                // FormatException.
                var colon = server.LastIndexOf(':');
                ServerInformation = new ServerInformation
                {
                    Server = colon < 0 ? server : server.Substring(0, colon),
                    Port = colon < 0 ? ServerInformation.DefaultPort : int.Parse(server.Substring(colon + 1)),
                    UserName = options.GetValueOrDefault("-u"),
                    Password = options.GetValueOrDefault("-p")
                };
            }
        }

        public string Command { get; private set; }
        public ServerInformation ServerInformation { get; private set; }
        public CommandArguments CommandArguments { get; private set; }
        public string[] MissingServerOptions { get; private set; }
    }

    public class InteractiveStateManager
    {
        /// <summary>
        /// Filled on the first GetAgents call and cleared when the credentials change, so a new
        /// server is queried again.
        /// </summary>
        private AgentSummary[] _agents;

        public InteractiveStateManager(ServerInformation serverInformation)
        {
            ServerInformation = serverInformation;
        }

        public ServerInformation ServerInformation { get; private set; }
        public string[] CommandParameters { get; set; }

        public AgentSummary[] GetAgents()
        {
            return _agents ?? (_agents = new CoreClient(ServerInformation).RecoveryPointsManagement.GetAgents());
        }

        // numbered from 1, newest first, and their volumes from 1
        public RecoveryPointSummary[] GetRecoveryPoints(string machineId, int count)
        {
            // Queries the server on every call and keeps only the first count points.
            var rps = new CoreClient(ServerInformation).RecoveryPointsManagement.GetRecoveryPoints(machineId).Take(count).ToArray();
            for (var i = 0; i < rps.Length; i++)
            {
                // Numbers are written into the returned objects, so rps[n - 1] always has Number
                // n; the mount arguments rely on this when they index by the typed number.
                rps[i].Number = i + 1;
                for (var j = 0; j < rps[i].VolumeImages.Length; j++)
                {
                    rps[i].VolumeImages[j].Number = j + 1;
                }
            }

            return rps;
        }

        public void PromptUserForCredentials()
        {
            // With nothing set yet, the prompts start from a blank server on DefaultPort.
            var current = ServerInformation ?? new ServerInformation { Port = ServerInformation.DefaultPort };
            Console.WriteLine("Current server: {0}:{1}, user: {2}. A blank answer keeps the current value.", current.Server, current.Port, current.UserName);
            // A port answer that is not a number makes int.Parse throw, leaving ServerInformation
            // as it was.
            ServerInformation = new ServerInformation
            {
                Server = Prompt("Server", current.Server),
                Port = int.Parse(Prompt("Port", current.Port.ToString())),
                UserName = Prompt("User name", current.UserName),
                Password = Prompt("Password", current.Password)
            };
            // Drops the cached agents, because they came from the previous server.
            _agents = null;
        }

        private static string Prompt(string name, string current)
        {
            Console.Write("{0}: ", name);
            var answer = Console.ReadLine();
            // A blank or whitespace answer keeps the current value, which may be null; any other
            // answer is trimmed.
            return string.IsNullOrWhiteSpace(answer) ? current : answer.Trim();
        }
    }

    public class ListRecoveryCommandArgument
    {
        public string MachineId { get; private set; }
        public int NumberOfRecoveryPoints { get; private set; }

        // <machine> [count]
        public static ListRecoveryCommandArgument CreateFromInteractive(string[] parameters, AgentSummary[] agents)
        {
            var agent = FindAgent(parameters, agents);
            // With no count given, int.MaxValue lets every point through Take.
            var count = int.MaxValue;
            // Rejects an unknown machine, a count that is not a number, and a zero or negative
            // count.
            if (agent == null || (parameters.Length > 1 && !int.TryParse(parameters[1], out count)) || count < 1)
            {
                return null;
            }

            return new ListRecoveryCommandArgument { MachineId = agent.Id, NumberOfRecoveryPoints = count };
        }

        // the machine whose id or name is the first parameter
        internal static AgentSummary FindAgent(string[] parameters, AgentSummary[] agents)
        {
            // Compares exactly and case-sensitively; the first agent in array order whose id or
            // name matches wins.
            return parameters.Length == 0 ? null : agents.FirstOrDefault(a => a.Id == parameters[0] || a.DisplayName == parameters[0]);
        }
    }

    public class MountCommandArguments
    {
        public string VolumeImageId { get; private set; }
        public string MountPath { get; private set; }
        public MountFlags Flags { get; private set; }

        // <machine> <recovery point #> <volume #> <mount path> [Writable] [NoAutomount]
        public static MountCommandArguments CreateFromInteractive(string[] parameters, InteractiveStateManager state)
        {
            int rpNumber = 0, volumeNumber = 0;
            // The agent list is fetched, or taken from the cache, before the word count is
            // checked.
            var agent = ListRecoveryCommandArgument.FindAgent(parameters, state.GetAgents());
            if (agent == null || parameters.Length < 4 || !int.TryParse(parameters[1], out rpNumber) || !int.TryParse(parameters[2], out volumeNumber) || rpNumber < 1 || volumeNumber < 1)
            {
                return null;
            }

            // Fetches only rpNumber points, which is enough to reach the requested one.
            var rps = state.GetRecoveryPoints(agent.Id, rpNumber);
            var flags = MountFlags.None;
            foreach (var name in parameters.Skip(4))
            {
                MountFlags flag;
                // Flag names match ignoring case, and Enum.TryParse also accepts numbers; an
                // unknown word rejects the whole command, and repeated flags combine with |.
                if (!Enum.TryParse(name, true, out flag))
                {
                    return null;
                }

                flags |= flag;
            }

            // Rejects a point number beyond the machine's points or a volume number beyond that
            // point's volumes; e.g. 'pc1 2 1 /mnt/rp Writable' takes the first volume of the
            // second point.
            if (rps.Length < rpNumber || rps[rpNumber - 1].VolumeImages.Length < volumeNumber)
            {
                return null;
            }

            return new MountCommandArguments { VolumeImageId = rps[rpNumber - 1].VolumeImages[volumeNumber - 1].Id, MountPath = parameters[3], Flags = flags };
        }
    }

    public class UnmountCommandArguments
    {
        public string DevicePath { get; private set; }

        // <device>
        public static UnmountCommandArguments CreateFromInteractive(string[] parameters)
        {
            return parameters.Length != 1 || parameters[0].Length == 0 ? null : new UnmountCommandArguments { DevicePath = parameters[0] };
        }
    }

    public class MbrWriterCommandArguments
    {
        public string DevicePath { get; private set; }
        public string MountPoint { get; private set; }
        public string DrivePath { get; private set; }

        // <partition device> </ or /boot> <drive device>
        public static MbrWriterCommandArguments CreateFromInteractive(string[] parameters)
        {
            // Only the number of words is checked; their contents pass through as given.
            return parameters.Length != 3 ? null : new MbrWriterCommandArguments { DevicePath = parameters[0], MountPoint = parameters[1], DrivePath = parameters[2] };
        }
    }

    public class SnapshotCommandArguments
    {
        public string SourceDevice { get; private set; }
        public string TargetPath { get; private set; }

        // <source device> <target file>
        public static SnapshotCommandArguments CreateFromInteractive(string[] parameters)
        {
            return parameters.Length != 2 ? null : new SnapshotCommandArguments { SourceDevice = parameters[0], TargetPath = parameters[1] };
        }
    }
}
