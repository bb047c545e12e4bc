/*
 * Starts in interactive mode when there are no arguments, and otherwise runs one command from the
 * command line. Both hosts look commands up by exact name in CommandInfo.All and build the handler
 * with the constructor for their mode. They then check whether it needs server credentials and
 * call HandleCommand or HandleInteractiveCommand, printing the message of any exception instead of
 * ending. The interactive host keeps one InteractiveStateManager for the whole session, so
 * credentials and the cached agent list carry over between commands.
 */
using System;
using System.Linq;
using Replay.Quanevex.Commands;
using Replay.Quanevex.Handlers;

namespace Replay.Quanevex
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                new InteractiveCommandLineHost().Run();
            }
            else
            {
                new CommandLineHost(args).Run();
            }
        }
    }
}

namespace Replay.Quanevex.Commands
{
    // A command's name, its arguments and its handler's two constructors; FromParser is null for an interactive-only command
    internal class CommandInfo
    {
        /// <summary>
        /// The order here is the order in which the help lists the commands.
        /// </summary>
        public static readonly CommandInfo[] All =
        {
            new CommandInfo("list-recoverypoints", "<machine> [count]", p => new ListRecoveryPointHandler(p), m => new ListRecoveryPointHandler(m)),
            new CommandInfo("mount", "<machine> <recovery point #> <volume #> <mount path> [Writable] [NoAutomount]", p => new MountCommandHandler(p), m => new MountCommandHandler(m)),
            new CommandInfo("unmount", "<device>", p => new UnmountCommandHandler(p), m => new UnmountCommandHandler(m)),
            new CommandInfo("list-volumes", string.Empty, p => new ListLocalMountsHandler(p), m => new ListLocalMountsHandler(m)),
            new CommandInfo("snapshot", "<source device> <target file>", p => new SnapshotCommandHandler(p), m => new SnapshotCommandHandler(m)),
            new CommandInfo("serverinfo", string.Empty, null, m => new ServerInfoHandler(m)),
            new CommandInfo("mbrwriter", "<partition device> </ or /boot> <drive device>", null, m => new MbrWriterCommandHandler(m))
        };

        private CommandInfo(string name, string arguments, Func<CommandParser, CommandHandler> fromParser, Func<InteractiveStateManager, CommandHandler> fromManager)
        {
            Name = name;
            Arguments = arguments;
            FromParser = fromParser;
            FromManager = fromManager;
        }

        public string Name { get; private set; }
        public string Arguments { get; private set; }
        public Func<CommandParser, CommandHandler> FromParser { get; private set; }
        public Func<InteractiveStateManager, CommandHandler> FromManager { get; private set; }

        public static void PrintCommands(bool interactive)
        {
            Console.WriteLine(interactive ? "Commands:" : "Usage: Quanevex <command> [-s server[:port]] [-u user] [-p password] [arguments]; with no command, interactive mode. Commands:");
            // The command-line list leaves out entries without FromParser.
            foreach (var command in All.Where(c => interactive || c.FromParser != null))
            {
                Console.WriteLine("  {0} {1}", command.Name, command.Arguments);
            }

            // The footer names the interactive-only commands by hand, so it must follow changes to
            // the table.
            Console.WriteLine(interactive ? "  help\n  exit" : "  (interactive mode only: serverinfo, mbrwriter)");
        }

        public static CommandInfo Find(string name)
        {
            // Exact, case-sensitive match; null for any other name.
            return All.FirstOrDefault(c => c.Name == name);
        }
    }

    public class CommandLineHost
    {
        private readonly string[] _args;

        public CommandLineHost(string[] args)
        {
            _args = args;
        }

        public void Run()
        {
            var parser = new CommandParser(_args);
            var command = CommandInfo.Find(parser.Command);
            // An interactive-only command gets the same message as an unknown one.
            if (command == null || command.FromParser == null)
            {
                Console.WriteLine("Unknown command '{0}' on the command line.", parser.Command);
                CommandInfo.PrintCommands(false);
                return;
            }

            try
            {
                var handler = command.FromParser(parser);
                // All three of -s, -u and -p are needed; the check runs after the handler is built
                // but before it runs.
                if (handler.RequiresServerCredentials && parser.MissingServerOptions.Length > 0)
                {
                    Console.WriteLine("The {0} command needs the Core's options; missing: {1}", command.Name, string.Join(" ", parser.MissingServerOptions));
                    return;
                }

                handler.HandleCommand();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: {0}", ex.Message);
            }
        }
    }

    public class InteractiveCommandLineHost
    {
        public void Run()
        {
            // Starts without server details; the first command that needs them prompts for them.
            var manager = new InteractiveStateManager(null);
            Console.WriteLine("Quanevex interactive mode: one command a line, help lists them, exit ends.");
            while (true)
            {
                Console.Write("Quanevex> ");
                var line = Console.ReadLine();
                // End of input is treated as exit; words are split on spaces and tabs, so a blank
                // line is skipped.
                var words = (line ?? "exit").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }

                if (words[0] == "exit")
                {
                    return;
                }

                var command = CommandInfo.Find(words[0]);
                if (command == null)
                {
                    // help is not in the table, so it lands here and only prints the list.
                    if (words[0] != "help")
                    {
                        Console.WriteLine("Unknown command '{0}'.", words[0]);
                    }

                    CommandInfo.PrintCommands(true);
                    continue;
                }

                // The words after the command name reach the handler through the shared manager.
                manager.CommandParameters = words.Skip(1).ToArray();
                try
                {
                    var handler = command.FromManager(manager);
                    // Prompts only while no details are set; later commands reuse them.
                    if (handler.RequiresServerCredentials && manager.ServerInformation == null)
                    {
                        manager.PromptUserForCredentials();
                    }

                    handler.HandleInteractiveCommand();
                }
                catch (Exception ex)
                {
                    // The loop goes on after an error, so one failed command does not end the
                    // session.
                    Console.WriteLine("Error: {0}", ex.Message);
                }
            }
        }
    }
}
