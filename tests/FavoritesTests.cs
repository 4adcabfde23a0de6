/*
 * Checks LinkItem's helpers over a StringCollection of encoded favourites. Rename rewrites the
 * matching entry in place and Remove drops one. Find and Remove match an entry only when drive
 * type, drive name, item type and path all agree.
 */
using System;
using System.Collections.Specialized;
using Xunit;

namespace home_file_manager.Tests
{
    /// <summary>
    /// Favourites are kept as encoded LinkItems in the Favorites setting, which
    /// AppModel.Favorite, Unfavorite and RenameFavorite change through LinkItem.
    /// </summary>
    public class FavoritesTests
    {
        /// <summary>
        /// Builds one encoded entry with a fixed Time, so the rename test can check that the time
        /// is carried over unchanged.
        /// </summary>
        private static string Encode(string driveType, string driveName, string itemType, string itemPath, string name)
        {
            return new LinkItem { DriveType = driveType, DriveName = driveName, ItemType = itemType, ItemPath = itemPath, Name = name, Time = new DateTime(2026, 1, 2) }.Encode();
        }

        [Fact]
        public void AddRenameAndRemoveAFavorite()
        {
            var favorites = new StringCollection
            {
                Encode("local", "C:\\", "directory", "C:\\Work", "Work"),
                Encode("cloud", "alice", "directory", "/docs/Reports", "Reports"),
            };

            // Rename matches on all four keys. As the asserts below show, it returns the updated
            // item and also writes it back into the collection at the same index.
            var renamed = LinkItem.Rename(favorites, "cloud", "alice", "directory", "/docs/Reports", "Monthly");

            Assert.Equal("Monthly", renamed.Name);
            Assert.Equal("Monthly", LinkItem.Decode(favorites[1]).Name);
            // ItemName still reads Reports after the rename, so it does not follow the display
            // Name.
            Assert.Equal("Reports", LinkItem.Decode(favorites[1]).ItemName);
            Assert.Equal(new DateTime(2026, 1, 2), LinkItem.Decode(favorites[1]).Time);

            // Removing the first entry shifts the cloud entry down to index 0, which the last
            // assert reads.
            LinkItem.Remove(favorites, "local", "C:\\", "directory", "C:\\Work");

            Assert.Single(favorites);
            Assert.Equal("/docs/Reports", LinkItem.Decode(favorites[0]).ItemPath);
        }

        [Fact]
        public void AFavoriteIsFoundOnlyOnItsOwnDrive()
        {
            var favorites = new StringCollection { Encode("cloud", "alice", "file", "/docs/a.txt", "a.txt") };

            // A different drive name is enough to miss, and Find reports the miss as null.
            Assert.Null(LinkItem.Find(favorites, "cloud", "bob", "file", "/docs/a.txt"));
            // Item type is part of the match too: the same path as a directory is not found, so
            // Remove returns null and leaves the collection untouched.
            Assert.Null(LinkItem.Remove(favorites, "cloud", "alice", "directory", "/docs/a.txt"));
            Assert.Single(favorites);
        }
    }
}
