/*
 * Polls registered file paths in the background to see whether each file can be opened
 * exclusively, and raises per-watcher events when that state changes or the watch expires. A
 * one-second timer queues up to 100 due paths; one background thread drains the queue, probes each
 * file with short retries, updates the watcher, then either reschedules it or drops it. Each
 * watcher's Pending flag keeps its path from being queued again before it has been processed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using NLog;

namespace home_file_manager
{
    /// <summary>
    /// 共有状態の変化イベントの引数クラス。
    /// </summary>
    public class ShareStateEventArgs : EventArgs
    {
        public ShareStateEnum OldState { get; }
        public ShareStateEnum NewState { get; }
        public DateTime DetectedAtUtc { get; }

        public ShareStateEventArgs(DateTime detectedAtUtc, ShareStateEnum oldState, ShareStateEnum newState)
        {
            DetectedAtUtc = detectedAtUtc;
            OldState = oldState;
            NewState = newState;
        }
    }

    /// <summary>
    /// 指定されたパスの共有状態を監視するクラス。
    /// </summary>
    public class ShareStateWatcher
    {
        public string Path { get; }
        public DateTime CheckedAtUtc { get; set; }
        public DateTime NextCheckUtc { get; set; }
        public DateTime DetectedAtUtc { get; set; }
        public ShareStateEnum State { get; set; }
        /// <summary>
        /// 0 or 1; the service sets it when the path is queued and clears it after a check that
        /// keeps the watcher.
        /// </summary>
        public int Pending = 0;

        public ShareStateWatcher(string path)
        {
            var now = DateTime.UtcNow;
            Path = path;
            CheckedAtUtc = now;
            NextCheckUtc = now;
            DetectedAtUtc = now;
            State = ShareStateEnum.Unknown;
            Pending = 0;
        }

        /// <summary>
        /// 共有状態の変化が検出されたときに発生するイベントハンドラ。
        /// 状態が変化すると同時に呼ばれます。
        /// </summary>
        public event ShareStateEventHandler? Detected;

        /// <summary>
        /// 監視が終了するときに発生するイベントハンドラ。
        /// 共有状態が変わらないまま一定時間が経過すると呼ばれます。
        /// </summary>
        public event ShareStateEventHandler? Removed;

        /// <summary>
        /// Raised on the service's worker thread, so subscribers run there.
        /// </summary>
        public void OnDetected(object sender, ShareStateEventArgs e)
        {
            Detected!.Invoke(sender, e);
        }

        /// <summary>
        /// Raised on the worker thread just before the service drops the watcher from its
        /// dictionary.
        /// </summary>
        public void OnRemoved(object sender, ShareStateEventArgs e)
        {
            Removed!.Invoke(sender, e);
        }
    }

    /// <summary>
    /// 指定されたパスの共有状態を監視するサービスクラス。
    /// </summary>
    public class ShareStateWatcherService : IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private static TimeSpan RemoveTimeout = TimeSpan.FromSeconds(30);  // 状態が変わらないまま経過すると削除判定になる
        /// <summary>
        /// Delay between Add and the first check; since Tick runs once a second, the first check
        /// comes about 5 to 6 seconds after Add.
        /// </summary>
        private static TimeSpan CheckIntervalFirst = TimeSpan.FromSeconds(5);
        private static TimeSpan CheckInterval = TimeSpan.FromSeconds(10);  // とりあえず10秒毎に状態を確認する
        private static readonly int CheckQuota = 100;  // とりあえず1秒あたり、最大100件程度の確認を行う

        private readonly CancellationTokenSource _cts;
        private readonly BlockingCollection<string> _jobs;
        private readonly ConcurrentDictionary<string, ShareStateWatcher> _watchers;
        private readonly Thread _thread;
        private readonly Timer _timer;  // 定期的に監視対象のパスをジョブの入力キューに追加する

        public ShareStateWatcherService()
        {
            _cts = new CancellationTokenSource();
            _jobs = new BlockingCollection<string>(new ConcurrentQueue<string>());
            // Keys compare case-insensitively, so paths differing only in letter case share one
            // watcher.
            _watchers = new ConcurrentDictionary<string, ShareStateWatcher>(StringComparer.OrdinalIgnoreCase);
            _thread = new Thread(Worker)
            {
                IsBackground = true,
                Name = "Worker",
            };
            _thread.Start();
            _timer = new Timer((object _) =>
            {
                Tick();
            }, null, 1000, 1000);
        }

        public void Add(ShareStateWatcher watcher)
        {
            // If a watcher for the path already exists, TryAdd keeps the old one and this one is
            // not registered, although its NextCheckUtc has still been changed.
            watcher.NextCheckUtc = DateTime.UtcNow + CheckIntervalFirst;
            _watchers.TryAdd(watcher.Path, watcher);
        }

        public void Remove(ShareStateWatcher watcher)
        {
            _watchers.TryRemove(watcher.Path, out var _);
        }

        public void Dispose()
        {
            // The timer is stopped first, and a running tick waited for, so nothing is queued after
            // CompleteAdding, which would throw; Join waits at most 1 s.
            using (var timerDisposed = new ManualResetEvent(false))
            {
                if (_timer.Dispose(timerDisposed))
                {
                    timerDisposed.WaitOne();
                }
            }
            _cts.Cancel();
            _jobs.CompleteAdding();
            try
            {
                _thread.Join(1000);
            }
            catch
            {
            }
            _cts.Dispose();
        }

        private void Enqueue(string path)
        {
            // Exchange sets Pending and returns its previous value; only the call that moves it
            // from 0 to 1 queues the path, so a path waits in the queue at most once until the
            // worker clears the flag.
            if (_watchers.TryGetValue(path, out var watcher) &&
                (Interlocked.Exchange(ref watcher.Pending, 1) == 0))
            {
                _jobs.Add(path);
            }

        }

        private void Tick()
        {
            var now = DateTime.UtcNow;
            // At most 100 due watchers are passed to Enqueue per tick; due watchers that are
            // already pending still count toward this cap, because their NextCheckUtc only moves
            // after their check.
            foreach (var pair in _watchers
                .Where((item) => item.Value.NextCheckUtc < now)
                .Take(CheckQuota))
            {
                Enqueue(pair.Key);
            }
        }

        private void Worker()
        {
            try
            {
                var token = _cts.Token;
                foreach (var path in _jobs.GetConsumingEnumerable(token))
                {
                    // このブロックで例外が発生すると、WorkerスレッドがExceptionを出力して終了する可能性がある
                    try
                    {
                        var newState = Check(path);
                        if (_watchers.TryGetValue(path, out var watcher))
                        {
                            var now = DateTime.UtcNow;
                            watcher.CheckedAtUtc = now;
                            var oldState = watcher.State;
                            // Unknown never overwrites the stored state, so a missing file or a
                            // failed probe keeps the last known state and raises nothing.
                            if ((newState != ShareStateEnum.Unknown) && (newState != oldState))
                            {
                                watcher.DetectedAtUtc = now;
                                watcher.State = newState;
                                watcher.OnDetected(this, new ShareStateEventArgs(now, oldState, newState));
                            }

                            // Example: a watcher that stays Shared is detected at its first check
                            // near 5 s and rechecked about every 10 s, so the check near 35 s
                            // finds more than 30 s since detection and removes it. NotShared is
                            // never removed here, and a watcher that only ever gets Unknown is
                            // removed once 30 s have passed since its construction.
                            if ((newState != ShareStateEnum.NotShared) &&
                                (newState == oldState) &&
                                (now - watcher.DetectedAtUtc > RemoveTimeout))
                            {
                                watcher.OnRemoved(this, new ShareStateEventArgs(now, oldState, newState));
                                _watchers.TryRemove(path, out var _);
                            }
                            else
                            {
                                watcher.NextCheckUtc = now + CheckInterval;
                                // Pending is cleared only after NextCheckUtc has moved forward, so
                                // the next Tick sees the new due time before the path can be
                                // queued again.
                                Volatile.Write(ref watcher.Pending, 0);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.ForWarnEvent().Exception(ex).Log();
                    }
                }
            }
            catch (OperationCanceledException ex)
            {
                _logger.ForDebugEvent().Exception(ex).Log();
            }
        }

        /// <summary>
        /// Opens the file with no sharing allowed: success, meaning no other handle had it open,
        /// gives Shared; a sharing violation or denied access gives NotShared; a missing file gives
        /// Unknown; other I/O errors go up to Check.
        /// </summary>
        private ShareStateEnum CheckImpl(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return ShareStateEnum.Unknown;
                }
                using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None, 1, FileOptions.RandomAccess);
                return ShareStateEnum.Shared;
            }
            catch (IOException ex)
            {
                if ((ex.HResult & 0xFFFF) == 0x0020)
                {
                    // https://learn.microsoft.com/en-us/windows/win32/debug/system-error-codes
                    // ERROR_SHARING_VIOLATION (32)
                    // The process cannot access the file because it is being used by another process.
                    return ShareStateEnum.NotShared;
                }
                throw;
            }
            catch (UnauthorizedAccessException)
            {
                return ShareStateEnum.NotShared;
            }
        }

        /// <summary>
        /// Makes up to four attempts, sleeping 0, 10, 20 and 40 ms before them (70 ms in all). The
        /// first probe that succeeds returns directly; if all four fail, the last failure decides
        /// the result: NotShared after an I/O error, Unknown after any other exception.
        /// </summary>
        private ShareStateEnum Check(string path)
        {
            var state = ShareStateEnum.Unknown;
            var interval = 0;
            for (var count = 0; count < 4; count++)
            {
                if (interval == 0)
                {
                    interval = 10;
                }
                else
                {
                    Thread.Sleep(interval);
                    interval = interval * 2;
                }

                try
                {
                    return CheckImpl(path);
                }
                catch (IOException ex)
                {
                    _logger.ForWarnEvent().Exception(ex).Log();
                    state = ShareStateEnum.NotShared;  // ロックされていないかもしれない
                    // 次の試行
                }
                catch (Exception ex)
                {
                    _logger.ForWarnEvent().Exception(ex).Log();
                    state = ShareStateEnum.Unknown;  // 何かうまく取得できませんでした
                    // 次の試行
                }
            }
            return state;
        }
    }
}
