using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace home_file_manager.Tests
{
    /// <summary>
    /// Starts the stand-in document server (stubs/server) on a free loopback port with an empty data
    /// folder, serving every request as alice (an administrator), and stops it after the tests.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        private readonly Process _process;
        private readonly string _dataPath = Path.Combine(Path.GetTempPath(), "hfm-server-" + Guid.NewGuid().ToString("N"));

        public ServerFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseUri = $"http://127.0.0.1:{port}";

            var serverPath = typeof(ServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(attribute => attribute.Key == "ServerPath").Value;
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{serverPath}\" --port {port} --data \"{_dataPath}\" --auth-as alice") { UseShellExecute = false });
            using var http = new HttpClient();
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    if (http.GetAsync(BaseUri + "/health/flg.txt").Result.IsSuccessStatusCode)
                    {
                        break;
                    }
                }
                catch (AggregateException) when (attempt < 300)
                {
                }
                Thread.Sleep(100);
            }
        }

        public string BaseUri { get; }

        public Client NewClient() => new Client(BaseUri, "alice", "alice-password");

        /// <summary>
        /// Makes a folder of its own for one test, with files of the given names and texts.
        /// </summary>
        public async Task<string> NewFolder(Client client, params (string Name, string Text)[] files)
        {
            var folder = "/docs/" + Guid.NewGuid().ToString("N");
            await client.Mkcol(folder);
            foreach (var (name, text) in files)
            {
                await Upload(folder + "/" + name, text);
            }
            return folder;
        }

        /// <summary>
        /// Client.Put can't run under Mono (it names ListItem, which holds WPF types), so test data
        /// goes up with a plain PUT.
        /// </summary>
        public async Task Upload(string path, string text)
        {
            using var http = new HttpClient();
            var response = await http.PutAsync(BaseUri + FileSystemUtil.EncodeUri(path), new StringContent(text));
            response.EnsureSuccessStatusCode();
        }

        public static async Task<string> Download(Client client, string path)
        {
            var local = Path.GetTempFileName();
            await client.Get(path, local);
            var text = File.ReadAllText(local);
            File.Delete(local);
            return text;
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(_dataPath, true);
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
