// The document server stand-in's state: the files under /docs in the data folder's docs/, deleted
// items in trash/, and the records (metadata, revisions, locks, audit log, permissions,
// notifications, trash entries, shares) in state.json, saved after every change.
using System.Text.Json;

namespace DocumentServer;

public class Revision
{
    public int Number { get; set; }
    public string Modifier { get; set; } = "";
    public DateTime Modified { get; set; }
    public long Size { get; set; }
}

public class Meta
{
    public string Creator { get; set; } = "";
    public DateTime Created { get; set; }
    public string Modifier { get; set; } = "";
    public DateTime Modified { get; set; }
    public bool RevisionControlled { get; set; }
    public string RevisionRetentionLimitType { get; set; } = "";
    public int RevisionRetentionSize { get; set; } = 10;
    public int RevisionRetentionDuration { get; set; } = 3;
    public bool AutoRevision { get; set; }
    public List<Revision> Revisions { get; set; } = new();
}

public class LockInfo
{
    public string Token { get; set; } = "";
    public string Owner { get; set; } = "";
    /// <summary>Null for a lock taken through the API, which lasts until it is released.</summary>
    public DateTime? Expires { get; set; }
}

public class AuditEntry
{
    public string Path { get; set; } = "";
    public string Operation { get; set; } = "";
    public DateTime Time { get; set; }
    public string Operator { get; set; } = "";
}

/// <summary>A permission or notification entry of a role or a user on one path.</summary>
public class Grant
{
    public string Type { get; set; } = "";
    public string Id { get; set; } = "";
    public Dictionary<string, bool> Flags { get; set; } = new();
}

public class TrashEntry
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string Path { get; set; } = "";
    public DateTime DeletedTime { get; set; }
    /// <summary>The metadata of the deleted subtree, keyed by path, restored with it.</summary>
    public Dictionary<string, Meta> Meta { get; set; } = new();
}

public class Share
{
    public string ShareId { get; set; } = "";
    public string Owner { get; set; } = "";
    public List<string> Paths { get; set; } = new();
    public List<string> MailAddresses { get; set; } = new();
    public string Text { get; set; } = "";
    public DateTime Expire { get; set; }
    public string AccessKey { get; set; } = "";
    public bool SendAccessKey { get; set; }
}

public class State
{
    public int NextId { get; set; } = 1;
    public Dictionary<string, Meta> Meta { get; set; } = new();
    public Dictionary<string, LockInfo> Locks { get; set; } = new();
    public List<AuditEntry> Audit { get; set; } = new();
    public Dictionary<string, List<Grant>> Permissions { get; set; } = new();
    public Dictionary<string, List<Grant>> Notifications { get; set; } = new();
    public List<TrashEntry> Trash { get; set; } = new();
    public List<Share> Shares { get; set; } = new();
}

public class Store
{
    private readonly string _statePath;

    public Store(string dataPath)
    {
        DocsPath = Path.Combine(dataPath, "docs");
        TrashPath = Path.Combine(dataPath, "trash");
        _statePath = Path.Combine(dataPath, "state.json");
        System.IO.Directory.CreateDirectory(DocsPath);
        System.IO.Directory.CreateDirectory(TrashPath);
        State = File.Exists(_statePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(_statePath), Json.Options)! : new State();
    }

    public string DocsPath { get; }

    public string TrashPath { get; }

    public State State { get; }

    public void Save() => File.WriteAllText(_statePath, JsonSerializer.Serialize(State, Json.Options));

    /// <summary>
    /// Collapses separators and drops a trailing one: "/docs/a/" is "/docs/a", the root is "/docs".
    /// </summary>
    public static string Normalize(string path)
    {
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return "/" + string.Join("/", parts);
    }

    public static string? Parent(string path) => path == "/docs" ? null : path.Substring(0, path.LastIndexOf('/'));

    public static string Name(string path) => path.Substring(path.LastIndexOf('/') + 1);

    public static bool IsWithin(string path, string root) => path == root || path.StartsWith(root + "/", StringComparison.Ordinal);

    public string Physical(string path) => Path.Combine(DocsPath, path.Substring("/docs".Length).TrimStart('/'));

    public bool IsFile(string path) => File.Exists(Physical(path));

    public bool IsFolder(string path) => System.IO.Directory.Exists(Physical(path));

    public bool Exists(string path) => IsFile(path) || IsFolder(path);

    public LockInfo? ActiveLock(string path)
    {
        if (State.Locks.TryGetValue(path, out var lockInfo) && (lockInfo.Expires == null || lockInfo.Expires > DateTime.UtcNow))
        {
            return lockInfo;
        }
        State.Locks.Remove(path);
        return null;
    }

    /// <summary>A lock of another user on the path or below it.</summary>
    public bool IsLockedByOther(string path, User user)
    {
        return State.Locks.Keys.ToList().Any(key => IsWithin(key, path) && ActiveLock(key) is { } lockInfo && lockInfo.Owner != user.UserId);
    }

    public Meta GetMeta(string path)
    {
        if (!State.Meta.TryGetValue(path, out var meta))
        {
            var time = IsFolder(path) ? System.IO.Directory.GetLastWriteTimeUtc(Physical(path)) : File.GetLastWriteTimeUtc(Physical(path));
            meta = new Meta { Created = time, Modified = time };
            State.Meta[path] = meta;
        }
        return meta;
    }

    public void Audit(string path, string operation, User user)
    {
        State.Audit.Add(new AuditEntry { Path = path, Operation = operation, Time = DateTime.UtcNow, Operator = user.UserId });
    }

    /// <summary>Moves every record of the subtree at from to the subtree at to.</summary>
    public void Rekey(string from, string to)
    {
        static void RekeyDictionary<T>(Dictionary<string, T> dictionary, string from, string to)
        {
            foreach (var key in dictionary.Keys.Where(key => IsWithin(key, from)).ToList())
            {
                var value = dictionary[key];
                dictionary.Remove(key);
                dictionary[to + key.Substring(from.Length)] = value;
            }
        }
        RekeyDictionary(State.Meta, from, to);
        RekeyDictionary(State.Locks, from, to);
        RekeyDictionary(State.Permissions, from, to);
        RekeyDictionary(State.Notifications, from, to);
        foreach (var entry in State.Audit.Where(entry => IsWithin(entry.Path, from)))
        {
            entry.Path = to + entry.Path.Substring(from.Length);
        }
    }

    /// <summary>Moves the item at path, with its metadata, into the trash.</summary>
    public TrashEntry MoveToTrash(string path)
    {
        var entry = new TrashEntry
        {
            Id = (State.NextId++).ToString(),
            Type = IsFolder(path) ? "folder" : "file",
            Path = path,
            DeletedTime = DateTime.UtcNow,
        };
        foreach (var key in State.Meta.Keys.Where(key => IsWithin(key, path)).ToList())
        {
            entry.Meta[key] = State.Meta[key];
            State.Meta.Remove(key);
        }
        foreach (var key in State.Locks.Keys.Where(key => IsWithin(key, path)).ToList())
        {
            State.Locks.Remove(key);
        }
        var trashFolder = Path.Combine(TrashPath, entry.Id);
        System.IO.Directory.CreateDirectory(trashFolder);
        MovePhysical(Physical(path), Path.Combine(trashFolder, Name(path)));
        State.Trash.Add(entry);
        return entry;
    }

    public void Purge(TrashEntry entry)
    {
        System.IO.Directory.Delete(Path.Combine(TrashPath, entry.Id), true);
        State.Trash.Remove(entry);
    }

    public void Restore(TrashEntry entry)
    {
        System.IO.Directory.CreateDirectory(Physical(Parent(entry.Path)!));
        MovePhysical(Path.Combine(TrashPath, entry.Id, Name(entry.Path)), Physical(entry.Path));
        System.IO.Directory.Delete(Path.Combine(TrashPath, entry.Id), true);
        foreach (var pair in entry.Meta)
        {
            State.Meta[pair.Key] = pair.Value;
        }
        State.Trash.Remove(entry);
    }

    public static void MovePhysical(string from, string to)
    {
        if (System.IO.Directory.Exists(from))
        {
            System.IO.Directory.Move(from, to);
        }
        else
        {
            File.Move(from, to);
        }
    }

    public static void CopyPhysical(string from, string to)
    {
        if (System.IO.Directory.Exists(from))
        {
            System.IO.Directory.CreateDirectory(to);
            foreach (var child in System.IO.Directory.EnumerateFileSystemEntries(from))
            {
                CopyPhysical(child, Path.Combine(to, Path.GetFileName(child)));
            }
        }
        else
        {
            File.Copy(from, to);
        }
    }

    public long UsedSize() => new DirectoryInfo(DocsPath).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
}
