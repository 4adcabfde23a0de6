/*
 * Exercises the cloud properties tabs against the shared test server. Each test makes its own
 * folder through the fixture, writes settings with the ApiPut calls and reads them back with the
 * ApiGet calls. The returned JSON objects go to the same classes the tabs use. The tests cover a
 * lock from the detail tab, which turns Client.Lock into a 423, revision retention trimming old
 * revisions on upload, audit paging newest first, and folder permissions appearing on files as
 * derived. The last test walks the lazy loading of RoleUserTree.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace home_file_manager.Tests
{
    /// <summary>
    /// The cloud properties window's tabs, read with the classes its view models build
    /// (Permission, AuditItem, NotificationItem, RoleUserTree).
    /// </summary>
    [Collection("server")]
    public class PropertiesTests
    {
        /// <summary>
        /// Shared through the server collection, so every test here talks to one server process and
        /// one data folder.
        /// </summary>
        private readonly ServerFixture _server;

        public PropertiesTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public async Task TheDetailTabLocksAndUnlocksAFile()
        {
            var client = _server.NewClient();
            var folder = await _server.NewFolder(client, ("doc.txt", "text"));
            var path = folder + "/doc.txt";

            // The info call takes string values, so the flag is sent as the text true rather than
            // as a boolean.
            await client.ApiPutInfo("file", path, new() { ["locked"] = "true" });

            var info = await client.ApiGetInfo("file", path);
            // The server serves requests as an administrator account, so the access permission
            // that comes back includes administration rights.
            Assert.True(new Permission(JsonUtil.GetObject(info, "accessPermission")).CanReadAdminister);
            Assert.True(info.Get<bool>("locked"));
            // The locker and creator names both come from the one account that the server serves
            // every request as.
            Assert.Equal("Aoki", info.Get<string>("lockerUserFamilyName"));
            Assert.Equal("Alice", info.Get<string>("creatorUserFirstName"));
            // Locked through the properties window, the file can't be opened for editing.
            var error = await Assert.ThrowsAsync<ClientException>(() => client.Lock(path));
            // 423 is Locked, the same status that a second Lock of a file already locked for
            // editing gets.
            Assert.Equal((HttpStatusCode)423, error.StatusCode);

            await client.ApiPutInfo("file", path, new() { ["locked"] = "false" });
            Assert.False((await client.ApiGetInfo("file", path)).Get<bool>("locked"));
        }

        [Fact]
        public async Task TheRevisionTabKeepsAsManyRevisionsAsItSays()
        {
            var client = _server.NewClient();
            var folder = await _server.NewFolder(client, ("doc.txt", "1"));
            var path = folder + "/doc.txt";

            // Save turns the tab's choices into the string map that ApiPutInfo takes. A size limit
            // of 2 means at most two revisions are kept.
            var tab = new PropertiesFileRevisionTabViewModel { RevisionControlled = RevisionControlledEnum.Enabled, RevisionRetentionLimitType = RevisionRetentionLimitTypeEnum.Size, RevisionRetentionSize = 2 };
            await client.ApiPutInfo("file", path, tab.Save());
            // The file was created as revision 1, so these two uploads make revisions 2 and 3, and
            // the limit of 2 drops revision 1.
            await _server.Upload(path, "22");
            await _server.Upload(path, "333");

            var info = await client.ApiGetInfo("file", path);
            Assert.True(info.Get<bool>("revisionControlled"));
            Assert.Equal(2, info.Get<int>("revisionRetentionSize"));
            // RevisionItem names ListItem, which holds WPF types, so its keys are read here.
            var revisions = (await client.ApiGetRevisions("file", path)).GetArray("revisions").Cast<object>().Select(JsonUtil.ConvToObject).ToList();
            Assert.Equal(new[] { 2, 3 }, revisions.Select(revision => revision.Get<int>("revisionNumber")));
            // fileSize is the byte count of the last upload: the text 333 is three bytes long.
            Assert.Equal(3L, revisions.Last().Get<long>("fileSize"));
            Assert.Equal("Aoki", revisions.Last().Get<string>("modifierUserFamilyName"));
        }

        [Fact]
        public async Task TheAuditTabPagesTheLogNewestFirst()
        {
            var client = _server.NewClient();
            var folder = await _server.NewFolder(client, ("doc.txt", "1"));
            var path = folder + "/doc.txt";
            // Creating, updating and downloading the file leave three log entries, which
            // totalResults below counts.
            await _server.Upload(path, "2");
            await ServerFixture.Download(client, path);

            // Starting at index 1 with a count of 2 skips the newest entry, the one left by the
            // download. It returns the two older entries in newest-first order.
            var page = await client.ApiGetAuditLogs("file", path, 1, 2);

            Assert.Equal(3, page.Get<int>("totalResults"));
            var items = page.GetArray("auditLogs").Cast<object>().Select(item => new AuditItem(JsonUtil.ConvToObject(item))).ToList();
            Assert.Equal(new[] { "更新", "作成" }, items.Select(item => item.Operation));
            // OperatorUser joins the family name and the first name with a space, family name
            // first.
            Assert.Equal("Aoki Alice", items[0].OperatorUser);
        }

        [Fact]
        public async Task PermissionsAndNotificationsNameRolesAndUsersOfTheTree()
        {
            var client = _server.NewClient();
            var folder = await _server.NewFolder(client, ("doc.txt", "1"));
            var path = folder + "/doc.txt";
            // The tree looks up roles and users by id through this client.
            var tree = new RoleUserTree { Client = client };

            // Only read and update are granted here, so CanUpdate on the file can only come from
            // this folder entry.
            await client.ApiPutPermission("folder", folder, "role", "sales", new() { ["canCreate"] = "false", ["canRead"] = "true", ["canUpdate"] = "true", ["canDelete"] = "false", ["canAdminister"] = "false" });
            await client.ApiPutNotification("file", path, "user", "bob", new() { ["whenCreated"] = "false", ["whenUpdated"] = "true", ["whenDeleted"] = "true" });

            // The file inherits the folder's entry, which the permission tab shows as derived.
            var permission = JsonUtil.ConvToObject((await client.ApiGetPermissions("file", path)).GetArray("permissions").Cast<object>().Single());
            // The file has no entry of its own; the folder's entry shows up on it flagged as
            // derived.
            Assert.True(permission.Get<bool>("derived"));
            Assert.True(new Permission(permission).CanUpdate);
            // The role id from the permission resolves to the role's display name through the
            // tree.
            Assert.Equal("営業部", (await tree.FindRoleById(permission.Get<string>("roleId"))).Name);
            var notification = new NotificationItem(JsonUtil.ConvToObject((await client.ApiGetNotifications("file", path)).GetArray("notifications").Cast<object>().Single()));
            // The notification was set with updates on and creation off, and NotificationItem must
            // carry both flags through unchanged.
            Assert.True(notification.WhenUpdated && !notification.WhenCreated);
            Assert.Equal("Baba Bob", (await tree.FindUserById(notification.RoleUserId)).Name);

            // Once the folder entry is deleted, the file inherits nothing and its permission list
            // is empty.
            await client.ApiDeletePermission("folder", folder, "role", "sales");
            Assert.Empty((await client.ApiGetPermissions("file", path)).GetArray("permissions"));
            // An unknown role is refused with 404 rather than stored.
            var error = await Assert.ThrowsAsync<ClientException>(() => client.ApiPutPermission("file", path, "role", "no-such-role", new() { ["canRead"] = "true" }));
            Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
        }

        [Fact]
        public async Task TheRoleUserPickerLoadsRolesThenTheirChildrenAndUsers()
        {
            var tree = new RoleUserTree { Client = _server.NewClient() };

            // Calling twice checks that the roots are loaded once, so RootItems still holds a
            // single item.
            await tree.LoadRootItemsIfNeeded();
            await tree.LoadRootItemsIfNeeded();
            var everyone = tree.RootItems.Single();
            Assert.Equal("全員", everyone.Name);
            // Before expansion, the root's only child is a placeholder item.
            Assert.Equal("ロード中", everyone.Items.Single().Name);

            // Expanding replaces the placeholder with the child roles first, then the users.
            await everyone.OnExpanded();

            Assert.Equal(new[] { "role:営業部", "user:Aoki Alice", "user:Baba Bob" }, everyone.Items.Select(item => item.Type + ":" + item.Name));
            // Each child records the id of the node it was loaded under, which for the root is
            // all.
            Assert.Equal("all", everyone.Items[0].ParentId);
        }
    }
}
