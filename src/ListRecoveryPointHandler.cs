/*
 * Lists the recovery points of one machine on the console, as a table of recovery points with
 * their volume images. There are two entry points. HandleCommand serves a one-shot command line:
 * it builds a fresh InteractiveStateManager from the parser's server information and splits the
 * raw argument string. HandleInteractiveCommand reuses the session's StateManager and its
 * already-split parameters. Both parse their arguments against the agent list, fetch the summaries
 * and hand them to DisplayRPs, or print an error when parsing returns null.
 */
using System;
using Replay.Quanevex.Commands;
using Replay.Common.Contracts.Utilities.Converters;

namespace Replay.Quanevex.Handlers
{
	public class ListRecoveryPointHandler : CommandHandler
	{
		public ListRecoveryPointHandler(CommandParser parser)
            : base(parser)
		{
			RequiresServerCredentials = true;
		}

		public ListRecoveryPointHandler(InteractiveStateManager manager)
            : base(manager)
        {
            RequiresServerCredentials = true;
        }

		/// <summary>
		/// A null or empty array prints a "none found" line and returns, so callers can pass the
		/// fetched result straight in. Otherwise each recovery point gets a row with its number in
		/// 4 columns, its date in 25 and its status in 51, all right-aligned. The row is followed
		/// by one indented row per volume image.
		/// </summary>
		public void DisplayRPs(string machineId, Data.RecoveryPointSummary[] rps)
        {
            Console.WriteLine();
            if (null == rps || 0 == rps.Length)
            {
                Console.WriteLine("No recovery points were found for '{0}'.", machineId);
                return;
            }

            Console.WriteLine("Found {0} recovery points:", rps.Length);
            Console.WriteLine();
            Console.WriteLine("{0,4}{1,25}{2,51}", string.Empty, "Date", "Status");
            foreach (Data.RecoveryPointSummary rp in rps)
            {
                Console.WriteLine();
                // Timestamps are shown converted to the local time zone.
                Console.WriteLine("{0,4}{1,25}{2,51}", rp.Number, rp.DateTimestamp.ToLocalTime(), rp.Status);
                foreach (Data.VolumeImageSummary volume in rp.VolumeImages)
                {
                    // Volume rows put the number right-aligned in 5 columns, then the name (20),
                    // the file system name (6) and the formatted size (11), all left-aligned, and
                    // the id right-aligned in 43.
                    Console.WriteLine("{0,5}   {1,-20}  {2,-6}{3,-11}{4,43}",
                                      volume.Number,
                                      volume.DisplayName,
                                      volume.FsType.ToFileSystemName(),
                                      Common.Containers.Implementation.Buffers.ByteCount.Format(volume.Size),
                                      volume.Id);
                }
            }
        }

		public override void HandleCommand()
		{
			var state = new InteractiveStateManager(Parser.ServerInformation);

			state.GetAgents();

			// The raw argument string is split on single spaces, so repeated spaces yield empty
			// tokens. A null result means the arguments did not parse.
			var arguments = ListRecoveryCommandArgument.CreateFromInteractive(Parser.CommandArguments.Arguments.Split(' '), state.GetAgents());
            if (null != arguments)
			{
                var recoveryPoints = state.GetRecoveryPoints(arguments.MachineId, arguments.NumberOfRecoveryPoints);
                DisplayRPs(arguments.MachineId, recoveryPoints);
			}
			else
			{
				Console.WriteLine("Invalid arguments for list-recoverypoints command");
			}
		}

        public override void HandleInteractiveCommand()
        {
            // CommandParameters are already tokenized by the interactive session.
            var args = ListRecoveryCommandArgument.CreateFromInteractive(StateManager.CommandParameters, StateManager.GetAgents());
            if (null != args)
            {
                Console.WriteLine("Listing recovery points for '{0}'...", args.MachineId);
                var recoveryPoints = StateManager.GetRecoveryPoints(args.MachineId, args.NumberOfRecoveryPoints);
                DisplayRPs(args.MachineId, recoveryPoints);
            }
            else
            {
                Console.WriteLine("Invalid arguments for listing recovery points.  Please enter valid arguments or type help for more information.");
            }
        }
	}
}
