/*
 * Holds the display data for machines and recovery points returned by the server.
 */
using System;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Quanevex.Data
{
    public class AgentSummary
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
    }

    public class RecoveryPointSummary
    {
        /// <summary>
        /// Set from 1 in list order by InteractiveStateManager.GetRecoveryPoints.
        /// </summary>
        public int Number { get; set; }
        public DateTime DateTimestamp { get; set; }
        public string Status { get; set; }
        public VolumeImageSummary[] VolumeImages { get; set; }
    }

    public class VolumeImageSummary : VolumeImageInfo
    {
        public int Number { get; set; }
        /// <summary>
        /// Read-only alias of the inherited FileSystem value.
        /// </summary>
        public FileSystemType FsType { get { return FileSystem; } }
    }
}
