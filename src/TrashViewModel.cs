/*
 * Backs the trash window. It pages through a drive's trash 50 entries at a time using
 * Drive.Service.Client, fills TrashItems from each JSON response, and exposes relay commands for
 * paging, restoring, permanently deleting and emptying. Each command that changes the server first
 * clears TrashItems, then runs its API calls one after another while reporting progress in Status,
 * and finally reloads the current page through Update. The selection is not stored here; it is
 * read back from OwnerWindow's ListView, so OwnerWindow must be set before restore or delete can
 * act. Delete and empty are allowed only when the client's user type is administrator.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Management;
using System.Text;
using System.Threading.Tasks;
using NLog;

namespace home_file_manager
{
    public class TrashViewModel : INotifyPropertyChanged, IIntRange
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Page size used both for the request offset in Update and for the page count in
        /// IntRangeMax.
        /// </summary>
        private static readonly int _ItemsPerPage = 50;

        private string _title = string.Empty;
        private FileSystemDrive _drive;
        /// <summary>
        /// Total entry count last reported by the server. Only a successful Update writes it, so
        /// the page bounds reflect the last fetch.
        /// </summary>
        private int _totalResults;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public TrashWindow OwnerWindow { get; set; }

        public FileSystemDrive Drive
        {
            get => _drive;
            // A new drive also rebuilds Title from the drive's name, so a null value fails on that
            // read after the field has been stored.
            set
            {
                if (_drive != value)
                {
                    _drive = value;
                    OnPropertyChanged("Drive");
                    Title = string.Format(Properties.Resources.TrashWindowTitle1, Drive.Name);
                }
            }
        }

        /// <summary>
        /// Returns the names of WPF Visibility values. DeleteCanExecute and EmptyCanExecute compare
        /// against "Visible", so this string also serves as the administrator check. A missing
        /// drive, service or client gives "Collapsed".
        /// </summary>
        public string AdministratorVisibility
        {
            get
            {
                if (Drive?.Service?.Client?.UserType == "administrator") return "Visible";
                else return "Collapsed";
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                if (_title != value)
                {
                    _title = value;
                    OnPropertyChanged("Title");
                }
            }
        }

        public ObservableCollection<TrashItem> TrashItems { get; } = new ObservableCollection<TrashItem>();

        public int IntRangeMin { get => 1; }
        /// <summary>
        /// Ceiling division of the total by the page size, never below 1. For example, 120 results
        /// give (120 + 49) / 50 = 3 pages and 100 give 2. A total of 0 gives 0, which is raised to
        /// 1 so that page 1 stays valid on an empty trash.
        /// </summary>
        public int IntRangeMax { get => Math.Max((_totalResults + _ItemsPerPage - 1) / _ItemsPerPage, 1); }

        private int _page = 1;
        public int Page
        {
            get => _page;
            set
            {
                if (_page != value)
                {
                    _page = value;
                    OnPropertyChanged("Page");
                }
            }
        }

        /// <summary>
        /// Text shown after the page number. Only a successful Update rebuilds it.
        /// </summary>
        private string _totalPages = string.Empty;
        public string TotalPages
        {
            get => _totalPages;
            set
            {
                if (_totalPages != value)
                {
                    _totalPages = value;
                    OnPropertyChanged("TotalPages");
                }
            }
        }

        private string _status = string.Empty;
        public string Status
        {
            get => _status;
            set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged("Status");
                }
            }
        }

        public TrashViewModel()
        {
            InitializeCommands();
        }

        /// <summary>
        /// Valid pages run from 1 to IntRangeMax inclusive; with the initial total of 0, only page
        /// 1 passes.
        /// </summary>
        private bool CheckPageRange(int page)
        {
            return (IntRangeMin <= page && page <= IntRangeMax);
        }

        /// <summary>
        /// Fetches one page at offset (page - 1) * 50, so page 3 asks for entries from 100 onward.
        /// The total is stored before TotalPages is built, so the page count reflects this
        /// response. Page is assigned only after the items are copied, so on an exception the
        /// previous page number stays and Status reports the error instead of throwing.
        /// </summary>
        private async Task Update(int page)
        {
            try
            {
                Status = "データを取得しています。";
                var response = await Drive.Service.Client.ApiGetTrashes((page - 1) * _ItemsPerPage, _ItemsPerPage);
                _totalResults = response.Get<int>("totalResults");
                TrashItems.Clear();
                foreach (var item in response.GetArray("items"))
                {
                    TrashItems.Add(new TrashItem(JsonUtil.ConvToObject(item)));
                }
                Page = page;
                TotalPages = $"ページ目 / 全{IntRangeMax}ページ";
                Status = "データを取得しました。";
            }
            catch (Exception ex)
            {
                _logger.ForErrorEvent().Exception(ex).Log();
                Status = "データ取得でエラーが発生しました。";
            }
        }

        /// <summary>
        /// Silently ignores pages outside the range, such as a typed 0 or a number beyond
        /// IntRangeMax.
        /// </summary>
        private async Task CheckedUpdate(int page)
        {
            if (CheckPageRange(page))
            {
                await Update(page);
            }
        }

        /// <summary>
        /// Reads the current selection from the owner window's ListView and keeps only TrashItem
        /// entries. A missing window, list or selection gives an empty list rather than null.
        /// </summary>
        private List<TrashItem> GetSelectedItems()
        {
            List<TrashItem> selectedItems = new List<TrashItem>();
            var ownerWindow = OwnerWindow;
            if (ownerWindow != null)
            {
                var listView = ownerWindow.ListView;
                if (listView != null)
                {
                    var items = listView.SelectedItems;
                    if (items != null)
                    {
                        foreach (var item in items)
                        {
                            if (item is TrashItem trashItem)
                                selectedItems.Add(trashItem);
                        }
                    }
                }
            }
            return selectedItems;
        }

        /// <summary>
        /// Builds the confirmation body: the title line, then one path per line, so a title and two
        /// items give three lines. An empty selection returns an empty string with no title.
        /// </summary>
        static string SelectedItemsToString(List<TrashItem> selectedItems, string title)
        {
            if (selectedItems.Count == 0)
                return "";
            StringBuilder sb = new StringBuilder();
            sb.Append(title);
            foreach (TrashItem item in selectedItems)
            {
                sb.Append("\n");
                sb.Append(item.Path);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Called from the constructor so every command property is non-null before bindings read
        /// it.
        /// </summary>
        private void InitializeCommands()
        {
            RestoreCommand = new(RestoreExecute, RestoreCanExecute);
            DeleteCommand = new(DeleteExecute, DeleteCanExecute);
            EmptyCommand = new(EmptyExecute, EmptyCanExecute);
            PageLoadCommand = new(PageLoadExecute, PageLoadCanExecute);
            PageFirstCommand = new(PageFirstExecute, PageFirstCanExecute);
            PageBackCommand = new(PageBackExecute, PageBackCanExecute);
            PageNextCommand = new(PageNextExecute, PageNextCanExecute);
            PageLastCommand = new(PageLastExecute, PageLastCanExecute);
        }

        public AsyncRelayCommand<object> RestoreCommand { get; private set; }
        /// <summary>
        /// After confirmation, restores the captured entries one at a time in selection order,
        /// awaiting each call. Status shows the 1-based position, e.g. (2/5). An exception stops
        /// the loop, so later entries are not sent and the reload is skipped.
        /// </summary>
        private async Task RestoreExecute(object parameter)
        {
            var selectedItems = GetSelectedItems();
            var caption = "指定したドキュメントを元に戻します。よろしいですか？";
            var body = SelectedItemsToString(selectedItems, "対象:");
            if (!await DialogUtil.ShowMessageBox("リストアの確認", caption, body))
                return;

            TrashItems.Clear();
            var n = selectedItems.Count;
            var i = 0;
            try
            {
                for (i = 0; i < n; i++)
                {
                    var item = selectedItems[i];
                    Status = $"元に戻しています。({i + 1}/{n})";
                    await Drive.Service.Client.ApiPostTrash(item.ApiType, item.Id);
                }
                await Update(Page);
            }
            catch (Exception ex)
            {
                _logger.ForErrorEvent().Exception(ex).Log();
                Status = $"元に戻す処理でエラーが発生しました。({i + 1}/{n})";
            }
        }

        /// <summary>
        /// Enabled whenever at least one TrashItem is selected; restore has no administrator check.
        /// </summary>
        private bool RestoreCanExecute(object parameter)
        {
            return GetSelectedItems().Count > 0;
        }

        public AsyncRelayCommand<object> DeleteCommand { get; private set; }
        /// <summary>
        /// Same flow as RestoreExecute, but calls ApiDeleteTrash for each entry and stops at the
        /// first failure.
        /// </summary>
        private async Task DeleteExecute(object parameter)
        {
            var selectedItems = GetSelectedItems();
            var caption = "指定したドキュメントを完全に削除します。よろしいですか？";
            var body = SelectedItemsToString(selectedItems, "対象:");
            if (!await DialogUtil.ShowMessageBox("削除の確認", caption, body))
                return;

            TrashItems.Clear();
            var n = selectedItems.Count;
            var i = 0;
            try
            {
                for (i = 0; i < n; i++)
                {
                    var item = selectedItems[i];
                    Status = $"削除しています。({i + 1}/{n})";
                    await Drive.Service.Client.ApiDeleteTrash(item.ApiType, item.Id);
                }
                await Update(Page);
            }
            catch (Exception ex)
            {
                _logger.ForErrorEvent().Exception(ex).Log();
                Status = $"削除処理でエラーが発生しました。({i + 1}/{n})";
            }
        }

        /// <summary>
        /// Requires both administrator rights, via AdministratorVisibility, and a non-empty
        /// selection.
        /// </summary>
        private bool DeleteCanExecute(object parameter)
        {
            return (AdministratorVisibility == "Visible") && (GetSelectedItems().Count > 0);
        }

        public AsyncRelayCommand<object> EmptyCommand { get; private set; }
        /// <summary>
        /// Empties the whole trash with one call, regardless of selection or page, then reloads the
        /// current page. The drive name goes into the confirmation body.
        /// </summary>
        private async Task EmptyExecute(object parameter)
        {
            var caption = "ごみ箱を空にします。よろしいですか？";
            var body = $"対象: {Drive.Name}";
            if (!await DialogUtil.ShowMessageBox("消去の確認", caption, body))
                return;

            TrashItems.Clear();
            try
            {
                Status = "ごみ箱を空にしています。";
                await Drive.Service.Client.ApiDeleteTrashes();
                await Update(Page);
            }
            catch (Exception ex)
            {
                _logger.ForErrorEvent().Exception(ex).Log();
                Status = "ごみ箱を空にする処理でエラーが発生しました。";
            }
        }

        private bool EmptyCanExecute(object parameter)
        {
            return AdministratorVisibility == "Visible";
        }

        public AsyncRelayCommand<object> PageLoadCommand { get; private set; }
        /// <summary>
        /// Reloads whatever Page currently holds, for example a value typed into the page box; an
        /// out-of-range value does nothing.
        /// </summary>
        private async Task PageLoadExecute(object parameter)
        {
            await CheckedUpdate(Page);
        }

        private bool PageLoadCanExecute(object parameter)
        {
            return true;
        }

        public AsyncRelayCommand<object> PageFirstCommand { get; private set; }
        private async Task PageFirstExecute(object parameter)
        {
            await CheckedUpdate(1);
        }

        private bool PageFirstCanExecute(object parameter)
        {
            return true;
        }

        public AsyncRelayCommand<object> PageBackCommand { get; private set; }
        private async Task PageBackExecute(object parameter)
        {
            await CheckedUpdate(Page - 1);
        }

        private bool PageBackCanExecute(object parameter)
        {
            // False on page 1, because page 0 fails CheckPageRange.
            return CheckPageRange(Page - 1);
        }

        public AsyncRelayCommand<object> PageNextCommand { get; private set; }
        private async Task PageNextExecute(object parameter)
        {
            await CheckedUpdate(Page + 1);
        }

        private bool PageNextCanExecute(object parameter)
        {
            // Uses the page count from the last fetch, so this is false on the last known page.
            return CheckPageRange(Page + 1);
        }

        public AsyncRelayCommand<object> PageLastCommand { get; private set; }
        private async Task PageLastExecute(object parameter)
        {
            // Jumps to the last page as computed from the last known total.
            await CheckedUpdate(IntRangeMax);
        }

        private bool PageLastCanExecute(object parameter)
        {
            return true;
        }
    }
}
