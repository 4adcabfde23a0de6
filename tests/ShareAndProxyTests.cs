/*
 * Tests against the shared server. One has Client.CheckShareConfig read the share settings file
 * before a file is shared with a guest. The other has Client.CheckProxy reach the server's health
 * URL, or fail on a closed port.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace home_file_manager.Tests
{
    /// <summary>
    /// Sharing with guests as ShareViewModel.Apply posts it, under the rules of
    /// share-config.ini; the proxy check that ProxyViewModel.Check runs before saving.
    /// </summary>
    [Collection("server")]
    public class ShareAndProxyTests
    {
        private readonly ServerFixture _server;

        public ShareAndProxyTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public async Task AFileIsSharedUnderTheRulesOfShareConfig()
        {
            var client = _server.NewClient();
            var folder = await _server.NewFolder(client, ("report 1.txt", "text"));
            // The server lives for the whole collection, and a second Mkcol of an existing folder
            // fails with 405, so the folders are created only when absent.
            if (!await client.Head("/docs/Canon/.settings"))
            {
                await client.Mkcol("/docs/Canon");
                await client.Mkcol("/docs/Canon/.settings");
            }
            // Each key is read as a flag: 0 turns share suppression off, and 1 and yes turn email
            // and the access key on. The lines end in both LF and CRLF.
            await _server.Upload("/docs/Canon/.settings/share-config.ini", "suppress-file-share=0\nemail=1\r\npassword=yes\n");

            await client.CheckShareConfig();

            Assert.False(client.ShareConfigDisabled);
            Assert.True(client.ShareConfigEmail);
            Assert.True(client.ShareConfigAccessKey);
            // The expiry is the last second of the day three days from today in local time, sent
            // as UTC in ISO form.
            var expire = DateTime.Today.AddDays(4).AddSeconds(-1).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            // The share API takes the path without the /docs prefix, escaped as one data string.
            var path = Uri.EscapeDataString(folder.Substring("/docs".Length) + "/report 1.txt");
            await client.ApiPostShare($"repository=0&path={path}&mailAddress=guest@example.com&text=hello&expire={expire}&accessKey=k3y&sendAccessKey=false");
            // Sharing a path with no file is refused with 404.
            var error = await Assert.ThrowsAsync<ClientException>(() => client.ApiPostShare($"repository=0&path=/no-such-file.txt&expire={expire}&sendAccessKey=false"));
            Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
        }

        [Fact]
        public async Task TheProxyIsCheckedAgainstTheHealthUrl()
        {
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The user and password are empty, because the check only needs some response from the
            // server.
            Assert.True(await new Client(_server.BaseUri, "", "").CheckProxy("SystemProxy", "", "", 10000d));
            // A 404 still shows that the request got through to a server.
            Assert.True(await new Client(_server.BaseUri + "/elsewhere", "", "").CheckProxy("SystemProxy", "", "", 10000d));
            // The port was free when the listener stopped, so nothing answers there and the check
            // fails.
            Assert.False(await new Client("http://127.0.0.1:" + closedPort, "", "").CheckProxy("SystemProxy", "", "", 10000d));
        }
    }
}
