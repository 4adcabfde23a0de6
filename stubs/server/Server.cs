// Request handling of the document server stand-in: static files without authentication, then
// Digest authentication and the WebDAV and REST calls that home-file-manager's Client makes.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;

namespace DocumentServer;

public class ServerError : Exception
{
    public ServerError(int status) : base($"status {status}")
    {
        Status = status;
    }

    public int Status { get; }
}

public class Server
{
    private static readonly XNamespace D = "DAV:";
    private static readonly string[] PermissionFlags = { "canCreate", "canRead", "canUpdate", "canDelete", "canAdminister" };
    private static readonly string[] NotificationFlags = { "whenCreated", "whenUpdated", "whenDeleted" };

    private readonly Accounts _accounts;
    private readonly Store _store;
    private readonly string _staticPath;
    private readonly string? _authAs;
    private readonly Digest _digest = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    public Server(Accounts accounts, Store store, string staticPath, string? authAs)
    {
        _accounts = accounts;
        _store = store;
        _staticPath = staticPath;
        _authAs = authAs;
    }

    private State State => _store.State;

    public async Task HandleAsync(HttpContext context)
    {
        var path = context.Request.Path.Value ?? "/";
        var isApi = path.StartsWith("/api/v1/");
        if (!isApi && !Store.IsWithin(Store.Normalize(path), "/docs"))
        {
            await ServeStaticAsync(context, path);
            return;
        }
        var user = _authAs != null ? _accounts.FindUser(_authAs) : _digest.Authenticate(context, _accounts);
        if (user == null)
        {
            _digest.Challenge(context);
            return;
        }
        await _gate.WaitAsync();
        try
        {
            if (isApi)
            {
                await ApiAsync(context, user);
            }
            else
            {
                await WebDavAsync(context, user, Store.Normalize(path));
            }
            _store.Save();
        }
        catch (ServerError error)
        {
            context.Response.StatusCode = error.Status;
            await context.Response.WriteAsJsonAsync(new { error = error.Message });
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ServeStaticAsync(HttpContext context, string path)
    {
        var file = Path.GetFullPath(Path.Combine(_staticPath, path.TrimStart('/')));
        if (!file.StartsWith(_staticPath) || !File.Exists(file))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        context.Response.ContentType = new FileExtensionContentTypeProvider().TryGetContentType(file, out var type) ? type : "application/octet-stream";
        await context.Response.SendFileAsync(file);
    }

    // WebDAV

    private async Task WebDavAsync(HttpContext context, User user, string path)
    {
        switch (context.Request.Method)
        {
            case "PROPFIND":
                await PropfindAsync(context, path);
                break;
            case "HEAD":
                context.Response.StatusCode = _store.Exists(path) ? StatusCodes.Status200OK : StatusCodes.Status404NotFound;
                break;
            case "GET":
                if (!_store.IsFile(path))
                {
                    throw new ServerError(StatusCodes.Status404NotFound);
                }
                _store.Audit(path, "get", user);
                context.Response.ContentType = "application/octet-stream";
                await context.Response.SendFileAsync(_store.Physical(path));
                break;
            case "PUT":
                await PutAsync(context, user, path);
                break;
            case "DELETE":
                RequireExisting(path);
                if (path == "/docs")
                {
                    throw new ServerError(StatusCodes.Status403Forbidden);
                }
                RequireNotLockedByOther(path, user);
                _store.Audit(path, "delete", user);
                _store.MoveToTrash(path);
                context.Response.StatusCode = StatusCodes.Status204NoContent;
                break;
            case "MKCOL":
                if (_store.Exists(path))
                {
                    throw new ServerError(StatusCodes.Status405MethodNotAllowed);
                }
                RequireFolder(Store.Parent(path), StatusCodes.Status409Conflict);
                System.IO.Directory.CreateDirectory(_store.Physical(path));
                State.Meta[path] = NewMeta(user);
                _store.Audit(path, "create", user);
                context.Response.StatusCode = StatusCodes.Status201Created;
                break;
            case "COPY":
            case "MOVE":
                CopyOrMove(context, user, path, context.Request.Method == "MOVE");
                break;
            case "LOCK":
                await LockAsync(context, user, path);
                break;
            case "UNLOCK":
                var lockInfo = _store.ActiveLock(path);
                if (lockInfo == null || "<" + lockInfo.Token + ">" != context.Request.Headers["Lock-Token"].ToString())
                {
                    throw new ServerError(StatusCodes.Status409Conflict);
                }
                State.Locks.Remove(path);
                _store.Audit(path, "unlock", user);
                context.Response.StatusCode = StatusCodes.Status204NoContent;
                break;
            default:
                throw new ServerError(StatusCodes.Status405MethodNotAllowed);
        }
    }

    private async Task PropfindAsync(HttpContext context, string path)
    {
        RequireExisting(path);
        var paths = new List<string> { path };
        if (_store.IsFolder(path) && context.Request.Headers["Depth"] != "0")
        {
            paths.AddRange(System.IO.Directory.EnumerateFileSystemEntries(_store.Physical(path))
                .Select(child => path + "/" + Path.GetFileName(child))
                .OrderBy(child => child, StringComparer.Ordinal));
        }
        var multistatus = new XElement(D + "multistatus", new XAttribute(XNamespace.Xmlns + "D", D.NamespaceName), paths.Select(PropfindResponse));
        context.Response.StatusCode = StatusCodes.Status207MultiStatus;
        context.Response.ContentType = "application/xml; charset=utf-8";
        await context.Response.WriteAsync("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + multistatus);
    }

    private XElement PropfindResponse(string path)
    {
        var folder = _store.IsFolder(path);
        var meta = _store.GetMeta(path);
        FileSystemInfo info = folder ? new DirectoryInfo(_store.Physical(path)) : new FileInfo(_store.Physical(path));
        var prop = new XElement(D + "prop",
            new XElement(D + "displayname", Store.Name(path)),
            new XElement(D + "resourcetype", folder ? new XElement(D + "collection") : null),
            folder ? null : new XElement(D + "getcontentlength", ((FileInfo)info).Length),
            new XElement(D + "creationdate", Iso(meta.Created)),
            new XElement(D + "modificationdate", Iso(meta.Modified)),
            new XElement(D + "getlastmodified", meta.Modified.ToString("R")),
            new XElement("Win32CreationTime", Iso(meta.Created)),
            new XElement("Win32LastModifiedTime", Iso(meta.Modified)),
            new XElement("Win32LastAccessTime", Iso(info.LastAccessTimeUtc)),
            new XElement("Win32FileAttributes", (folder ? 0x10 : 0x20).ToString("X8")));
        return new XElement(D + "response",
            new XElement(D + "href", Href(path, folder)),
            new XElement(D + "propstat", prop, new XElement(D + "status", "HTTP/1.1 200 OK")));
    }

    private async Task PutAsync(HttpContext context, User user, string path)
    {
        if (path == "/docs" || _store.IsFolder(path))
        {
            throw new ServerError(StatusCodes.Status405MethodNotAllowed);
        }
        var parent = Store.Parent(path)!;
        RequireFolder(parent, StatusCodes.Status409Conflict);
        RequireNotLockedByOther(path, user);
        var created = !_store.IsFile(path);
        await using (var file = File.Create(_store.Physical(path)))
        {
            await context.Request.Body.CopyToAsync(file);
        }
        var meta = created ? NewMeta(user) : _store.GetMeta(path);
        if (created)
        {
            meta.RevisionControlled = _store.GetMeta(parent).AutoRevision;
        }
        meta.Modifier = user.UserId;
        meta.Modified = DateTime.UtcNow;
        if (!meta.RevisionControlled)
        {
            meta.Revisions.Clear();
        }
        meta.Revisions.Add(new Revision
        {
            Number = (meta.Revisions.LastOrDefault()?.Number ?? 0) + 1,
            Modifier = user.UserId,
            Modified = meta.Modified,
            Size = new FileInfo(_store.Physical(path)).Length,
        });
        ApplyRetention(meta);
        State.Meta[path] = meta;
        _store.Audit(path, created ? "create" : "update", user);
        context.Response.StatusCode = created ? StatusCodes.Status201Created : StatusCodes.Status204NoContent;
    }

    private void CopyOrMove(HttpContext context, User user, string path, bool move)
    {
        RequireExisting(path);
        var destination = Store.Normalize(Uri.UnescapeDataString(new Uri(context.Request.Headers["Destination"].ToString()).AbsolutePath));
        if (!Store.IsWithin(destination, "/docs") || destination == "/docs" || Store.IsWithin(destination, path))
        {
            throw new ServerError(StatusCodes.Status403Forbidden);
        }
        RequireFolder(Store.Parent(destination), StatusCodes.Status409Conflict);
        if (move)
        {
            RequireNotLockedByOther(path, user);
        }
        var existed = _store.Exists(destination);
        if (existed)
        {
            if (context.Request.Headers["Overwrite"] == "F")
            {
                throw new ServerError(StatusCodes.Status412PreconditionFailed);
            }
            RequireNotLockedByOther(destination, user);
            _store.MoveToTrash(destination);
        }
        if (move)
        {
            Store.MovePhysical(_store.Physical(path), _store.Physical(destination));
            _store.Rekey(path, destination);
            _store.Audit(destination, "move", user);
        }
        else
        {
            Store.CopyPhysical(_store.Physical(path), _store.Physical(destination));
            foreach (var key in State.Meta.Keys.Where(key => Store.IsWithin(key, path)).ToList())
            {
                var source = State.Meta[key];
                var copy = NewMeta(user);
                copy.RevisionControlled = source.RevisionControlled;
                copy.RevisionRetentionLimitType = source.RevisionRetentionLimitType;
                copy.RevisionRetentionSize = source.RevisionRetentionSize;
                copy.RevisionRetentionDuration = source.RevisionRetentionDuration;
                copy.AutoRevision = source.AutoRevision;
                State.Meta[destination + key.Substring(path.Length)] = copy;
            }
            _store.Audit(path, "copy", user);
        }
        context.Response.StatusCode = existed ? StatusCodes.Status204NoContent : StatusCodes.Status201Created;
    }

    /// <summary>
    /// With a body, takes a new exclusive lock; without one, refreshes the lock named by the If
    /// header. Either way answers the lock's token.
    /// </summary>
    private async Task LockAsync(HttpContext context, User user, string path)
    {
        RequireExisting(path);
        var timeout = Regex.Match(context.Request.Headers["Timeout"].ToString(), @"Second-(\d+)") is { Success: true } match
            ? int.Parse(match.Groups[1].Value) : 3600;
        var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
        LockInfo? lockInfo;
        if (body.Length == 0)
        {
            lockInfo = _store.ActiveLock(path);
            if (lockInfo == null || "(<" + lockInfo.Token + ">)" != context.Request.Headers["If"].ToString())
            {
                throw new ServerError(StatusCodes.Status412PreconditionFailed);
            }
            lockInfo.Expires = lockInfo.Expires == null ? null : DateTime.UtcNow.AddSeconds(timeout);
        }
        else
        {
            if (_store.ActiveLock(path) != null)
            {
                throw new ServerError(StatusCodes.Status423Locked);
            }
            RequireNotLockedByOther(path, user);
            lockInfo = new LockInfo { Token = "opaquelocktoken:" + Guid.NewGuid(), Owner = user.UserId, Expires = DateTime.UtcNow.AddSeconds(timeout) };
            State.Locks[path] = lockInfo;
            _store.Audit(path, "lock", user);
        }
        var prop = new XElement(D + "prop", new XAttribute(XNamespace.Xmlns + "D", D.NamespaceName),
            new XElement(D + "lockdiscovery",
                new XElement(D + "activelock",
                    new XElement(D + "locktype", new XElement(D + "write")),
                    new XElement(D + "lockscope", new XElement(D + "exclusive")),
                    new XElement(D + "depth", "0"),
                    new XElement(D + "owner", lockInfo.Owner),
                    new XElement(D + "timeout", "Second-" + timeout),
                    new XElement(D + "locktoken", new XElement(D + "href", lockInfo.Token)),
                    new XElement(D + "lockroot", new XElement(D + "href", Href(path, _store.IsFolder(path)))))));
        context.Response.Headers["Lock-Token"] = "<" + lockInfo.Token + ">";
        context.Response.ContentType = "application/xml; charset=utf-8";
        await context.Response.WriteAsync("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + prop);
    }

    // REST

    private async Task ApiAsync(HttpContext context, User user)
    {
        // Item routes end in "/:action/..." suffixes, so the raw target is split at the first "/:"
        // before it is decoded.
        var raw = context.Features.Get<IHttpRequestFeature>()!.RawTarget.Split('?')[0].Substring("/api/v1/".Length);
        var colon = raw.IndexOf("/:", StringComparison.Ordinal);
        var route = colon < 0 ? raw : raw.Substring(0, colon);
        var action = colon < 0 ? Array.Empty<string>() : raw.Substring(colon + 2).Split('/').Select(Uri.UnescapeDataString).ToArray();
        var method = context.Request.Method;
        var query = context.Request.Query;
        Match match;
        object? result;
        if (route == "currentPortalAndUser" && method == "GET")
        {
            result = new
            {
                portal = new { storageUsedSize = _store.UsedSize(), storageQuotaSize = _accounts.StorageQuotaSize },
                user = new { user.UserType, user.FamilyName, user.FirstName },
            };
        }
        else if (route == "roles" && method == "GET")
        {
            var parentRoleId = query["parentRoleId"].FirstOrDefault();
            result = new { roles = _accounts.Roles.Where(role => role.ParentRoleId == (string.IsNullOrEmpty(parentRoleId) ? null : parentRoleId)).Select(RoleJson) };
        }
        else if ((match = Regex.Match(route, "^role/([^/]+)(/users)?$")).Success && method == "GET")
        {
            var role = _accounts.FindRole(Uri.UnescapeDataString(match.Groups[1].Value)) ?? throw new ServerError(StatusCodes.Status404NotFound);
            result = match.Groups[2].Success
                ? new { users = role.Members.Select(_accounts.FindUser).OfType<User>().Select(UserJson) }
                : RoleJson(role);
        }
        else if ((match = Regex.Match(route, "^user/([^/]+)$")).Success && method == "GET")
        {
            result = UserJson(_accounts.FindUser(Uri.UnescapeDataString(match.Groups[1].Value)) ?? throw new ServerError(StatusCodes.Status404NotFound));
        }
        else if (route == "repository/0/trashes")
        {
            result = Trashes(method, user, query);
        }
        else if ((match = Regex.Match(route, "^repository/0/trash/(file|folder)/([^/]+)$")).Success)
        {
            result = TrashItem(method, user, match.Groups[1].Value, Uri.UnescapeDataString(match.Groups[2].Value));
        }
        else if ((match = Regex.Match(route, "^repository/0/(file|folder)/path(/.*)?$")).Success)
        {
            var path = Store.Normalize("/docs" + Uri.UnescapeDataString(match.Groups[2].Value));
            var type = match.Groups[1].Value;
            if (!(type == "file" ? _store.IsFile(path) : _store.IsFolder(path)))
            {
                throw new ServerError(StatusCodes.Status404NotFound);
            }
            result = await ItemAsync(context, user, path, action);
        }
        else if (route == "share" && method == "POST")
        {
            result = await ShareAsync(context, user);
        }
        else
        {
            throw new ServerError(StatusCodes.Status404NotFound);
        }
        await context.Response.WriteAsJsonAsync(result ?? new { }, Json.Options);
    }

    private async Task<object?> ItemAsync(HttpContext context, User user, string path, string[] action)
    {
        var method = context.Request.Method;
        var meta = _store.GetMeta(path);
        switch (action.FirstOrDefault(), method)
        {
            case (null, "GET"):
                return Info(path, user, meta);
            case (null, "PUT"):
                await PutInfoAsync(context, user, path, meta);
                return null;
            case ("revisions", "GET"):
                return new
                {
                    revisions = meta.Revisions.Select(revision => new
                    {
                        revisionNumber = revision.Number,
                        modifierUserFamilyName = _accounts.FindUser(revision.Modifier)?.FamilyName ?? "",
                        modifierUserFirstName = _accounts.FindUser(revision.Modifier)?.FirstName ?? "",
                        modifiedTime = Iso(revision.Modified),
                        fileSize = revision.Size,
                    }),
                };
            case ("auditLogs", "GET"):
                var entries = State.Audit.Where(entry => entry.Path == path).Reverse().ToList();
                return new
                {
                    totalResults = entries.Count,
                    auditLogs = Page(entries, context.Request.Query).Select(entry => new
                    {
                        operation = entry.Operation,
                        operatedTime = Iso(entry.Time),
                        operatorUserFamilyName = _accounts.FindUser(entry.Operator)?.FamilyName ?? "",
                        operatorUserFirstName = _accounts.FindUser(entry.Operator)?.FirstName ?? "",
                    }),
                };
            case ("permissions", "GET"):
                return new { permissions = EffectiveGrants(State.Permissions, path).Select(pair => GrantJson("permissionType", pair.Grant, PermissionFlags, pair.Derived)) };
            case ("notifications", "GET"):
                return new { notifications = State.Notifications.GetValueOrDefault(path, new()).Select(grant => GrantJson("notificationType", grant, NotificationFlags, null)) };
            case ("permission", _) when action.Length == 3:
                await SetGrantAsync(context, State.Permissions, path, action[1], action[2], PermissionFlags);
                return null;
            case ("notification", _) when action.Length == 3:
                await SetGrantAsync(context, State.Notifications, path, action[1], action[2], NotificationFlags);
                return null;
            default:
                throw new ServerError(StatusCodes.Status404NotFound);
        }
    }

    private object Info(string path, User user, Meta meta)
    {
        var lockInfo = _store.ActiveLock(path);
        var creator = _accounts.FindUser(meta.Creator);
        var modifier = _accounts.FindUser(meta.Modifier);
        var locker = _accounts.FindUser(lockInfo?.Owner);
        return new
        {
            accessPermission = AccessPermission(path, user),
            creatorUserFamilyName = creator?.FamilyName ?? "",
            creatorUserFirstName = creator?.FirstName ?? "",
            modifierUserFamilyName = modifier?.FamilyName ?? "",
            modifierUserFirstName = modifier?.FirstName ?? "",
            locked = lockInfo != null,
            lockerUserFamilyName = locker?.FamilyName ?? "",
            lockerUserFirstName = locker?.FirstName ?? "",
            revisionControlled = meta.RevisionControlled,
            revisionRetentionLimitType = meta.RevisionRetentionLimitType,
            revisionRetentionSize = meta.RevisionRetentionSize,
            revisionRetentionDuration = meta.RevisionRetentionDuration,
            autoRevision = meta.AutoRevision,
        };
    }

    /// <summary>
    /// Locks or unlocks through the API (such a lock lasts until released; only its owner or an
    /// administrator releases it), and sets the revision settings of a file or folder.
    /// </summary>
    private async Task PutInfoAsync(HttpContext context, User user, string path, Meta meta)
    {
        var form = await context.Request.ReadFormAsync();
        if (form.TryGetValue("locked", out var locked))
        {
            var lockInfo = _store.ActiveLock(path);
            if (bool.Parse(locked!))
            {
                if (lockInfo != null)
                {
                    throw new ServerError(StatusCodes.Status423Locked);
                }
                State.Locks[path] = new LockInfo { Token = "opaquelocktoken:" + Guid.NewGuid(), Owner = user.UserId };
                _store.Audit(path, "lock", user);
            }
            else if (lockInfo != null)
            {
                if (lockInfo.Owner != user.UserId && user.UserType != "administrator")
                {
                    throw new ServerError(StatusCodes.Status423Locked);
                }
                State.Locks.Remove(path);
                _store.Audit(path, "unlock", user);
            }
        }
        if (form.TryGetValue("revisionControlled", out var revisionControlled))
        {
            meta.RevisionControlled = bool.Parse(revisionControlled!);
            meta.RevisionRetentionLimitType = form["revisionRetentionLimitType"].FirstOrDefault() ?? "";
            if (form.TryGetValue("revisionRetentionSize", out var size))
            {
                meta.RevisionRetentionSize = int.Parse(size!);
            }
            if (form.TryGetValue("revisionRetentionDuration", out var duration))
            {
                meta.RevisionRetentionDuration = int.Parse(duration!);
            }
            ApplyRetention(meta);
            _store.Audit(path, "revision", user);
        }
        if (form.TryGetValue("autoRevision", out var autoRevision))
        {
            meta.AutoRevision = bool.Parse(autoRevision!);
            _store.Audit(path, "revision", user);
        }
    }

    private async Task SetGrantAsync(HttpContext context, Dictionary<string, List<Grant>> grants, string path, string type, string id, string[] flags)
    {
        if (context.Request.Method != "PUT" && context.Request.Method != "DELETE")
        {
            throw new ServerError(StatusCodes.Status405MethodNotAllowed);
        }
        if (type == "role" ? _accounts.FindRole(id) == null : type != "user" || _accounts.FindUser(id) == null)
        {
            throw new ServerError(StatusCodes.Status404NotFound);
        }
        var list = grants.GetValueOrDefault(path) ?? (grants[path] = new List<Grant>());
        var removed = list.RemoveAll(grant => grant.Type == type && grant.Id == id);
        if (context.Request.Method == "DELETE")
        {
            if (removed == 0)
            {
                throw new ServerError(StatusCodes.Status404NotFound);
            }
            return;
        }
        var form = await context.Request.ReadFormAsync();
        list.Add(new Grant { Type = type, Id = id, Flags = flags.ToDictionary(flag => flag, flag => bool.TryParse(form[flag], out var value) && value) });
    }

    /// <summary>
    /// The nearest entry of each role and user on the path or its ancestors; entries found on an
    /// ancestor are derived.
    /// </summary>
    private static List<(Grant Grant, bool Derived)> EffectiveGrants(Dictionary<string, List<Grant>> grants, string path)
    {
        var result = new List<(Grant Grant, bool Derived)>();
        for (var current = path; current != null; current = Store.Parent(current))
        {
            foreach (var grant in grants.GetValueOrDefault(current, new()))
            {
                if (!result.Any(pair => pair.Grant.Type == grant.Type && pair.Grant.Id == grant.Id))
                {
                    result.Add((grant, current != path));
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Administrators may do everything. Others get the union of the entries that name them or one
    /// of their roles; without any such entry, everything but administering.
    /// </summary>
    private Dictionary<string, bool> AccessPermission(string path, User user)
    {
        var grants = EffectiveGrants(State.Permissions, path)
            .Select(pair => pair.Grant)
            .Where(grant => grant.Type == "user" ? grant.Id == user.UserId : _accounts.IsMember(user, grant.Id))
            .ToList();
        return PermissionFlags.ToDictionary(flag => flag, flag =>
            user.UserType == "administrator"
            || (grants.Count == 0 ? flag != "canAdminister" : grants.Any(grant => grant.Flags.GetValueOrDefault(flag))));
    }

    private object? Trashes(string method, User user, IQueryCollection query)
    {
        if (method == "DELETE")
        {
            RequireAdministrator(user);
            foreach (var entry in State.Trash.ToList())
            {
                _store.Audit(entry.Path, "purge", user);
                _store.Purge(entry);
            }
            return null;
        }
        if (method != "GET")
        {
            throw new ServerError(StatusCodes.Status405MethodNotAllowed);
        }
        var entries = query["descendingOrder"] == "true"
            ? State.Trash.OrderByDescending(entry => entry.DeletedTime).ToList()
            : State.Trash.OrderBy(entry => entry.DeletedTime).ToList();
        return new
        {
            totalResults = entries.Count,
            items = Page(entries, query).Select(entry => new
            {
                id = entry.Id,
                type = entry.Type,
                path = entry.Path.Substring("/docs".Length),
                deletedTime = Iso(entry.DeletedTime),
            }),
        };
    }

    private object? TrashItem(string method, User user, string type, string id)
    {
        var entry = State.Trash.FirstOrDefault(entry => entry.Id == id && entry.Type == type) ?? throw new ServerError(StatusCodes.Status404NotFound);
        if (method == "POST")
        {
            if (_store.Exists(entry.Path))
            {
                throw new ServerError(StatusCodes.Status409Conflict);
            }
            _store.Restore(entry);
            _store.Audit(entry.Path, "restore", user);
        }
        else if (method == "DELETE")
        {
            RequireAdministrator(user);
            _store.Audit(entry.Path, "purge", user);
            _store.Purge(entry);
        }
        else
        {
            throw new ServerError(StatusCodes.Status405MethodNotAllowed);
        }
        return null;
    }

    private async Task<object> ShareAsync(HttpContext context, User user)
    {
        var form = await context.Request.ReadFormAsync();
        var paths = form["path"].Select(path => Store.Normalize("/docs" + path)).ToList();
        if (paths.Count == 0 || paths.Any(path => !_store.IsFile(path)))
        {
            throw new ServerError(StatusCodes.Status404NotFound);
        }
        if (!DateTime.TryParse(form["expire"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var expire))
        {
            throw new ServerError(StatusCodes.Status400BadRequest);
        }
        var share = new Share
        {
            ShareId = Guid.NewGuid().ToString("N"),
            Owner = user.UserId,
            Paths = paths,
            MailAddresses = form["mailAddress"].OfType<string>().ToList(),
            Text = form["text"].ToString(),
            Expire = expire,
            AccessKey = form["accessKey"].ToString(),
            SendAccessKey = form["sendAccessKey"] == "true",
        };
        State.Shares.Add(share);
        return new { shareId = share.ShareId };
    }

    // Helpers

    private void RequireExisting(string path)
    {
        if (!_store.Exists(path))
        {
            throw new ServerError(StatusCodes.Status404NotFound);
        }
    }

    private void RequireFolder(string? path, int status)
    {
        if (path == null || !_store.IsFolder(path))
        {
            throw new ServerError(status);
        }
    }

    private void RequireNotLockedByOther(string path, User user)
    {
        if (_store.IsLockedByOther(path, user))
        {
            throw new ServerError(StatusCodes.Status423Locked);
        }
    }

    private static void RequireAdministrator(User user)
    {
        if (user.UserType != "administrator")
        {
            throw new ServerError(StatusCodes.Status403Forbidden);
        }
    }

    private static Meta NewMeta(User user)
    {
        var now = DateTime.UtcNow;
        return new Meta { Creator = user.UserId, Created = now, Modifier = user.UserId, Modified = now };
    }

    /// <summary>
    /// "size" keeps the newest revisionRetentionSize revisions; "duration" drops those older than
    /// revisionRetentionDuration days, always keeping the newest.
    /// </summary>
    private static void ApplyRetention(Meta meta)
    {
        if (!meta.RevisionControlled || meta.Revisions.Count == 0)
        {
            return;
        }
        var newest = meta.Revisions.Last();
        if (meta.RevisionRetentionLimitType == "size")
        {
            meta.Revisions.RemoveRange(0, Math.Max(0, meta.Revisions.Count - Math.Max(1, meta.RevisionRetentionSize)));
        }
        else if (meta.RevisionRetentionLimitType == "duration")
        {
            meta.Revisions.RemoveAll(revision => revision != newest && revision.Modified < DateTime.UtcNow.AddDays(-meta.RevisionRetentionDuration));
        }
    }

    private static IEnumerable<T> Page<T>(List<T> items, IQueryCollection query)
    {
        var startIndex = int.TryParse(query["startIndex"], out var start) ? start : 0;
        var count = int.TryParse(query["count"], out var number) ? number : items.Count;
        return items.Skip(startIndex).Take(count);
    }

    private static Dictionary<string, object?> GrantJson(string typeKey, Grant grant, string[] flags, bool? derived)
    {
        var json = new Dictionary<string, object?>
        {
            [typeKey] = grant.Type,
            [grant.Type == "role" ? "roleId" : "userId"] = grant.Id,
        };
        foreach (var flag in flags)
        {
            json[flag] = grant.Flags.GetValueOrDefault(flag);
        }
        if (derived != null)
        {
            json["derived"] = derived;
        }
        return json;
    }

    private static object RoleJson(Role role) => new { roleId = role.RoleId, name = role.Name, parentRoleId = role.ParentRoleId };

    private static object UserJson(User user) => new { userId = user.UserId, familyName = user.FamilyName, firstName = user.FirstName };

    private static string Href(string path, bool folder)
    {
        var href = "/docs" + string.Concat(path.Substring("/docs".Length).Split('/', StringSplitOptions.RemoveEmptyEntries).Select(name => "/" + Uri.EscapeDataString(name)));
        return folder ? href + "/" : href;
    }

    private static string Iso(DateTime time) => time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
