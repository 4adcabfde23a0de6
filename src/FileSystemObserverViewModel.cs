/*
 * Backs the observer window: Items lists one row per entry in FileSystemObserver.Observers, oldest
 * start first, and Message shows progress text. The constructor builds the list once,
 * RefreshCommand rebuilds it, and ClearCommand deletes cache folders under the temporary
 * directory. Both commands do their work synchronously and return completed tasks, so
 * AsyncRelayCommand's overlap guard only spans that synchronous call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.VisualBasic.FileIO;
using NLog;

namespace home_file_manager
{
    /// <summary>
    /// Display row for one observer; every field is text except StartedAtUtc, which is kept for
    /// sorting.
    /// </summary>
    public class FileSystemObserverViewItem
    {
        public DateTime StartedAtUtc { get; set; }
        public string StartedAt { get; set; }
        public string ReadOnly { get; set; }
        public string Username { get; set; }
        public string FilePath { get; set; }
        public string TemporaryFilePath { get; set; }
        public string WebDAVLockState { get; set; }
        public string LastLockRefreshedAt { get; set; }
        public string ShareState { get; set; }
        public string LastProcessedAt { get; set; }
    }

    public class FileSystemObserverViewModel : INotifyPropertyChanged
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string Message
        {
            get { return _message; }
            set
            {
                // PropertyChanged is raised only when the text actually changes.
                if (_message != value)
                {
                    _message = value;
                    OnPropertyChanged(nameof(Message));
                }
            }
        }
        private string _message = string.Empty;

        public ObservableCollection<FileSystemObserverViewItem> Items { get; } =
            new ObservableCollection<FileSystemObserverViewItem>();

        public FileSystemObserverViewModel()
        {
            RefreshCommand = new AsyncRelayCommand<object?>(RefreshExecute);
            ClearCommand = new AsyncRelayCommand<object?>(ClearExecute);

            Update();
        }

        private void Update()
        {
            var items = new List<FileSystemObserverViewItem>();
            foreach (var observer in FileSystemObserver.Observers)
            {
                // Each observer receives a fresh row, and the row it returns is the one listed.
                items.Add(observer.Get(new FileSystemObserverViewItem()));
            }
            // Ascending by UTC start time, so the earliest-started observer comes first.
            items.Sort((a, b) => DateTime.Compare(a.StartedAtUtc, b.StartedAtUtc));
            _logger.ForDebugEvent().Message("{count}", items.Count).Log();

            // The collection is cleared and refilled rather than replaced, since the property has
            // no setter and bindings keep the same instance.
            Items.Clear();
            foreach (var item in items)
            {
                Items.Add(item);
            }
        }

        public AsyncRelayCommand<object?> RefreshCommand { get; }

        public Task RefreshExecute(object? parameters)
        {
            Update();
            return Task.CompletedTask;
        }

        public AsyncRelayCommand<object?> ClearCommand { get; }

        public Task ClearExecute(object? parameters)
        {
            // Caches live in a home-file-manager folder under the user's temp path, with a second
            // set in its inactive subfolder.
            var temp = Path.Combine(Path.GetTempPath(), "home-file-manager");
            var inactive = Path.Combine(temp, "inactive");
            try
            {
                // CreateDirectory also creates the parent folder, so both enumerations below find
                // their folders; if creation fails, GetDirectories throws and the outer catch logs
                // it without a final message.
                Directory.CreateDirectory(inactive);
            }
            catch
            {
            }

            // Both counts are kept; only the removed count is reported.
            int removedCount, failedCount;
            try
            {
                removedCount = 0;
                failedCount = 0;

                // 一時フォルダにあるキャッシュを削除します。
                {
                    var directory = new DirectoryInfo(temp);
                    foreach (var subdir in directory.GetDirectories())
                    {
                        // Only folders named like a GUID, 8-4-4-4-12 hex digits, are deleted; the
                        // inactive folder itself does not match, so it is skipped here and emptied
                        // by the second pass.
                        if (Regex.IsMatch(subdir.Name, @"^[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$"))
                        {
                            Message = "削除しています: " + subdir.FullName;
                            try
                            {
                                // Deletion bypasses the recycle bin and may show an error dialog;
                                // a folder that fails is logged and counted while the loop goes
                                // on.
                                FileSystem.DeleteDirectory(subdir.FullName, UIOption.OnlyErrorDialogs, RecycleOption.DeletePermanently);
                                removedCount++;
                            }
                            catch (Exception ex)
                            {
                                _logger.ForWarnEvent().Exception(ex).Log();
                                failedCount++;
                            }
                        }
                    }
                }

                // inactiveフォルダにあるキャッシュも削除します。
                {
                    var directory = new DirectoryInfo(inactive);
                    foreach (var subdir in directory.GetDirectories())
                    {
                        if (Regex.IsMatch(subdir.Name, @"^[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$"))
                        {
                            Message = "削除しています: " + subdir.FullName;
                            try
                            {
                                FileSystem.DeleteDirectory(subdir.FullName, UIOption.OnlyErrorDialogs, RecycleOption.DeletePermanently);
                                removedCount++;
                            }
                            catch (Exception ex)
                            {
                                _logger.ForWarnEvent().Exception(ex).Log();
                                failedCount++;
                            }
                        }
                    }
                }
                // Folders that failed to delete are not included in this number.
                Message = $"{removedCount}個のキャッシュを削除しました。";
            }
            catch (Exception ex)
            {
                // An exception outside the per-folder handlers, such as enumeration failing, ends
                // the clearing early and leaves Message at its last progress text.
                _logger.ForErrorEvent().Exception(ex).Log();
            }

            return Task.CompletedTask;
        }
    }
}
