/*
 * Runs the trash API against the shared server. Two deletions fill the trash. Then one item is
 * restored, one is deleted for good, and the trash is emptied.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace home_file_manager.Tests
{
    /// <summary>
    /// The cloud trash window's calls, a page at a time as TrashViewModel.Update reads them.
    /// </summary>
    [Collection("server")]
    public class TrashTests
    {
        private readonly ServerFixture _server;

        public TrashTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// startIndex and count pass straight to ApiGetTrashes, and each JSON item on the page
        /// comes back as a TrashItem.
        /// </summary>
        private static async Task<TrashItem[]> Page(Client client, int startIndex, int count)
        {
            var response = await client.ApiGetTrashes(startIndex, count);
            return response.GetArray("items").Cast<object>().Select(item => new TrashItem(JsonUtil.ConvToObject(item))).ToArray();
        }

        [Fact]
        public async Task TrashIsListedRestoredDeletedAndEmptied()
        {
            var client = _server.NewClient();
            var folder = await _server.NewFolder(client, ("first.txt", "1"), ("second.txt", "2"));
            await client.Delete(folder + "/first.txt");
            await client.Delete(folder + "/second.txt");
            // Trash paths leave out the /docs prefix, so the expected paths are built from this.
            var api = folder.Substring("/docs".Length);

            // A page of one from index 0 holds the most recent deletion, which is the second file.
            var newest = (await Page(client, 0, 1)).Single();
            Assert.Equal(api + "/second.txt", newest.Path);
            // The trash belongs to the whole server run, so only a lower bound on its total can be
            // checked.
            Assert.True((await client.ApiGetTrashes(0, 1)).Get<int>("totalResults") >= 2);

            await client.ApiPostTrash(newest.ApiType, newest.Id);
            Assert.Equal("2", await ServerFixture.Download(client, folder + "/second.txt"));

            // Searching a page of 50 by path finds the first file wherever other entries have
            // placed it.
            var first = (await Page(client, 0, 50)).Single(item => item.Path == api + "/first.txt");
            await client.ApiDeleteTrash(first.ApiType, first.Id);
            Assert.DoesNotContain(await Page(client, 0, 50), item => item.Path == api + "/first.txt");

            // Deleting the restored file again leaves something in the trash for ApiDeleteTrashes
            // to remove.
            await client.Delete(folder + "/second.txt");
            await client.ApiDeleteTrashes();
            // Emptying clears every entry in the trash, not only this test's.
            Assert.Equal(0, (await client.ApiGetTrashes(0, 50)).Get<int>("totalResults"));
        }
    }
}
