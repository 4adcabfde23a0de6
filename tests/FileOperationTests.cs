using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace home_file_manager.Tests
{
    /// <summary>
    /// File operations on a cloud drive, through the Client calls that CloudFileSystemService makes:
    /// open, edit (lock refresh and release), new folder, rename, delete, copy and move.
    /// </summary>
    [Collection("server")]
    public class FileOperationTests
    {
        private static readonly HttpStatusCode Locked = (HttpStatusCode)423;
        private readonly ServerFixture _server;

        public FileOperationTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public async Task OpeningAFileLocksItAndDownloadsACopy()
        {
            var client = _server.NewClient();
            var folder = await _server.NewFolder(client, ("doc.txt", "original"));

            var token = await client.Lock(folder + "/doc.txt");

            Assert.StartsWith("opaquelocktoken:", token);
            Assert.Equal("original", await ServerFixture.Download(client, folder + "/doc.txt"));
            // Opened a second time, the file is already locked; OpenItem then opens it read-only.
            var error = await Assert.ThrowsAsync<ClientException>(() => client.Lock(folder + "/doc.txt"));
            Assert.Equal(Locked, error.StatusCode);
        }

        [Fact]
        public async Task AnEditedFileKeepsItsLockUntilItIsReleased()
        {
            var client = _server.NewClient();
            var folder = await _server.NewFolder(client, ("doc.txt", "original"));
            var token = await client.Lock(folder + "/doc.txt");

            Assert.Equal(token, await client.RefreshLock(folder + "/doc.txt", token));
            await client.Unlock(folder + "/doc.txt", token);

            // The observer drops a token whose refresh fails; the file can be locked again.
            var error = await Assert.ThrowsAsync<ClientException>(() => client.RefreshLock(folder + "/doc.txt", token));
            Assert.Equal(HttpStatusCode.PreconditionFailed, error.StatusCode);
            Assert.NotEqual(token, await client.Lock(folder + "/doc.txt"));
        }

        [Fact]
        public async Task ANewFolderIsCreatedOnce()
        {
            var client = _server.NewClient();
            var folder = await _server.NewFolder(client);

            await client.Mkcol(folder + "/新規フォルダー");

            Assert.True(await client.Head(folder + "/新規フォルダー"));
            // The folder exists: NewFolder in LocalFileSystemService and MainViewModel tell this
            // apart by the 405.
            var error = await Assert.ThrowsAsync<ClientException>(() => client.Mkcol(folder + "/新規フォルダー"));
            Assert.Equal(HttpStatusCode.MethodNotAllowed, error.StatusCode);
        }

        [Fact]
        public async Task RenamingMovesTheItemWithinItsFolder()
        {
            var client = _server.NewClient();
            var folder = await _server.NewFolder(client, ("old.txt", "text"), ("taken.txt", "other"));

            // RenameExecute refuses a name that Exists finds taken.
            Assert.True(await client.Head(folder + "/taken.txt"));
            await client.Move(folder + "/old.txt", folder + "/new name.txt");

            Assert.False(await client.Head(folder + "/old.txt"));
            Assert.Equal("text", await ServerFixture.Download(client, folder + "/new name.txt"));
        }

        [Fact]
        public async Task ItemsAreCopiedAndMovedBetweenFolders()
        {
            var client = _server.NewClient();
            var source = await _server.NewFolder(client, ("a.txt", "A"), ("b.txt", "B"));
            var target = await _server.NewFolder(client, ("a.txt", "old A"));

            // Overwrite is what OperationExecute sends after the user chose to overwrite.
            await client.Copy(source + "/a.txt", target + "/a.txt", true);
            await client.Move(source + "/b.txt", target + "/b.txt");

            Assert.Equal("A", await ServerFixture.Download(client, source + "/a.txt"));
            Assert.Equal("A", await ServerFixture.Download(client, target + "/a.txt"));
            Assert.False(await client.Head(source + "/b.txt"));
            Assert.Equal("B", await ServerFixture.Download(client, target + "/b.txt"));
        }
    }
}
