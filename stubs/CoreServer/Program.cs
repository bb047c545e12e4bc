// Stand-in for the Core server, which this machine lacks. It answers the project's Core client over HTTPS on localhost from a
// folder <machine>/<yyyyMMddHHmmss UTC>/<volume name>.img and refuses other credentials than the ones it was started with.
// On its first start it makes a certificate for localhost, keeps it in the user's application data folder and adds it to
// the user's trusted roots.
// dotnet run --project stubs/CoreServer -- <repository folder> <port> <user> <password>
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CoreServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var root = Path.GetFullPath(args[0]);
            var authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[2] + ":" + args[3]));
            var tls = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
            var inner = new TcpListener(IPAddress.Loopback, 0);
            inner.Start();
            var innerPort = ((IPEndPoint)inner.LocalEndpoint).Port;
            inner.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://localhost:{0}/", innerPort));
            listener.Start();
            var certificate = Certificate();
            tls.Start();
            new Thread(() =>
            {
                while (true)
                {
                    _ = Forward(tls.AcceptTcpClient(), innerPort, certificate);
                }
            }) { IsBackground = true }.Start();
            Console.WriteLine("Core stand-in serving '{0}' on port {1}", root, args[1]);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Answer(context, root, authorization);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    context.Response.StatusCode = 500;
                }

                context.Response.Close();
            }
        }

        private static void Answer(HttpListenerContext context, string root, string authorization)
        {
            var response = context.Response;
            if (context.Request.Headers["Authorization"] != authorization)
            {
                response.StatusCode = 401;
                return;
            }

            var path = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var machines = Directory.GetDirectories(root).OrderBy(d => d).ToArray();
            var image = Directory.GetFiles(root, "*.img", SearchOption.AllDirectories).FirstOrDefault(f => path.Length > 1 && IdOf(f, root) == path[1]);
            object answer = null;
            if (path[0] == "agents" && path.Length == 1)
            {
                answer = machines.Select(m => new { Id = IdOf(m, root), DisplayName = Path.GetFileName(m) });
            }
            else if (path[0] == "agents" && path.Length == 3 && path[2] == "recoverypoints")
            {
                answer = machines.Where(m => IdOf(m, root) == path[1]).SelectMany(m => Directory.GetDirectories(m)).OrderByDescending(Path.GetFileName).Select(rp => new
                {
                    DateTimestamp = DateTime.SpecifyKind(DateTime.ParseExact(Path.GetFileName(rp), "yyyyMMddHHmmss", CultureInfo.InvariantCulture), DateTimeKind.Utc),
                    Status = Directory.GetFiles(rp, "*.img").Length > 0 ? "Complete" : "Incomplete",
                    VolumeImages = Directory.GetFiles(rp, "*.img").OrderBy(f => f).Select(f => Describe(f, root))
                }).ToArray();
            }
            else if (path[0] == "volumeimages" && image != null && path.Length == 2)
            {
                answer = Describe(image, root);
            }
            else if (path[0] == "volumeimages" && image != null && path.Length == 3 && path[2] == "data")
            {
                using (var file = File.OpenRead(image))
                {
                    response.ContentLength64 = file.Length;
                    file.CopyTo(response.OutputStream);
                }

                return;
            }

            if (answer == null)
            {
                response.StatusCode = 404;
                return;
            }

            response.ContentType = "application/json";
            response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(answer));
        }

        // HTTPS in front of the plain listener, which only this machine reaches
        private static async Task Forward(TcpClient client, int innerPort, X509Certificate2 certificate)
        {
            using (client)
            using (var stream = new SslStream(client.GetStream()))
            using (var inner = new TcpClient("localhost", innerPort))
            {
                try
                {
                    await stream.AuthenticateAsServerAsync(certificate);
                    await Task.WhenAny(stream.CopyToAsync(inner.GetStream()), inner.GetStream().CopyToAsync(stream));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        private static X509Certificate2 Certificate()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "quanevex-core-stand-in.pfx");
            if (!File.Exists(path))
            {
                var request = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
                File.WriteAllBytes(path, created.Export(X509ContentType.Pfx));
                using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(X509CertificateLoader.LoadCertificate(created.Export(X509ContentType.Cert)));
                }
            }

            return X509CertificateLoader.LoadPkcs12FromFile(path, null);
        }

        // a volume image's file system and whether it is a whole disk, as blkid finds them on the image
        private static object Describe(string image, string root)
        {
            var blkid = Process.Start(new ProcessStartInfo("blkid", "-p -o export " + image) { RedirectStandardOutput = true });
            var values = blkid.StandardOutput.ReadToEnd().Split('\n').Select(l => l.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
            blkid.WaitForExit();
            return new
            {
                Id = IdOf(image, root),
                DisplayName = Path.GetFileNameWithoutExtension(image),
                FileSystem = values.GetValueOrDefault("TYPE", string.Empty),
                DataSourceType = values.ContainsKey("PTTYPE") ? "Disk" : "Volume",
                Size = new FileInfo(image).Length
            };
        }

        private static string IdOf(string path, string root)
        {
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(Path.GetRelativePath(root, path)))).ToString();
        }
    }
}
