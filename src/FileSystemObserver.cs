/*
 * Mirrors edits of one local temporary copy of a remote file back to its drive and manages a lock
 * token on that remote item. Each observer is persisted as a row in a SQLite table so it can be
 * restored after a restart. Watcher callbacks only queue FileSystemObserverEvent items; a
 * one-second DispatcherTimer drains the queue in Tick, uploads the file, and releases, refreshes
 * or retakes the lock. Tick then saves the row or, after an hour with nothing processed, calls
 * Finish. Live instances stay reachable through the static Observers list, and Finish deletes the
 * row and moves the temporary directory into an inactive folder.
 */
using Microsoft.Data.Sqlite;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace home_file_manager;

/// <summary>
/// One queued notification; Tick applies ShareStateEventArgs when it is set and treats any event
/// without it as a change to the file.
/// </summary>
public class FileSystemObserverEvent
{
    public string Name { get; set; } = string.Empty;

    public ShareStateEventArgs? ShareStateEventArgs { get; set; }
}

public class FileSystemObserver
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Tick calls Finish when a tick processes nothing and the last processed time is more than 60
    /// minutes old.
    /// </summary>
    private static TimeSpan FinishTimeout = TimeSpan.FromMinutes(60);
    /// <summary>
    /// The held lock is refreshed at the first tick more than 300 seconds after the last refresh.
    /// </summary>
    private static TimeSpan LockRefreshInterval = TimeSpan.FromSeconds(300);
    /// <summary>
    /// Filled by watcher callbacks and drained only in Tick; the concurrent queue lets the
    /// producers and Tick run on different threads.
    /// </summary>
    private readonly ConcurrentQueue<FileSystemObserverEvent> _events = new();
    /// <summary>
    /// The directory that is watched for changes, and the UNIQUE key of the stored row; Finish
    /// moves this directory away.
    /// </summary>
    private readonly string _parentPath;
    private readonly string _targetPath;
    /// <summary>
    /// Null for a restored observer until Tick rebuilds it from _itemUsername and _itemPath once
    /// the drive is found.
    /// </summary>
    private FileSystemItem? _item;
    private readonly string _itemUsername;
    private readonly string _itemPath;
    /// <summary>
    /// Null whenever no lock is held; it is stored as an empty string, which the restore
    /// constructor turns back into null.
    /// </summary>
    private string? _token;
    private ShareStateEnum _shareState;
    /// <summary>
    /// Time of the latest NotShared share state; Tick unlocks once the state is something else and
    /// this time is over 30 seconds old.
    /// </summary>
    private DateTime _notSharedDetectedAtUtc;
    private DateTime _lastLockRefreshedAtUtc;
    private DateTime _lastProcessedAtUtc;
    private readonly DateTime _startedAtUtc;
    /// <summary>
    /// 1 when the constructor made the local file read-only because no token was given, otherwise
    /// 0; kept as an integer to match the read_only column.
    /// </summary>
    private readonly int _readOnly;
    private FileSystemWatcher _watcher = null!;
    private ShareStateWatcher _shareStateWatcher = null!;
    private SemaphoreSlim _timerSemaphore = null!;
    private DispatcherTimer _timer = null!;
    /// <summary>
    /// Set only by the restore constructor and cleared by the single re-lock attempt in Tick, so
    /// that attempt happens at most once.
    /// </summary>
    private bool _immediatelyAfterBoot;
    /// <summary>
    /// Registered by Initialize and removed by Finish; this reference also keeps alive an observer
    /// that Load creates without storing it.
    /// </summary>
    public static List<FileSystemObserver> Observers = new();

    /// <summary>
    /// Fills a view row with times in local time, formatted as yyyy/MM/dd HH:mm:ss. Username and
    /// path fall back to the stored strings while _item is unresolved, and an empty string marks no
    /// read-only flag or no lock.
    /// </summary>
    public FileSystemObserverViewItem Get(FileSystemObserverViewItem item)
    {
        var format = "yyyy/MM/dd HH:mm:ss";
        item.StartedAtUtc = this._startedAtUtc;
        item.StartedAt = this._startedAtUtc.ToLocalTime().ToString(format);
        item.ReadOnly = this._readOnly == 0 ? "" : "読取専用";
        item.Username = this._item?.Service.Client.Username ?? this._itemUsername;
        item.FilePath = this._item?.Path ?? this._itemPath;
        item.TemporaryFilePath = this._targetPath;
        item.WebDAVLockState = this._token == null ? "" : "ロック中";
        item.LastLockRefreshedAt = this._lastLockRefreshedAtUtc.ToLocalTime().ToString(format);
        switch (this._shareState)
        {
            case ShareStateEnum.Unknown:
                item.ShareState = "不明";
                break;
            case ShareStateEnum.Shared:
                item.ShareState = "共有";
                break;
            case ShareStateEnum.NotShared:
                item.ShareState = "排他";
                break;
        }
        item.LastProcessedAt = this._lastProcessedAtUtc.ToLocalTime().ToString(format);
        return item;
    }

    /// <summary>
    /// Starts all event sources and registers the observer. The share-state watcher is created only
    /// when a token is held, so an observer without a lock never gets share-state events and its
    /// state stays Unknown.
    /// </summary>
    private void Initialize()
    {
        // Only the parent directory is watched; the handlers keep just the events whose full path
        // equals _targetPath.
        this._watcher = new FileSystemWatcher
        {
            Path = this._parentPath,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
            IncludeSubdirectories = false,
        };
        this._watcher.Changed += this.OnChanged;
        this._watcher.Created += this.OnCreated;
        this._watcher.Deleted += this.OnDeleted;
        this._watcher.Renamed += this.OnRenamed;
        this._watcher.Deleted += this.OnDeleted;
        this._watcher.EnableRaisingEvents = true;
        if (this._token != null)
        {
            this._shareStateWatcher = new ShareStateWatcher(this._targetPath);
            this._shareStateWatcher.Detected += this.OnDetected;
            this._shareStateWatcher.Removed += this.OnRemoved;
            App.Model.ShareStateWatcherService.Add(this._shareStateWatcher);
        }
        // One slot: a tick that is still awaiting upload or lock calls makes later ticks return at
        // once instead of overlapping.
        this._timerSemaphore = new SemaphoreSlim(1, 1);
        this._timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(1000),
        };
        this._timer.Tick += this.Tick;
        this._timer.Start();

        FileSystemObserver.Observers.Add(this);
    }

    /// <summary>
    /// Starts observing a newly opened temporary file. Without a token, the local file is made
    /// read-only and _readOnly is set to 1. All four timestamps start at the same instant, so the
    /// idle and refresh intervals count from now. Save writes the row before the first tick.
    /// </summary>
    public FileSystemObserver(string parentPath, string targetPath, FileSystemItem? item, string? token)
    {
        this._parentPath = parentPath;
        this._targetPath = targetPath;
        this._item = item;
        this._token = token;
        if (this._token == null)
        {
            var attributes = File.GetAttributes(this._targetPath);
            File.SetAttributes(this._targetPath, attributes | FileAttributes.ReadOnly);
            this._readOnly = 1;
        }
        this._notSharedDetectedAtUtc = this._lastLockRefreshedAtUtc = this._lastProcessedAtUtc = this._startedAtUtc = DateTime.UtcNow;
        this.Initialize();
        this.Save();
    }

    /// <summary>
    /// Restores an observer from a stored row; _item stays null until Tick can resolve the drive.
    /// </summary>
    private FileSystemObserver(string parentPath, string targetPath, string itemUsername, string itemPath, string? token, DateTime lastLockRefreshAtUtc, DateTime lastProcessedAtUtc, DateTime startedAtUtc, int readOnly)
    {
        this._parentPath = parentPath;
        this._targetPath = targetPath;
        this._itemUsername = itemUsername;
        this._itemPath = itemPath;
        this._token = token;
        this._lastLockRefreshedAtUtc = lastLockRefreshAtUtc;
        this._lastProcessedAtUtc = lastProcessedAtUtc;
        this._startedAtUtc = startedAtUtc;
        this._readOnly = readOnly;
        // A stored empty lock_token means no lock; it must be cleared before Initialize so that no
        // share-state watcher starts for it.
        if (this._token != null && this._token.Length == 0)
        {
            this._token = null;
        }
        // NOTE: めったにありえないが、リトライし続けて失敗した場合の不具合をごまかすための苦肉の策
        this._notSharedDetectedAtUtc = DateTime.UtcNow;
        // NOTE: めったにありえないが、リトライし続けて失敗した前回起動時の挙動をごまかすための苦肉の策
        this._immediatelyAfterBoot = true;
        this.Initialize();
        try
        {
            // A file written after the last processed time was edited while nothing was watching
            // it; queuing Load makes the first tick upload it. Errors reading the time are only
            // logged.
            var lastWriteTimeUtc = File.GetLastWriteTimeUtc(this._targetPath);
            FileSystemObserver._logger.ForDebugEvent()
                .Message("{t1} {t2}", lastWriteTimeUtc, this._lastProcessedAtUtc)
                .Log();
            if (lastWriteTimeUtc > this._lastProcessedAtUtc)
            {
                this.Enqueue("Load");
            }
        }
        catch (Exception ex)
        {
            FileSystemObserver._logger.ForWarnEvent()
                .Exception(ex)
                .Log();
        }
    }

    private static string GetDataSource()
    {
        // The database lives in the application data folder and holds the rows of all observers.
        return Path.Combine(AssemblyUtil.GetAppDataFolderPath(), "observers.db");
    }

    /// <summary>
    /// parent_path is UNIQUE because Save's upsert uses it as its conflict target; times are stored
    /// as text through SqliteUtil.
    /// </summary>
    private static void CreateTableIfNotExists(SqliteConnection connection)
    {
        SqliteUtil.ExecuteNonQuery(connection, @"
                CREATE TABLE IF NOT EXISTS observers(
                    id INTEGER PRIMARY KEY,
                    parent_path TEXT NOT NULL UNIQUE,
                    target_path TEXT NOT NULL,
                    item_username TEXT NOT NULL,
                    item_path TEXT NOT NULL,
                    lock_token TEXT NOT NULL,
                    last_lock_refreshed_at TEXT NOT NULL,
                    last_processed_at TEXT NOT NULL,
                    started_at TEXT NOT NULL,
                    read_only INTEGER NOT NULL
                );
            ");
    }

    /// <summary>
    /// Recreates an observer for each stored row at startup; failures of the database itself are
    /// logged and rethrown to the caller.
    /// </summary>
    public static async Task Load()
    {
        try
        {
            using var connection = SqliteUtil.OpenConnection(FileSystemObserver.GetDataSource(), 5);
            using (var transaction = new SqliteImmediateTransaction(connection))
            {
                // The table is created, in its own committed transaction, before the SELECT, so a
                // first run reads an empty table instead of failing.
                CreateTableIfNotExists(connection);
                transaction.Commit();
            }
            using var command = connection.CreateCommand();
            command.CommandText = @"
                            SELECT
                                parent_path,
                                target_path,
                                item_username,
                                item_path,
                                lock_token,
                                last_lock_refreshed_at,
                                last_processed_at,
                                started_at,
                                read_only
                            FROM observers
                        ";
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var parentPath = reader.GetString(0);
                var targetPath = reader.GetString(1);
                var itemUsername = reader.GetString(2);
                var itemPath = reader.GetString(3);
                var token = reader.GetString(4);
                var lastLockRefreshAtUtc = SqliteUtil.DateTimeFromText(reader.GetString(5));
                var lastProcessedAtUtc = SqliteUtil.DateTimeFromText(reader.GetString(6));
                var startedAtUtc = SqliteUtil.DateTimeFromText(reader.GetString(7));
                var readOnly = reader.GetInt32(8);
                FileSystemObserver._logger.ForDebugEvent()
                    .Message("{parentPath} {targetPath} {itemUsername} {itemPath} {token} {readOnly}", parentPath, targetPath, itemUsername, itemPath, token, readOnly)
                    .Log();
                // The instance is not kept here; Initialize registers it in Observers and the
                // timer holds it. A row that can't be restored, e.g. its temporary directory is
                // gone, is logged and the others are still restored.
                try
                {
                    new FileSystemObserver(parentPath, targetPath, itemUsername, itemPath, token, lastLockRefreshAtUtc, lastProcessedAtUtc, startedAtUtc, readOnly);
                }
                catch (Exception ex)
                {
                    FileSystemObserver._logger.ForWarnEvent()
                        .Exception(ex)
                        .Log();
                }
            }
        }
        catch (Exception ex)
        {
            FileSystemObserver._logger.ForErrorEvent()
                .Exception(ex)
                .Log();
            throw;
        }
    }

    /// <summary>
    /// Runs every second on the dispatcher. The first block resolves _item and must release the
    /// semaphore itself on each early return, because only the second block has a finally. The
    /// second block applies queued events, uploads, handles the lock, and then saves or finishes.
    /// Any failure there is logged and shown in a dialog, and the next tick carries on.
    /// </summary>
    private async void Tick(object? sender, EventArgs e)
    {
        // WaitAsync(0) does not wait: if the previous tick still holds the slot, this tick is
        // skipped.
        if (!await this._timerSemaphore.WaitAsync(0))
        {
            return;
        }
        try
        {
            if (this._item == null)
            {
                var drive = App.Model.FindDrive("cloud", this._itemUsername);
                // If no drive matches yet, the tick ends here and the next one tries again.
                if (drive == null)
                {
                    this._timerSemaphore.Release();
                    return;
                }
                // Takes the last path segment as the name, e.g. "/docs/a.txt" or "/docs/a.txt/"
                // gives "a.txt"; a path without a slash is used whole.
                var match = Regex.Match(this._itemPath, @"/+([^/]+)/*$");
                this._item = new FileSystemItem(drive, "file", this._itemPath, match.Success ? match.Groups[1].Value : this._itemPath);
                if (this._item == null)
                {
                    this._timerSemaphore.Release();
                    return;
                }
                FileSystemObserver._logger.ForDebugEvent()
                    .Message("{path} {name}", this._item.Path, this._item.Name)
                    .Log();
            }
        }
        catch (Exception ex)
        {
            FileSystemObserver._logger.ForWarnEvent()
                .Exception(ex)
                .Log();
            // The slot is released before returning, so the next tick tries again.
            this._timerSemaphore.Release();
            return;
        }
        try
        {
            // Snapshot used at the end: a changed _lastProcessedAtUtc means this tick did work
            // that must be saved.
            var lastProcessedAtUtc = this._lastProcessedAtUtc;
            var events = new List<FileSystemObserverEvent>();
            // Drains everything queued so far, so several file events within one tick produce a
            // single upload.
            while (this._events.TryDequeue(out var item))
            {
                events.Add(item);
            }
            var fileChanged = false;
            foreach (var observerEvent in events)
            {
                // Share-state events replace the current state in queue order; a NotShared event
                // also records its detection time.
                if (observerEvent.ShareStateEventArgs is { } shareStateEventArgs)
                {
                    if (shareStateEventArgs.NewState == ShareStateEnum.NotShared)
                    {
                        this._notSharedDetectedAtUtc = shareStateEventArgs.DetectedAtUtc;
                    }
                    this._shareState = shareStateEventArgs.NewState;
                }
                else
                {
                    fileChanged = true;
                }
            }
            if (fileChanged)
            {
                await this._item.Service.SaveItem(this._item, this._targetPath);
                this._lastProcessedAtUtc = DateTime.UtcNow;
            }
            // If no refresh has succeeded within Client.DefaultLockTimeout seconds, the token is
            // dropped without calling Unlock.
            if (DateTime.UtcNow - this._lastLockRefreshedAtUtc > TimeSpan.FromSeconds(Client.DefaultLockTimeout))
            {
                this._token = null;
            }
            if (this._token != null)
            {
                // Releases the lock once the state is not NotShared and the last NotShared
                // detection is over 30 seconds old. For example, a new observer whose state stays
                // Unknown unlocks at the first tick after 30 seconds. The token is cleared before
                // awaiting Unlock, so a failing call still leaves the observer unlocked.
                if (this._shareState != ShareStateEnum.NotShared && DateTime.UtcNow - this._notSharedDetectedAtUtc > TimeSpan.FromSeconds(30))
                {
                    // NOTE: ロック解除（他端末でファイルが開かれたなどのタイミング）
                    var oldToken = this._token;
                    this._token = null;
                    await this._item.Service.Client.Unlock(this._item.Path, oldToken);
                    this._lastProcessedAtUtc = DateTime.UtcNow;
                }
                else
                {
                    if (DateTime.UtcNow - this._lastLockRefreshedAtUtc > FileSystemObserver.LockRefreshInterval)
                    {
                        // A failed refresh drops the token and rethrows, so the error dialog below
                        // reports it.
                        try
                        {
                            this._token = await this._item.Service.Client.RefreshLock(this._item.Path, this._token);
                            // A refresh also counts as processing, so while the lock is refreshed
                            // every 300 seconds the 60-minute finish is not reached.
                            this._lastProcessedAtUtc = this._lastLockRefreshedAtUtc = DateTime.UtcNow;
                        }
                        catch
                        {
                            this._token = null;
                            throw;
                        }
                    }
                }
            }
            else
            {
                // NOTE: 前回起動時にリトライ続けたまま失敗したケースのごまかし
                if (this._shareState == ShareStateEnum.NotShared && this._immediatelyAfterBoot && DateTime.UtcNow - this._lastLockRefreshedAtUtc > TimeSpan.FromSeconds(Client.DefaultLockTimeout + 600))
                {
                    // Only a restored observer whose file is NotShared, with the last refresh
                    // older than DefaultLockTimeout plus 600 seconds, takes a new lock here.
                    // Clearing the flag first makes this a single attempt even if Lock throws.
                    this._immediatelyAfterBoot = false;
                    this._token = await this._item.Service.Client.Lock(this._item.Path);
                    this._lastProcessedAtUtc = this._lastLockRefreshedAtUtc = DateTime.UtcNow;
                }
            }
            // Saves when anything was processed; otherwise finishes after FinishTimeout. For
            // example, a last upload at 10:00 with no change since ends the observer at the first
            // tick after 11:00.
            if (this._lastProcessedAtUtc != lastProcessedAtUtc)
            {
                this.Save();
            }
            else
            {
                if (DateTime.UtcNow - this._lastProcessedAtUtc > FinishTimeout)
                {
                    this.Finish();
                }
            }
        }
        catch (Exception ex)
        {
            FileSystemObserver._logger.ForErrorEvent()
                .Exception(ex)
                .Log();
            // The dialog names the remote item, the error and the local temporary path, so the
            // user can find the local copy.
            var sb = new StringBuilder();
            sb.Append("対象:\n");
            sb.Append((this._item?.Path ?? this._itemPath) + "\n\n");
            sb.Append("エラー内容:\n");
            sb.Append(ex.Message + "\n");
            sb.Append("ローカル一時ファイルパス:\n");
            sb.Append(this._targetPath + "\n");
            await DialogUtil.ShowMessageBox("ファイル更新エラー", "編集内容のクラウドへの反映中にエラーが発生しました。", sb.ToString(), true);
        }
        finally
        {
            // Releases the slot on both the success path and the error path of the second block.
            this._timerSemaphore.Release();
        }
    }

    /// <summary>
    /// Upserts this observer's row, keyed by parent_path, inside an immediate transaction. A null
    /// token is written as an empty string, and the stored username and path are used while _item
    /// is unresolved.
    /// </summary>
    private void Save()
    {
        FileSystemObserver._logger.ForDebugEvent()
            .Message("{targetPath}", this._targetPath)
            .Log();
        using var connection = SqliteUtil.OpenConnection(FileSystemObserver.GetDataSource(), 5);
        using (var transaction = new SqliteImmediateTransaction(connection))
        {
            FileSystemObserver.CreateTableIfNotExists(connection);
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
                            INSERT INTO observers(
                                parent_path,
                                target_path,
                                item_username,
                                item_path,
                                lock_token,
                                last_lock_refreshed_at,
                                last_processed_at,
                                started_at,
                                read_only)
                            VALUES (
                                $parent_path,
                                $target_path,
                                $item_username,
                                $item_path,
                                $lock_token,
                                $last_lock_refreshed_at,
                                $last_processed_at,
                                $started_at,
                                $read_only)
                            ON CONFLICT (parent_path) DO UPDATE SET
                                parent_path = excluded.parent_path,
                                target_path = excluded.target_path,
                                item_username = excluded.item_username,
                                item_path = excluded.item_path,
                                lock_token = excluded.lock_token,
                                last_lock_refreshed_at = excluded.last_lock_refreshed_at,
                                last_processed_at = excluded.last_processed_at,
                                started_at = excluded.started_at,
                                read_only = excluded.read_only;
                        ";
                command.Parameters.AddWithValue("$parent_path", this._parentPath);
                command.Parameters.AddWithValue("$target_path", this._targetPath);
                command.Parameters.AddWithValue("$item_username", this._item?.Service.Client.Username ?? this._itemUsername);
                command.Parameters.AddWithValue("$item_path", this._item?.Path ?? this._itemPath);
                command.Parameters.AddWithValue("$lock_token", this._token ?? "");
                command.Parameters.AddWithValue("$last_lock_refreshed_at", SqliteUtil.DateTimeToText(this._lastLockRefreshedAtUtc));
                command.Parameters.AddWithValue("$last_processed_at", SqliteUtil.DateTimeToText(this._lastProcessedAtUtc));
                command.Parameters.AddWithValue("$started_at", SqliteUtil.DateTimeToText(this._startedAtUtc));
                command.Parameters.AddWithValue("$read_only", this._readOnly);
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// Ends observation. It unregisters the observer, stops and detaches the file watcher, the
    /// timer and the share-state watcher, and deletes the row. It then moves the temporary
    /// directory into an inactive folder under the system temp path.
    /// </summary>
    private void Finish()
    {
        FileSystemObserver._logger.ForDebugEvent()
            .Message("{targetPath}", this._targetPath)
            .Log();
        FileSystemObserver.Observers.Remove(this);
        this._watcher.EnableRaisingEvents = false;
        this._watcher.Changed -= this.OnChanged;
        this._watcher.Created -= this.OnCreated;
        this._watcher.Deleted -= this.OnDeleted;
        this._watcher.Renamed -= this.OnRenamed;
        this._watcher.Deleted -= this.OnDeleted;
        this._watcher.Dispose();
        this._timer.Tick -= this.Tick;
        this._timer.Stop();
        // The share-state watcher exists only for observers that had a token when Initialize ran.
        if (this._shareStateWatcher != null)
        {
            App.Model.ShareStateWatcherService.Remove(this._shareStateWatcher);
        }
        using (var connection = SqliteUtil.OpenConnection(FileSystemObserver.GetDataSource(), 5))
        {
            using (var transaction = new SqliteImmediateTransaction(connection))
            {
                FileSystemObserver.CreateTableIfNotExists(connection);
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = @"DELETE FROM observers WHERE parent_path = $parent_path";
                    command.Parameters.AddWithValue("$parent_path", this._parentPath);
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }
        var inactiveDirPath = Path.Combine(Path.GetTempPath(), "home-file-manager", "inactive");
        try
        {
            // A failure to create the folder is ignored; the move below then fails and is logged.
            Directory.CreateDirectory(inactiveDirPath);
        }
        catch
        {
        }
        try
        {
            // Names the moved directory after a trailing run of hex digits and hyphens, e.g.
            // "...\ab12-cd34\" gives "ab12-cd34"; otherwise the last path component is used.
            var match = Regex.Match(this._parentPath, @"\\([0-9A-Fa-f\-]+)\\*$");
            var dirName = match.Success ? match.Groups[1].Value : Path.GetFileName(this._parentPath);
            Directory.Move(this._parentPath, Path.Combine(inactiveDirPath, dirName));
        }
        catch (Exception ex)
        {
            FileSystemObserver._logger.ForWarnEvent()
                .Exception(ex)
                .Log();
        }
    }

    /// <summary>
    /// Queues a file event; Tick cares only that such an event exists, not about its name.
    /// </summary>
    private void Enqueue(string name)
    {
        var item = new FileSystemObserverEvent
        {
            Name = name,
        };
        this._events.Enqueue(item);
    }

    /// <summary>
    /// Queues a share-state event together with its arguments for Tick to apply.
    /// </summary>
    private void Enqueue(string name, ShareStateEventArgs e)
    {
        var item = new FileSystemObserverEvent
        {
            Name = name,
            ShareStateEventArgs = e,
        };
        this._events.Enqueue(item);
    }

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        FileSystemObserver._logger.ForDebugEvent()
            .Message("{changeType} {fullPath}", e.ChangeType, e.FullPath)
            .Log();
        // An exact, case-sensitive string comparison with the watched file's full path; events for
        // other files are only logged.
        if (this._targetPath == e.FullPath)
        {
            this.Enqueue(nameof(this.OnChanged));
        }
    }

    private void OnCreated(object sender, FileSystemEventArgs e)
    {
        FileSystemObserver._logger.ForDebugEvent()
            .Message("{changeType} {fullPath}", e.ChangeType, e.FullPath)
            .Log();
        if (this._targetPath == e.FullPath)
        {
            this.Enqueue(nameof(this.OnCreated));
        }
    }

    /// <summary>
    /// Deletions are logged but queue nothing, so removing the file does not trigger an upload.
    /// </summary>
    private void OnDeleted(object sender, FileSystemEventArgs e)
    {
        FileSystemObserver._logger.ForDebugEvent()
            .Message("{changeType} {fullPath}", e.ChangeType, e.FullPath)
            .Log();
    }

    private void OnRenamed(object sender, RenamedEventArgs e)
    {
        FileSystemObserver._logger.ForDebugEvent()
            .Message("{oldFullPath} {fullPath}", e.OldFullPath, e.FullPath)
            .Log();
        // Only renames onto the watched file are queued, as an editor saving through a temporary
        // file does.
        if (this._targetPath == e.FullPath)
        {
            this.Enqueue(nameof(this.OnRenamed));
        }
    }

    private void OnError(object sender, ErrorEventArgs e)
    {
        FileSystemObserver._logger.ForWarnEvent()
            .Exception(e.GetException())
            .Log();
    }

    /// <summary>
    /// Forwards a detected share state to Tick through the queue instead of changing state here,
    /// which keeps state changes on the timer's thread.
    /// </summary>
    private void OnDetected(object sender, ShareStateEventArgs e)
    {
        FileSystemObserver._logger.ForDebugEvent()
            .Message("{oldState} {newState} {path}", e.OldState, e.NewState, this._targetPath)
            .Log();
        this.Enqueue(nameof(this.OnDetected), e);
    }

    /// <summary>
    /// A removal is queued the same way; Tick applies its NewState just like a detection.
    /// </summary>
    private void OnRemoved(object sender, ShareStateEventArgs e)
    {
        FileSystemObserver._logger.ForDebugEvent()
            .Message("{oldState} {newState} {path}", e.OldState, e.NewState, this._targetPath)
            .Log();
        this.Enqueue(nameof(this.OnRemoved), e);
    }
}
