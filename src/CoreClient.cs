/*
 * Reads machines, recovery points and volume images from the Core over HTTPS with Basic
 * authentication. CoreClient only creates one RecoveryPointsManagement for a server; each public
 * call goes through Send, which turns a refused login into UnauthorizedAccessException and other
 * failure statuses into HttpRequestException, then either deserializes the JSON body or streams it
 * into a file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Utilities.Converters;
using Replay.Quanevex.Commands;
using Replay.Quanevex.Data;

namespace Replay.Core.Contracts.RecoveryPoints
{
    public class VolumeImageInfo
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public ulong Size { get; set; }
        /// <summary>
        /// Arrives as an enum name string, read by the JsonStringEnumConverter in JsonOptions.
        /// </summary>
        public DataSourceType DataSourceType { get; set; }

        // the file system's name as blkid gives it
        [JsonPropertyName("FileSystem")]
        public string FileSystemName { get; set; }

        [JsonIgnore]
        public FileSystemType FileSystem { get { return FileSystemName.ToFileSystemType(); } }
    }

    public class CoreClient
    {
        public CoreClient(ServerInformation server)
        {
            RecoveryPointsManagement = new RecoveryPointsManagement(server);
        }

        public RecoveryPointsManagement RecoveryPointsManagement { get; private set; }
    }

    // The Core's calls over HTTPS, with the user's credentials
    public class RecoveryPointsManagement
    {
        /// <summary>
        /// Property names are matched case-sensitively, as in the default options, so the JSON must
        /// use names such as FileSystem exactly.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
        private readonly ServerInformation _server;
        private readonly HttpClient _http;

        public RecoveryPointsManagement(ServerInformation server)
        {
            _server = server;
            // With no timeout a long image download is not cut off at HttpClient's default 100
            // seconds; request paths are relative to this base address.
            _http = new HttpClient { BaseAddress = new Uri(string.Format("https://{0}:{1}/", server.Server, server.Port)), Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            // Every request carries user:password, UTF-8 encoded in Base64, as a Basic
            // Authorization header.
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", server.UserName, server.Password))));
        }

        public AgentSummary[] GetAgents()
        {
            return Get<AgentSummary[]>("agents");
        }

        // newest first
        public RecoveryPointSummary[] GetRecoveryPoints(string agentId)
        {
            // EscapeDataString keeps an id containing a slash or space inside one path segment.
            return Get<RecoveryPointSummary[]>(string.Format("agents/{0}/recoverypoints", Uri.EscapeDataString(agentId)));
        }

        public VolumeImageInfo GetVolumeImageDetails(string imageId)
        {
            return Get<VolumeImageInfo>("volumeimages/" + Uri.EscapeDataString(imageId));
        }

        public void DownloadVolumeImage(string imageId, string path)
        {
            using (var response = Send(string.Format("volumeimages/{0}/data", Uri.EscapeDataString(imageId))))
            using (var file = File.Create(path))
            {
                // File.Create replaces an existing file at path, and the body is copied as it
                // arrives, since Send returns after the headers.
                response.Content.ReadAsStream().CopyTo(file);
            }
        }

        private T Get<T>(string path)
        {
            using (var response = Send(path))
            {
                return JsonSerializer.Deserialize<T>(response.Content.ReadAsStream(), JsonOptions);
            }
        }

        private HttpResponseMessage Send(string path)
        {
            // ResponseHeadersRead returns once the headers are in, so bodies are streamed rather
            // than buffered whole.
            var response = _http.Send(new HttpRequestMessage(HttpMethod.Get, path), HttpCompletionOption.ResponseHeadersRead);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new UnauthorizedAccessException(string.Format("The Core at {0}:{1} refused the credentials of '{2}'.", _server.Server, _server.Port, _server.UserName));
            }

            // EnsureSuccessStatusCode throws HttpRequestException for any other non-2xx status and
            // otherwise returns the same response, which the caller disposes.
            return response.EnsureSuccessStatusCode();
        }
    }
}
