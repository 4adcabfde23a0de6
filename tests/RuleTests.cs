/*
 * Unit tests that need no server. They cover name checks, URI encoding and date parsing in
 * FileSystemUtil and DateTimeUtil, and CollectionUtil.Patch merging local drives into the ordered
 * drive list. They also cover MessageRouter's newest-first async dispatch and the SQLite helpers'
 * transactions and time round trip. The last test writes a database file under the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace home_file_manager.Tests
{
    /// <summary>
    /// Rules the operations rest on: names and paths, the drive list patch, message routing between the
    /// views and the view model, and the observers' store.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// An empty name, a leading space and a colon are refused, while spaces, parentheses and
        /// non-ASCII letters pass.
        /// </summary>
        [Theory]
        [InlineData("報告書 (2).txt", true)]
        [InlineData("", false)]
        [InlineData(" leading", false)]
        [InlineData("a:b", false)]
        public void NamesAreCheckedBeforeCreatingOrRenaming(string name, bool valid)
        {
            Assert.Equal(valid, FileSystemUtil.CheckName(name));
        }

        [Fact]
        public void PathsAreEncodedForRequestsAndDecodedFromListings()
        {
            // Spaces and non-ASCII letters are percent-encoded as their UTF-8 bytes, so é becomes
            // %C3%A9. Slashes, hyphens and underscores stay as they are.
            var encoded = FileSystemUtil.EncodeUri("/docs/a b/é-x_y.txt");

            Assert.Equal("/docs/a%20b/%C3%A9-x_y.txt", encoded);
            Assert.Equal("/docs/a b/é-x_y.txt", FileSystemUtil.DecodeUri(encoded));
            // A time with a Z suffix is read as UTC, and ToUniversalTime keeps the check
            // independent of the machine's time zone.
            Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc), DateTimeUtil.Decode("2026-12-13T10:00:00Z")!.Value.ToUniversalTime());
            // Text that does not parse gives null rather than an exception.
            Assert.Null(DateTimeUtil.Decode("not a date"));
        }

        [Fact]
        public void TheLocalDrivesArePatchedBetweenFavoritesAndCloudDrives()
        {
            // The list is ordered with the virtual favourites entry first, then the local drives,
            // then the cloud drives.
            var drives = new List<string> { "virtual:お気に入り", "local:C:\\", "local:E:\\", "cloud:alice" };

            // The comparer matches the text after an entry's first colon against a drive name,
            // ignoring case. The factory builds the entry for a drive not yet listed. The
            // predicates pick out the cloud and virtual entries, which are not local drives.
            CollectionUtil.Patch(drives, new List<string> { "C:\\", "D:\\" },
                (drive, name) => string.Compare(drive.Substring(drive.IndexOf(':') + 1), name, StringComparison.OrdinalIgnoreCase),
                name => "local:" + name,
                null,
                drive => drive.StartsWith("cloud:"),
                drive => drive.StartsWith("virtual:"));

            // Worked through: E: is no longer present and is removed, and D: is new and goes in
            // after C:. The entries before and after the local block stay where they were.
            Assert.Equal(new[] { "virtual:お気に入り", "local:C:\\", "local:D:\\", "cloud:alice" }, drives);
        }

        [Fact]
        public async Task AsyncMessagesGoNewestFirstUntilOneIsHandled()
        {
            var router = new MessageRouter();
            var calls = new List<string>();
            // Each handler records its call, and returning true marks the message as handled.
            Func<string, Task<bool>> oldest = message => { calls.Add("oldest"); return Task.FromResult(false); };
            Func<string, Task<bool>> middle = message => { calls.Add("middle"); return Task.FromResult(true); };
            Func<string, Task<bool>> newest = message => { calls.Add("newest"); return Task.FromResult(false); };
            router.RegisterAsync(oldest);
            router.RegisterAsync(middle);
            router.RegisterAsync(newest);

            // The first send calls the newest handler, which declines, and then the middle one,
            // which handles the message, so the oldest is never reached.
            await router.SendAsync("opened");
            router.UnregisterAsync(middle);
            // With the middle handler unregistered, the second send goes from the newest straight
            // to the oldest.
            await router.SendAsync("opened");
            // Send reaches only handlers registered for it, so none of the async handlers record a
            // call.
            router.Send("not registered for Send");

            Assert.Equal(new[] { "newest", "middle", "newest", "oldest" }, calls);
        }

        [Fact]
        public void ObserverRowsKeepTheirTimesAndAreWrittenOnlyOnCommit()
        {
            var dataSource = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
            // The extra 4567 ticks check that the text form keeps precision down to the single
            // tick.
            var time = new DateTime(2026, 12, 13, 1, 2, 3, DateTimeKind.Utc).AddTicks(4567);
            using (var connection = SqliteUtil.OpenConnection(dataSource, 5))
            {
                SqliteUtil.ExecuteNonQuery(connection, "CREATE TABLE observers(started_at TEXT NOT NULL)");
                // Disposed without Commit, this transaction's insert is rolled back.
                using (var transaction = new SqliteImmediateTransaction(connection))
                {
                    SqliteUtil.ExecuteNonQuery(connection, "INSERT INTO observers VALUES ('dropped')");
                }
                using (var transaction = new SqliteImmediateTransaction(connection))
                {
                    using var command = connection.CreateCommand();
                    command.CommandText = "INSERT INTO observers VALUES ($started_at)";
                    command.Parameters.AddWithValue("$started_at", SqliteUtil.DateTimeToText(time));
                    command.ExecuteNonQuery();
                    transaction.Commit();
                }
            }

            using (var connection = SqliteUtil.OpenConnection(dataSource, 5))
            {
                // group_concat returns all rows as one text. It parses as a single time only
                // because the rolled-back row is absent.
                var text = (string)SqliteUtil.ExecuteScalar(connection, "SELECT group_concat(started_at) FROM observers");
                var restored = SqliteUtil.DateTimeFromText(text);
                Assert.Equal(time, restored);
                // The round trip restores the Utc kind, not just the tick count.
                Assert.Equal(DateTimeKind.Utc, restored.Kind);
            }
        }
    }
}
