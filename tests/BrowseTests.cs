/*
 * Every test here runs against the one server shared by the "server" collection, so the tests that
 * write data first make a client and their own new folder, and they assert only on what that
 * folder or client sets up. The listing test reads the WebDAV XML reply directly, keyed by decoded
 * href, and the credential test needs no server at all.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace home_file_manager.Tests
{
    /// <summary>
    /// Logging in reads the user and the drive's usage, and the login is saved until
    /// disconnect; a folder is listed with the
    /// PROPFIND entries that CloudFileSystemService.LoadItems reads.
    /// </summary>
    [Collection("server")]
    public class BrowseTests
    {
        /// <summary>
        /// WebDAV elements are in the "DAV:" namespace, while Win32LastModifiedTime is read below
        /// with no namespace.
        /// </summary>
        private static readonly XNamespace D = "DAV:";
        private readonly ServerFixture _server;

        public BrowseTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public async Task LoggingInReadsTheUserAndTheDriveUsage()
        {
            var client = _server.NewClient();
            await _server.NewFolder(client, ("usage.txt", "12345"));

            var portal = await client.GetCurrentPortal();

            Assert.Equal("administrator", client.UserType);
            Assert.Equal("Aoki", client.FamilyName);
            Assert.Equal("Alice", client.FirstName);
            // The shared server also holds other tests' files, so only a lower bound holds: the
            // five bytes of "12345" in usage.txt.
            Assert.True(portal.Get<long>("storageUsedSize") >= 5);
            // 10737418240 is 10 × 1024³ bytes, which is 10 GiB.
            Assert.Equal(10737418240L, portal.Get<long>("storageQuotaSize"));
        }

        [Fact]
        public void ASavedLoginIsRemovedOnDisconnect()
        {
            // Bob's password holds a quote and a colon, so decoding it checks that these
            // characters come back unchanged.
            var credentials = new System.Collections.Specialized.StringCollection
            {
                CredUtil.Encode("alice", "alice-password"),
                CredUtil.Encode("bob", "p\"w:d"),
            };

            CredUtil.Remove(credentials, "alice");

            // Removing alice's entry shifts bob's entry to index 0.
            Assert.Equal(System.Tuple.Create("bob", "p\"w:d"), CredUtil.Decode(credentials[0]));
            Assert.Single(credentials);
        }

        [Fact]
        public async Task AFolderListsItsFilesAndFolders()
        {
            var client = _server.NewClient();
            var folder = await _server.NewFolder(client, ("報告 1.txt", "abc"));
            await client.Mkcol(folder + "/Sub Folder");

            var doc = await client.Propfind(folder, 1);

            // Keys are the decoded hrefs, so names with spaces or non-ASCII characters compare as
            // plain strings; ToDictionary throws on a duplicate href.
            var entries = doc.Descendants(D + "response").ToDictionary(
                response => FileSystemUtil.DecodeUri(response.Element(D + "href")!.Value),
                response => response.Descendants(D + "prop").First());
            // A depth-1 listing includes the folder itself; folder hrefs end in "/" and file hrefs
            // do not.
            Assert.Equal(new[] { folder + "/", folder + "/Sub Folder/", folder + "/報告 1.txt" }, entries.Keys.OrderBy(key => key, System.StringComparer.Ordinal));
            var file = entries[folder + "/報告 1.txt"];
            Assert.Null(file.Element(D + "resourcetype")!.Element(D + "collection"));
            // "abc" is three bytes long.
            Assert.Equal("3", file.Element(D + "getcontentlength")!.Value);
            Assert.NotNull(DateTimeUtil.Decode(file.Element("Win32LastModifiedTime")!.Value));
            Assert.NotNull(entries[folder + "/Sub Folder/"].Element(D + "resourcetype")!.Element(D + "collection"));
        }

        [Fact]
        public async Task AMissingFolderCannotBeListed()
        {
            var client = _server.NewClient();

            var error = await Assert.ThrowsAsync<ClientException>(() => client.Propfind("/docs/no such folder", 1));

            Assert.Equal(System.Net.HttpStatusCode.NotFound, error.StatusCode);
        }
    }
}
