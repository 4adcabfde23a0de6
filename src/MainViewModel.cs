/*
 * Holds the state behind the file manager's main window: the drive tree and folder list that
 * bindings read, a back/forward history, and sort, layout and preview choices kept in step between
 * context menus and Settings.Default. It also loads previews and thumbnails. The constructor wires
 * routed TreeItem and ListItem events, builds the menus, restores saved choices through the same
 * click handlers and starts a one-second thumbnail timer. InitializeAsync then loads drives and
 * reconnects stored cloud accounts. UpdateListItems is the one place the list is loaded, sorted
 * and patched, and _isUpdating lets callers batch changes so event handlers skip their own
 * reloads.
 */
using NLog;
using home_file_manager.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Vanara.PInvoke;

namespace home_file_manager
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// One value for each layout menu entry; OnLayoutClick maps each menu label to a value.
        /// Thumbnails are loaded only in Extra and Large.
        /// </summary>
        public enum LayoutModeEnum
        {
            Extra,
            Large,
            Medium,
            Small,
            List,
            Details,
            Summary,
        }

        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Built once in the constructor and opened by the menu commands. The sort and layout menus
        /// depend on item order: entries before the Separator form one group (kinds or modes) and
        /// entries after it another (directions or the preview toggle).
        /// </summary>
        private readonly ContextMenu _mainMenu = new ContextMenu();
        private readonly ContextMenu _newMenu = new ContextMenu();
        private readonly ContextMenu _sortMenu = new ContextMenu();
        private readonly ContextMenu _layoutMenu = new ContextMenu();

        /// <summary>
        /// Raised by callers that reload the tree or list themselves; OnTreeItemSelected and
        /// OnDrivesChanged skip their reloads while it is set. It is a bool, not a count, so an
        /// inner block that ends also clears it for an outer block.
        /// </summary>
        private bool _isUpdating = false;

        private string _title = AssemblyUtil.GetTitle();
        private string _currentPath = "";

        /// <summary>
        /// Keyed by the menu item's Tag, which is the ShellNewItem's Extension. Rebuilt by
        /// UpdateNewMenuItem and read by NewMenuItem_Click.
        /// </summary>
        private readonly Dictionary<string, ShellNewItem> _shellNewItems = new Dictionary<string, ShellNewItem>();

        /// <summary>
        /// Navigation history. It starts with one null entry standing for the home view, and
        /// _historyPosition is the index of the entry now shown. Example: home, then A, then B
        /// gives [null, A, B] at position 2; two Back steps reach position 0.
        /// </summary>
        private readonly List<TreeItem> _historyTreeItems = new List<TreeItem>() { null };
        private TreeItem _selectedTreeItem = null;
        /// <summary>
        /// The item the Open with submenu was last built for; OpenWithMenuItem_Click opens it with
        /// the chosen handler.
        /// </summary>
        private FileSystemItem _openWithFileSystemItem = null;
        private int _historyPosition = 0;
        /// <summary>
        /// True while OnTreeItemSelected walks the history, so AddHistoryTreeItem records nothing
        /// for selections made by that walk.
        /// </summary>
        private bool _isWalking = false;

        /// <summary>
        /// Shared with every TreeItem and ListItem created here. The constructor registers the
        /// handlers for their messages on it, and errors go out through it as ErrorMessage.
        /// </summary>
        public MessageRouter Router { get; } = new MessageRouter();

        public ObservableCollection<TreeItem> TreeItems { get; } = new ObservableCollection<TreeItem>();
        public ObservableCollection<ListItem> ListItems { get; } = new ObservableCollection<ListItem>();

        public ObservableCollection<string> PathSuggestions { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Maps each PathSuggestions entry back to its FileSystemItem for OpenSuggestion;
        /// UpdatePathSuggestions refills both together.
        /// </summary>
        private readonly Dictionary<string, FileSystemItem> _suggestionItems = new Dictionary<string, FileSystemItem>();

        private LayoutModeEnum _layoutMode = LayoutModeEnum.Details;
        private bool _isPreviewVisible = false;

        /// <summary>
        /// The folder currently listed, or null for the home view; only UpdateListItems sets it.
        /// </summary>
        public FileSystemItem ParentItem { get; private set; }

        /// <summary>
        /// Holds a sort menu label once the constructor has run OnSortKindClick. The starting value
        /// "name" matches no label, and UpdateListItems sorts by name for any value it does not
        /// recognize. The *Prev properties remember the order the list was last patched with.
        /// </summary>
        private string _sortKind = "name";
        public string SortKindPrev { get; set; } = "name";
        private string _sortDir = "昇順";
        public string SortDirPrev { get; set; } = "昇順";

        /// <summary>
        /// Set from outside. Code that needs the list view, the preview controller or the grid
        /// widths checks it for MainWindow and does nothing otherwise.
        /// </summary>
        public Window OwnerWindow { get; set; }

        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        /// <summary>
        /// A new value also rewrites the detail column headers so the sorted column shows its
        /// arrow. It does not reload the list; callers do that themselves.
        /// </summary>
        public string SortKind
        {
            get
            {
                return _sortKind;
            }
            set
            {
                if (_sortKind != value)
                {
                    _sortKind = value;
                    OnPropertyChanged(nameof(SortKind));
                    UpdateGridViewColumnHeader();
                }
            }
        }

        public string SortDir
        {
            get
            {
                return _sortDir;
            }
            set
            {
                if (_sortDir != value)
                {
                    _sortDir = value;
                    OnPropertyChanged(nameof(SortDir));
                    UpdateGridViewColumnHeader();
                }
            }
        }

        public string CurrentPath
        {
            get
            {
                return _currentPath;
            }
            set
            {
                if (_currentPath != value)
                {
                    _currentPath = value;
                    OnPropertyChanged(nameof(CurrentPath));
                }
            }
        }

        private string _previewText = "プレビューを表示するファイルを選択します。";

        private string _detailHeaderName = Properties.Resources.Name;
        private string _detailHeaderDateModified = Resources.DateModified;
        private string _detailHeaderType = Resources.Type;
        private string _detailHeaderSize = Resources.Type;

        public string DetailHeaderName
        {
            get
            {
                return _detailHeaderName;
            }
            set
            {
                if (_detailHeaderName != value)
                {
                    _detailHeaderName = value;
                    OnPropertyChanged(nameof(DetailHeaderName));
                }
            }
        }

        public string DetailHeaderDateModified
        {
            get
            {
                return _detailHeaderDateModified;
            }
            set
            {
                if (_detailHeaderDateModified != value)
                {
                    _detailHeaderDateModified = value;
                    OnPropertyChanged(nameof(DetailHeaderDateModified));
                }
            }
        }

        public string DetailHeaderType
        {
            get
            {
                return _detailHeaderType;
            }
            set
            {
                if (_detailHeaderType != value)
                {
                    _detailHeaderType = value;
                    OnPropertyChanged(nameof(DetailHeaderType));
                }
            }
        }

        public string DetailHeaderSize
        {
            get
            {
                return _detailHeaderSize;
            }
            set
            {
                if (_detailHeaderSize != value)
                {
                    _detailHeaderSize = value;
                    OnPropertyChanged(nameof(DetailHeaderSize));
                }
            }
        }

        public LayoutModeEnum LayoutMode
        {
            get
            {
                return _layoutMode;
            }
            set
            {
                if (_layoutMode != value)
                {
                    _layoutMode = value;
                    OnPropertyChanged(nameof(LayoutMode));
                }
            }
        }

        public bool IsPreviewVisible
        {
            get
            {
                return _isPreviewVisible;
            }
            set
            {
                if (_isPreviewVisible != value)
                {
                    _isPreviewVisible = value;
                    OnPropertyChanged(nameof(IsPreviewVisible));
                }
            }
        }

        private bool _isImagePreview = false;

        public bool IsImagePreview
        {
            get
            {
                return _isImagePreview;
            }
            set
            {
                if (_isImagePreview != value)
                {
                    _isImagePreview = value;
                    OnPropertyChanged(nameof(IsImagePreview));
                }
            }
        }

        private bool _isNotImagePreview = true;

        public bool IsNotImagePreview
        {
            get
            {
                return _isNotImagePreview;
            }
            set
            {
                if (_isNotImagePreview != value)
                {
                    _isNotImagePreview = value;
                    OnPropertyChanged(nameof(IsNotImagePreview));
                }
            }
        }

        private BitmapSource _previewImage = null;

        public BitmapSource PreviewImage
        {
            get
            {
                return _previewImage;
            }
            // Compared by reference after assignment, so only a different BitmapSource instance
            // raises the change.
            set
            {
                var prev = _previewImage;
                _previewImage = value;
                if (_previewImage != prev)
                {
                    OnPropertyChanged(nameof(PreviewImage));
                }
            }
        }

        public string PreviewText
        {
            get
            {
                return _previewText;
            }
            set
            {
                if (_previewText != value)
                {
                    _previewText = value;
                    OnPropertyChanged(nameof(PreviewText));
                }
            }
        }

        private bool _isListViewFavorites = false;

        public bool IsListViewFavorites
        {
            get
            {
                return _isListViewFavorites;
            }
            set
            {
                if (_isListViewFavorites != value)
                {
                    _isListViewFavorites = value;
                    OnPropertyChanged(nameof(IsListViewFavorites));
                }
            }
        }

        /// <summary>
        /// _previewListItem is the item now in the preview pane. _previewTempPath is the temporary
        /// directory fetched for a non-image preview. It is kept until that item is unselected,
        /// because the preview handler was given a path inside it.
        /// </summary>
        private ListItem _previewListItem = null;
        private string _previewTempPath = null;

        /// <summary>
        /// Both are created in the constructor. The DispatcherTimer ticks on the UI thread, and the
        /// count-1 semaphore keeps ticks from overlapping.
        /// </summary>
        private readonly DispatcherTimer _thumbnailTimer;
        private readonly SemaphoreSlim _thumbnailSemaphore;

        /// <summary>
        /// Loads at most one thumbnail per tick. It takes the first list item that has no Link, has
        /// a supported image extension and has no bitmap yet, loads it into LargeIconBitmap and
        /// returns. Example: 30 images in the Large layout fill in over about 30 ticks, roughly 30
        /// seconds. As an async void event handler, it catches its exceptions itself.
        /// </summary>
        private async void HandleThumbnail(object sender, EventArgs e)
        {
            // WaitAsync(0) does not wait. If the previous tick still holds the semaphore while
            // awaiting a fetch, this tick is skipped rather than queued.
            if (!await _thumbnailSemaphore.WaitAsync(0))
            {
                return;
            }

            try
            {
                // Only the Extra and Large layouts show large icons. In other layouts nothing is
                // loaded, and the release in finally still runs.
                if (!(_layoutMode == LayoutModeEnum.Extra || _layoutMode == LayoutModeEnum.Large))
                {
                    return;
                }

                foreach (var listItem in ListItems)
                {
                    if (listItem.Item.Link == null)
                    {
                        // Lowercased so that "PHOTO.JPG" matches ".jpg". A name without a dot
                        // gives "", which matches nothing.
                        var extension = Path.GetExtension(listItem.Item.Name)?.ToLowerInvariant();
                        if (SupportedImageExtensions.Contains(extension))
                        {
                            if (!listItem.IsBitmapLoaded)
                            {
                                try
                                {
                                    // Marked before loading, so an item that fails is not tried
                                    // again on every tick.
                                    listItem.IsBitmapLoaded = true;
                                    _logger.ForDebugEvent().Message("{path} {ext}", listItem.Item.Path, extension).Log();

                                    // When GetItem returns a path, its directory is treated as
                                    // temporary and deleted after loading; null means the item's
                                    // own Path is read directly.
                                    var path = await listItem.Item.GetItem();
                                    string tempPath = null;
                                    if (path == null)
                                    {
                                        path = listItem.Item.Path;
                                    }
                                    else
                                    {
                                        tempPath = Path.GetDirectoryName(path);
                                    }

                                    var image = new BitmapImage();

                                    image.BeginInit();
                                    // OnLoad reads the whole file during EndInit, so the file can
                                    // be deleted right after. Freeze makes the bitmap usable from
                                    // any thread.
                                    image.CacheOption = BitmapCacheOption.OnLoad;
                                    image.UriSource = new Uri(path);
                                    image.EndInit();
                                    image.Freeze();

                                    listItem.LargeIconBitmap = image;

                                    if (tempPath != null)
                                    {
                                        try
                                        {
                                            Directory.Delete(tempPath, true);
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.ForWarnEvent().Exception(ex).Log();
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.ForErrorEvent().Exception(ex).Log();
                                }
                                // Returns after the first item attempted, whether it succeeded or
                                // not.
                                return;
                            }
                        }
                    }
                }
            }
            finally
            {
                _thumbnailSemaphore.Release();
            }
        }

        /// <summary>
        /// Items start checkable and checked. The click handlers depend on this at construction,
        /// when they must see the saved entry as checked. The closure passes the fixed header
        /// string to the action.
        /// </summary>
        private MenuItem MakeSortMenuItem(string header, Action<string> action)
        {
            var menuItem = new MenuItem()
            {
                Header = header,
                IsCheckable = true, IsChecked = true,
            };
            menuItem.Click += (sender, args) => { action(header); };
            return menuItem;
        }

        /// <summary>
        /// Sets the sort kind from a menu label and leaves only the chosen kind checked. A
        /// checkable MenuItem flips IsChecked before Click fires, so clicking the kind that is
        /// already checked unchecks it and isChecked comes back false. The kind then moves one step
        /// in the cycle 名前 → 更新日時 → 種類 → サイズ → 名前. Clicking an unchecked kind keeps it. The
        /// constructor calls this with the saved label while every item is still checked, so that
        /// label is selected unchanged.
        /// </summary>
        private async void OnSortKindClick(string kind)
        {
            _logger.ForDebugEvent().Message("{kind}", kind).Log();

            var menuItems = new List<MenuItem>();
            var isChecked = false;
            foreach (var item in _sortMenu.Items)
            {
                // Stops at the Separator because only the kind entries come before it. At
                // construction this runs before the separator is added, so the loop sees just the
                // four kinds.
                if (item is Separator)
                {
                    break;
                }
                if (item is MenuItem menuItem)
                {
                    _logger.ForDebugEvent().Message("{header}:{isChecked}", menuItem.Header, menuItem.IsChecked).Log();

                    if (menuItem.Header is string hs && hs == kind)
                    {
                        isChecked = menuItem.IsChecked;
                    }
                    menuItem.IsChecked = false;
                    menuItems.Add(menuItem);
                }
            }
            if (!isChecked)
            {
                switch (kind)
                {
                    case "名前":
                        kind = "更新日時";
                        break;
                    case "更新日時":
                        kind = "種類";
                        break;
                    case "種類":
                        kind = "サイズ";
                        break;
                    case "サイズ":
                        kind = "名前";
                        break;
                }
            }
            foreach (var menuItem in menuItems)
            {
                if (menuItem.Header is string hs && hs == kind)
                {
                    menuItem.IsChecked = true;
                }
            }
            // An unknown label reaches this point with no item checked, and UpdateListItems then
            // sorts by name.
            SortKind = kind;

            // Reloads the current folder, or home, so the new order is applied, then saves the
            // label.
            if (_selectedTreeItem == null)
            {
                await UpdateListItems(null);
            }
            else
            {
                await UpdateListItems(_selectedTreeItem.Item);
            }
            Settings.Default.SortKind = SortKind;
            Settings.Default.Save();
        }

        /// <summary>
        /// Same toggle scheme for the direction entries after the Separator. Clicking the checked
        /// 昇順 unchecks it and switches to 降順, and the other way round; an unchecked entry that is
        /// clicked is kept.
        /// </summary>
        private async void OnSortDirClick(string dir)
        {
            _logger.ForDebugEvent().Message("{dir}", dir).Log();

            var menuItems = new List<MenuItem>();
            var isChecked = false;
            var pastSeparator = false;
            foreach (var item in _sortMenu.Items)
            {
                if (item is Separator)
                {
                    // pastSeparator stays true for every later entry. The Separator itself is not
                    // a MenuItem, so the test below skips it.
                    pastSeparator = true;
                }
                if (pastSeparator)
                {
                    if (item is MenuItem menuItem)
                    {
                        _logger.ForDebugEvent().Message("{header}:{isChecked}", menuItem.Header, menuItem.IsChecked).Log();

                        if (menuItem.Header is string hs && hs == dir)
                        {
                            isChecked = menuItem.IsChecked;
                        }
                        menuItem.IsChecked = false;
                        menuItems.Add(menuItem);
                    }
                }
            }
            if (!isChecked)
            {
                switch (dir)
                {
                    case "昇順":
                        dir = "降順";
                        break;
                    case "降順":
                        dir = "昇順";
                        break;
                }
            }
            foreach (var menuItem in menuItems)
            {
                if (menuItem.Header is string hs && hs == dir)
                {
                    menuItem.IsChecked = true;
                }
            }
            SortDir = dir;

            if (_selectedTreeItem == null)
            {
                await UpdateListItems(null);
            }
            else
            {
                await UpdateListItems(_selectedTreeItem.Item);
            }
            Settings.Default.SortDir = SortDir;
            Settings.Default.Save();
        }

        /// <summary>
        /// Built like MakeSortMenuItem. The layout entries need to start checked for the restore at
        /// construction; the preview toggle's state is set from Settings afterwards.
        /// </summary>
        private MenuItem MakeLayoutMenuItem(string header, Action<string> action)
        {
            var menuItem = new MenuItem()
            {
                Header = header,
                IsCheckable = true, IsChecked = true,
            };
            menuItem.Click += (sender, args) => { action(header); };
            return menuItem;
        }

        /// <summary>
        /// Same toggle scheme for the layout entries before the Separator. Clicking the checked
        /// entry again moves through 特大アイコン → 大アイコン → 中アイコン → 小アイコン → 一覧 → 詳細 → 並べて表示 → 特大アイコン. The
        /// label is mapped to LayoutModeEnum and saved as the label itself, which the constructor
        /// passes back in on the next start.
        /// </summary>
        private void OnLayoutClick(string mode)
        {
            var menuItems = new List<MenuItem>();
            var isChecked = false;
            foreach (var item in _layoutMenu.Items)
            {
                if (item is Separator)
                {
                    break;
                }
                if (item is MenuItem menuItem)
                {
                    if (menuItem.Header is string hs && hs == mode)
                    {
                        isChecked = menuItem.IsChecked;
                    }
                    menuItem.IsChecked = false;
                    menuItems.Add(menuItem);
                }
            }
            if (!isChecked)
            {
                switch (mode)
                {
                    case "特大アイコン":
                        mode = "大アイコン";
                        break;
                    case "大アイコン":
                        mode = "中アイコン";
                        break;
                    case "中アイコン":
                        mode = "小アイコン";
                        break;
                    case "小アイコン":
                        mode = "一覧";
                        break;
                    case "一覧":
                        mode = "詳細";
                        break;
                    case "詳細":
                        mode = "並べて表示";
                        break;
                    case "並べて表示":
                        mode = "特大アイコン";
                        break;
                }
            }
            foreach (var menuItem in menuItems)
            {
                if (menuItem.Header is string hs && hs == mode)
                {
                    menuItem.IsChecked = true;
                }
            }
            // An unknown label leaves LayoutMode as it was but is still saved below.
            switch (mode)
            {
                case "特大アイコン":
                    LayoutMode = LayoutModeEnum.Extra;
                    break;
                case "大アイコン":
                    LayoutMode = LayoutModeEnum.Large;
                    break;
                case "中アイコン":
                    LayoutMode = LayoutModeEnum.Medium;
                    break;
                case "小アイコン":
                    LayoutMode = LayoutModeEnum.Small;
                    break;
                case "一覧":
                    LayoutMode = LayoutModeEnum.List;
                    break;
                case "詳細":
                    LayoutMode = LayoutModeEnum.Details;
                    break;
                case "並べて表示":
                    LayoutMode = LayoutModeEnum.Summary;
                    break;
            }

            Settings.Default.LayoutMode = mode;
            Settings.Default.Save();
        }

        /// <summary>
        /// Finds the preview toggle by its header among the entries after the Separator; returns
        /// null until the menu has been built that far.
        /// </summary>
        private MenuItem GetPreviewMenuItem()
        {
            bool pastSeparator = false;
            foreach (var item in _layoutMenu.Items)
            {
                if (item is Separator)
                {
                    pastSeparator = true;
                }
                if (pastSeparator)
                {
                    if (item is MenuItem menuItem)
                    {
                        if (menuItem.Header as string == "プレビューウィンドウ")
                        {
                            return menuItem;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The header argument is not used. The state comes from the toggle item, whose IsChecked
        /// WPF has already flipped by the time Click runs. Pane visibility, grid widths and the
        /// saved setting all follow that value.
        /// </summary>
        public void OnLayoutPreviewClick(string header)
        {
            var menuItem = GetPreviewMenuItem();
            if (menuItem != null)
            {
                _logger.ForDebugEvent().Message("{header} {isChecked}", menuItem.Header, menuItem.IsChecked).Log();

                IsPreviewVisible = menuItem.IsChecked;
                if (OwnerWindow is MainWindow mw)
                {
                    mw.FixGridWidths(1);
                }

                Settings.Default.IsPreviewVisible = menuItem.IsChecked;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Returns at once when App.Model is null, leaving commands, menus, routed handlers and the
        /// thumbnail timer unset. Otherwise order matters: the commands exist before menu items are
        /// bound to them, and each restore call runs once its group of entries is complete.
        /// </summary>
        public MainViewModel()
        {
            if (App.Model == null)
            {
                return;
            }

            InitializeCommands();

            App.Model.Drives.CollectionChanged += OnDrivesChanged;

            Router.RegisterAsync<TreeItem.Expanded>(OnTreeItemExpanded);
            Router.RegisterAsync<TreeItem.Collapsed>(OnTreeItemCollapsed);
            Router.RegisterAsync<TreeItem.Selected>(OnTreeItemSelected);
            Router.RegisterAsync<TreeItem.Unselected>(OnTreeItemUnselected);
            Router.RegisterAsync<TreeItem.Opened>(OnTreeItemOpened);

            Router.RegisterAsync<ListItem.Opened>(OnListItemOpened);
            Router.RegisterAsync<ListItem.Selected>(OnListItemSelected);
            Router.RegisterAsync<ListItem.Unselected>(OnListItemUnselected);

            _mainMenu.Items.Add(IconFontUtil.MakeMenuItem("\xE78B", Properties.Resources.NewWindow, NewWindowCommand));
            _mainMenu.Items.Add(new Separator());
            _mainMenu.Items.Add(IconFontUtil.MakeMenuItem("\xE8B3", Properties.Resources.SelectAll, SelectAllCommand));
            _mainMenu.Items.Add(IconFontUtil.MakeMenuItem("\xE8E6", Properties.Resources.ClearSelection, ClearSelectionCommand));
            _mainMenu.Items.Add(IconFontUtil.MakeMenuItem("\xEA48", Properties.Resources.InvertSelection, InvertSelectionCommand));
            _mainMenu.Items.Add(new Separator());
            _mainMenu.Items.Add(IconFontUtil.MakeMenuItem("\xE8CE", Properties.Resources.Connect, ConnectCommand));
            _mainMenu.Items.Add(IconFontUtil.MakeMenuItem("\xEC27", Properties.Resources.ProxyConfig, ProxyConfigCommand));
            _mainMenu.Items.Add(new Separator());
            _mainMenu.Items.Add(IconFontUtil.MakeMenuItem("\xECC5", Properties.Resources.CheckForUpdates, CheckForUpdatesCommand));
            _mainMenu.Items.Add(IconFontUtil.MakeMenuItem("\xE9F9", Properties.Resources.WhitePaper, WhitePaperCommand));
            _mainMenu.Items.Add(IconFontUtil.MakeMenuItem("\xE897", Properties.Resources.Help, HelpCommand));
            _mainMenu.Items.Add(IconFontUtil.MakeMenuItem("\xE946", Properties.Resources.About, AboutCommand));

            _sortMenu.Items.Add(MakeSortMenuItem("名前", (header) => { OnSortKindClick(header); }));
            _sortMenu.Items.Add(MakeSortMenuItem("更新日時", (header) => { OnSortKindClick(header); }));
            _sortMenu.Items.Add(MakeSortMenuItem("種類", (header) => { OnSortKindClick(header); }));
            _sortMenu.Items.Add(MakeSortMenuItem("サイズ", (header) => { OnSortKindClick(header); }));
            // Restores the saved kind while all four kind items are still checked, so the saved
            // one reads as checked and is kept. Being async void, it also starts a list load and
            // saves the setting again.
            OnSortKindClick(Settings.Default.SortKind);
            _sortMenu.Items.Add(new Separator());
            _sortMenu.Items.Add(MakeSortMenuItem("昇順", (header) => { OnSortDirClick(header); }));
            _sortMenu.Items.Add(MakeSortMenuItem("降順", (header) => { OnSortDirClick(header); }));
            OnSortDirClick(Settings.Default.SortDir);

            _layoutMenu.Items.Add(MakeLayoutMenuItem("特大アイコン", (header) => { OnLayoutClick(header); }));
            _layoutMenu.Items.Add(MakeLayoutMenuItem("大アイコン", (header) => { OnLayoutClick(header); }));
            _layoutMenu.Items.Add(MakeLayoutMenuItem("中アイコン", (header) => { OnLayoutClick(header); }));
            _layoutMenu.Items.Add(MakeLayoutMenuItem("小アイコン", (header) => { OnLayoutClick(header); }));
            _layoutMenu.Items.Add(MakeLayoutMenuItem("一覧", (header) => { OnLayoutClick(header); }));
            _layoutMenu.Items.Add(MakeLayoutMenuItem("詳細", (header) => { OnLayoutClick(header); }));
            _layoutMenu.Items.Add(MakeLayoutMenuItem("並べて表示", (header) => { OnLayoutClick(header); }));
            OnLayoutClick(Settings.Default.LayoutMode);
            _layoutMenu.Items.Add(new Separator());
            _layoutMenu.Items.Add(MakeLayoutMenuItem("プレビューウィンドウ", 
                (header) => { OnLayoutPreviewClick(header); }));

            // The preview toggle's first state is set from Settings directly rather than through
            // OnLayoutPreviewClick, which would also resize the grid and save.
            var menuItem = GetPreviewMenuItem();
            if (menuItem != null)
            {
                menuItem.IsChecked = Settings.Default.IsPreviewVisible;
                IsPreviewVisible = menuItem.IsChecked;
            }

            _thumbnailSemaphore = new SemaphoreSlim(1, 1);

            // The thumbnail loop runs for the life of the view model. The semaphore above is
            // created before the timer starts, so the first Tick finds it.
            _thumbnailTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1000),
            };
            _thumbnailTimer.Tick += HandleThumbnail;
            _thumbnailTimer.Start();
        }

        /// <summary>
        /// Loads local drives and the home list with _isUpdating raised, and expands the first tree
        /// item. It then reconnects every stored credential one after another, with addCredentials
        /// false so saved entries are not added a second time. The reconnect loop runs after the
        /// Scoped block because Connect raises and clears _isUpdating itself.
        /// </summary>
        public async Task InitializeAsync()
        {
            using (new Scoped(delegate { _isUpdating = false; }))
            {
                _isUpdating = true;

                App.Model.UpdateLocalDrives();
                await UpdateDriveTreeItems();
                await UpdateListItems(null);

                var treeItem = TreeItems.FirstOrDefault();
                if (treeItem != null)
                {
                    treeItem.IsExpanded = true;
                }
            }

            foreach (var c in Settings.Default.Credentials)
            {
                // Item1 and Item2 are passed as username and password, the argument order of
                // Connect.
                var cred = CredUtil.Decode(c);
                await Connect(cred.Item1, cred.Item2, false);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Reacts to drives added to or removed from App.Model outside a batched update: it
        /// rebuilds the tree and, on the home view, the list. Callers that change drives themselves
        /// raise _isUpdating and do this once instead.
        /// </summary>
        private async void OnDrivesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _logger.ForDebugEvent().Message("{action}", e.Action).Log();
            if (!_isUpdating)
            {
                await UpdateDriveTreeItems();
                if (ParentItem == null)
                {
                    await UpdateListItems(null);
                }
            }
        }

        public Task OnTreeItemExpanded(TreeItem.Expanded expanded)
        {
            _logger.ForDebugEvent().Message("{path}", expanded.TreeItem.Item.Path).Log();

            return Task.CompletedTask;
        }

        public Task OnTreeItemCollapsed(TreeItem.Collapsed collapsed)
        {
            _logger.ForDebugEvent().Message("{path}", collapsed.TreeItem.Item.Path).Log();

            return Task.CompletedTask;
        }

        /// <summary>
        /// A history offset: -1 for back, +1 for next.
        /// </summary>
        private bool CanWalkHistory(int offset)
        {
            // Example: history [null, A, B] at position 2 allows -1 (position 1) but not +1,
            // because position 3 is out of range.
            var newPosition = _historyPosition + offset;
            return 0 <= newPosition && newPosition < _historyTreeItems.Count;
        }

        /// <summary>
        /// Records a new position as a browser does: every entry after the current one is dropped,
        /// then the item is appended and becomes current. Example: [null, A, B] at position 1 after
        /// one Back, then selecting C, removes B and gives [null, A, C] at position 2. Nothing is
        /// recorded while _isWalking is set.
        /// </summary>
        private void AddHistoryTreeItem(TreeItem treeItem)
        {
            if (!_isWalking)
            {
                var oldPosition = _historyPosition + 1;
                var oldCount = _historyTreeItems.Count;
                if (oldPosition < oldCount)
                {
                    _historyTreeItems.RemoveRange(oldPosition, oldCount - oldPosition);
                }

                _historyTreeItems.Add(treeItem);

                _historyPosition = _historyTreeItems.Count - 1;
            }
        }

        /// <summary>
        /// Follows a link to its target. The drive is looked up by type and name in App.Model and
        /// then in the tree. A directory target is found with forceReopen true and selected, and
        /// _selectedTreeItem is set directly. A file target is rebuilt as a FileSystemItem and
        /// opened as a list item would be. When the drive has no tree item, nothing happens.
        /// </summary>
        private async Task OpenLink(LinkItem linkItem)
        {
            _logger.ForDebugEvent().Message("{dtype}|{dname}||{type}|{path}|{name}",
                linkItem.DriveType, linkItem.DriveName, linkItem.ItemType, linkItem.ItemPath, linkItem.ItemName).Log();

            var drive = App.Model.FindDrive(linkItem.DriveType, linkItem.DriveName);
            var driveTreeItem = FindDriveTreeItem(drive);
            if (driveTreeItem != null)
            {
                if (linkItem.ItemType == "directory")
                {
                    var found = await driveTreeItem.Find(linkItem.ItemPath, true);
                    if (found != null && found.Found)
                    {
                        _selectedTreeItem = found.TreeItem;
                        _selectedTreeItem.IsSelected = true;
                    }
                }
                else if (linkItem.ItemType == "file")
                {
                    var item = new FileSystemItem(drive, linkItem.ItemType, linkItem.ItemPath, linkItem.ItemName);
                    await OnListItemOpened(item);
                }
            }
        }

        /// <summary>
        /// With a null treeItem this walks history by offset. Otherwise it selects a real tree item,
        /// or follows a favorite link. Either way the list is then reloaded unless _isUpdating is
        /// set.
        /// </summary>
        private async Task OnTreeItemSelected(TreeItem treeItem, int offset)
        {
            if (treeItem == null)
            {
                IsListViewFavorites = false;
                using (new Scoped(delegate { _isWalking = false; }))
                {
                    _isWalking = true;
                    var newPosition = _historyPosition + offset;
                    // Offsets out of range are ignored, but the favorites flag above has already
                    // been cleared.
                    if (0 <= newPosition && newPosition < _historyTreeItems.Count)
                    {
                        var oldSelectedTreeItem = _selectedTreeItem;
                        _selectedTreeItem = _historyTreeItems[newPosition];
                        // A null history entry is the home view: the previous tree item is
                        // deselected and nothing new is selected.
                        if (_selectedTreeItem == null)
                        {
                            if (oldSelectedTreeItem != null)
                            {
                                oldSelectedTreeItem.IsSelected = false;
                            }
                        }
                        else
                        {
                            _selectedTreeItem.IsSelected = true;
                        }
                        // Updated after the selection change, while _isWalking still keeps
                        // AddHistoryTreeItem from recording that change.
                        _historyPosition = newPosition;
                    }
                }
            }
            else
            {
                // True only for a virtual drive without a service. The flag disables
                // UpFolderCommand and new-item creation.
                IsListViewFavorites = treeItem.Item.Type == "drive" &&
                    treeItem.Item.Drive.Service == null && treeItem.Item.Drive.Type == "virtual";

                _logger.ForDebugEvent().Message("IsListViewFavorites {IsListViewFavorites}", IsListViewFavorites).Log();

                _logger.ForDebugEvent().Message("{path} {link}", treeItem.Item.Path, treeItem.Item.Link).Log();
                var linkItem = treeItem.Item.Link;
                if (linkItem != null)
                {
                    // Yields at background priority before following the link, so queued UI work
                    // runs first. The link's tree item is neither stored in _selectedTreeItem nor
                    // recorded in history here.
                    await Dispatcher.Yield(DispatcherPriority.Background);
                    await OpenLink(linkItem);
                }
                else
                {
                    _selectedTreeItem = treeItem;

                    AddHistoryTreeItem(treeItem);
                }
            }

            // Callers that raised _isUpdating do their own reload, so this one is skipped for
            // them.
            if (!_isUpdating)
            {
                await UpdateListItems(_selectedTreeItem?.Item);
            }
        }

        private async Task OnTreeItemSelected(TreeItem.Selected selected)
        {
            await OnTreeItemSelected(selected.TreeItem, 0);
        }

        /// <summary>
        /// Clears _selectedTreeItem only when it still refers to the unselected item. An Unselected
        /// message that arrives after another item became selected therefore leaves the new
        /// selection in place.
        /// </summary>
        private Task OnTreeItemUnselected(TreeItem.Unselected unselected)
        {
            _logger.ForDebugEvent().Message("{path}", unselected.TreeItem.Item.Path).Log();

            if (_selectedTreeItem?.Item == unselected.TreeItem.Item)
            {
                _selectedTreeItem = null;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// A failure to open a tree folder is logged and sent as an ErrorMessage; success is only
        /// logged.
        /// </summary>
        public Task OnTreeItemOpened(TreeItem.Opened opened)
        {
            _logger.ForDebugEvent().Message("{path}", opened.TreeItem.Item.Path).Log();

            var exception = opened.Exception;
            if (exception != null)
            {
                _logger.ForWarnEvent().Exception(exception).Log();
                Router.Send(new ErrorMessage("フォルダを開けませんでした。" + exception.Message));
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Opens a list entry. Links go through OpenLink, and files are opened with OpenItem,
        /// returning on success. Folders, and files that failed to open after the error is
        /// reported, continue to the tree lookup, which selects the matching tree item and lists
        /// the item.
        /// </summary>
        private async Task OnListItemOpened(FileSystemItem item)
        {
            _logger.ForDebugEvent().Message("{path} {link}", item.Path, item.Link).Log();

            var link = item.Link;
            if (link != null)
            {
                await OpenLink(link);
            }
            else
            {
                if (item.IsFile)
                {
                    try
                    {
                        await item.OpenItem();
                        return;
                    }
                    catch (Exception e)
                    {
                        Router.Send(new ErrorMessage("ファイルを開けませんでした。" + e.Message));
                    }
                }
                // Keeps the selection set on the tree item from causing a second load; the
                // UpdateListItems call below does the listing.
                using (new Scoped(delegate { _isUpdating = false; }))
                {
                    _isUpdating = true;

                    var found = await FindTreeItem(item, false);
                    if (found != null && found.Found)
                    {
                        found.TreeItem.IsSelected = true;
                        await UpdateListItems(item);
                    }
                }
            }
        }

        private async Task OnListItemOpened(ListItem.Opened opened)
        {
            await OnListItemOpened(opened.ListItem.Item);
        }

        /// <summary>
        /// Null unless the owner is a MainWindow, and preview handling is then skipped.
        /// </summary>
        private PreviewController GetPreviewController()
        {
            if (OwnerWindow is MainWindow mw)
            {
                return mw.PreviewController;
            }
            return null;
        }

        /// <summary>
        /// Shows the newly selected item in the preview pane when the pane is visible. Links, and
        /// extensions that are neither a supported image nor have a preview handler, only get a
        /// not-available text. The item is fetched with GetItem. An image is decoded into
        /// PreviewImage and its temporary directory deleted at once. Other files go to the preview
        /// handler, and their temporary directory is kept in _previewTempPath until
        /// OnListItemUnselected. Errors are shown in PreviewText.
        /// </summary>
        private async Task OnListItemSelected(ListItem.Selected selected)
        {
            _logger.ForDebugEvent().Message("{path}", selected.ListItem.Item.Path).Log();

            if (IsPreviewVisible)
            {
                var previewController = GetPreviewController();
                if (previewController != null)
                {
                    try
                    {
                        if (selected.ListItem.Item.Link != null)
                        {
                            PreviewText = "プレビューを利用できません。";
                            return;
                        }

                        var extension = Path.GetExtension(selected.ListItem.Item.Name);
                        var isImage = SupportedImageExtensions.Contains(extension);
                        // A nullable handler id. Without a value, and without an image extension,
                        // the item cannot be previewed.
                        var clsid = PreviewController.GetPreviewHandlerClsid(extension, true);
                        if (!isImage && !clsid.HasValue)
                        {
                            PreviewText = "プレビューを利用できません。";
                            return;
                        }
                        var name = selected.ListItem.Item.Name;
                        PreviewText = "取得中: " + name;

                        // PreviewText shows the fetching text with the name while this await runs.
                        var path = await selected.ListItem.Item.GetItem();

                        string tempPath = null;
                        if (path == null)
                        {
                            path = selected.ListItem.Item.Path;
                        }
                        else
                        {
                            tempPath = Path.GetDirectoryName(path);
                            if (!isImage)
                            {
                                _previewTempPath = tempPath;
                            }
                        }

                        _logger.ForDebugEvent().Message("{path} {tempPath}", path, tempPath).Log();

                        PreviewText = "表示中: " + name;
                        _previewListItem = selected.ListItem;
                        if (isImage)
                        {
                            var image = new BitmapImage();

                            image.BeginInit();
                            image.CacheOption = BitmapCacheOption.OnLoad;
                            image.UriSource = new Uri(path);
                            image.EndInit();
                            image.Freeze();

                            PreviewImage = image;

                            IsImagePreview = true;
                            IsNotImagePreview = false;

                            // A handler preview left from an earlier selection is closed, since
                            // the image replaces it.
                            previewController.Close();

                            if (tempPath != null)
                            {
                                try
                                {
                                    Directory.Delete(tempPath, true);
                                }
                                catch (Exception ex)
                                {
                                    _logger.ForWarnEvent().Exception(ex).Log();
                                }
                            }
                        }
                        else
                        {
                            PreviewImage = null;

                            IsImagePreview = false;
                            IsNotImagePreview = true;

                            // clsid is passed on, so the controller gets the handler found above.
                            previewController.Show(path, clsid);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.ForErrorEvent().Exception(e).Log();
                        PreviewText = "エラー: " + e.Message;
                    }
                }
            }
        }

        /// <summary>
        /// Clears the preview only when the unselected item is the one being previewed: it resets
        /// the text, closes the handler and deletes the kept temporary directory.
        /// previewController.Close is then called once more, whichever item was unselected.
        /// </summary>
        private Task OnListItemUnselected(ListItem.Unselected unselected)
        {
            _logger.ForDebugEvent().Message("{path}", unselected.ListItem.Item.Path).Log();

            var previewController = GetPreviewController();
            if (previewController != null)
            {
                if (unselected.ListItem.Item.Equals(_previewListItem?.Item))
                {
                    PreviewText = "プレビューを表示するファイルを選択します。";

                    previewController.Close();

                    if (_previewTempPath != null)
                    {
                        try
                        {
                            Directory.Delete(_previewTempPath, true);
                        }
                        catch (Exception e)
                        {
                            _logger.ForWarnEvent().Exception(e).Log();
                        }
                        _previewTempPath = null;
                    }
                    _previewListItem = null;
                }

                previewController.Close();
            }

            return Task.CompletedTask;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Brings TreeItems in line with the drive list from App.Model through
        /// CollectionUtil.Patch. Entries are compared with FileSystemItem.CompareTo, new entries
        /// get a TreeItem on the shared Router, and matched TreeItems receive the fresh
        /// FileSystemItem.
        /// </summary>
        private async Task UpdateDriveTreeItems()
        {
            var oldList = TreeItems;
            var newList = await App.Model.LoadDriveItems();
            CollectionUtil.Patch(oldList, newList,
                (TreeItem treeItem, FileSystemItem item) =>
                {
                    return treeItem.Item.CompareTo(item);
                },
                (FileSystemItem item) =>
                {
                    return new TreeItem(Router, item);
                },
                (TreeItem treeItem, FileSystemItem item) =>
                {
                    treeItem.Item = item;
                });
        }

        private TreeItem FindDriveTreeItem(FileSystemDrive drive)
        {
            // Null when no drive tree item matches, e.g. a favourite on a drive not connected.
            return TreeItems.FirstOrDefault(treeItem => treeItem.Item.Drive == drive);
        }

        /// <summary>
        /// Searches from the tree item of the item's drive. Returns null when that drive is not in
        /// the tree, otherwise whatever Find returns, whose Found flag callers must also check.
        /// </summary>
        private async Task<TreeItem.FindResult> FindTreeItem(FileSystemItem item, bool forceReopen)
        {
            var driveTreeItem = FindDriveTreeItem(item.Drive);
            if (driveTreeItem != null)
            {
                return await driveTreeItem.Find(item.Path, forceReopen);
            }
            return null;
        }

        /// <summary>
        /// A null ParentPath means there is no parent to find, and the null result sends
        /// UpFolderExecute to the home view.
        /// </summary>
        private async Task<TreeItem.FindResult> FindParentTreeItem(FileSystemItem item, bool forceReopen)
        {
            var parentPath = item.ParentPath;
            if (parentPath == null)
            {
                return null;
            }
            var driveTreeItem = FindDriveTreeItem(item.Drive);
            if (driveTreeItem != null)
            {
                return await driveTreeItem.Find(parentPath, forceReopen);
            }
            return null;
        }

        /// <summary>
        /// Collects the FileSystemItems of expanded nodes from every drive subtree.
        /// ApplyExpandedTreeItems matches them against the reloaded tree through the set's
        /// equality.
        /// </summary>
        private HashSet<FileSystemItem> CollectExpandedTreeItems()
        {
            var set = new HashSet<FileSystemItem>();
            foreach (var treeItem in TreeItems)
            {
                treeItem.CollectExpanded(set);
            }
            return set;
        }

        private async Task ApplyExpandedTreeItems(ISet<FileSystemItem> set, bool forceReopen)
        {
            foreach (var treeItem in TreeItems)
            {
                await treeItem.ApplyExpanded(set, forceReopen);
            }
        }

        /// <summary>
        /// Rebuilds the path box suggestions from the items just listed: drives and directories not
        /// on a virtual drive, keyed by GetSuggestionPath. The current path is empty for the home
        /// view and for a virtual drive, and is set last, after the suggestions are in place. When
        /// two items share a suggestion path, _suggestionItems keeps the later one while both
        /// appear in PathSuggestions.
        /// </summary>
        private void UpdatePathSuggestions(List<FileSystemItem> items)
        {
            var currentPath = ParentItem == null || ParentItem.Drive.Type == "virtual" ? "" : ParentItem.GetSuggestionPath();

            _logger.ForDebugEvent().Message("{currentPath}", currentPath).Log();

            PathSuggestions.Clear();
            _suggestionItems.Clear();
            foreach (var item in items)
            {
                if (item.Type == "drive" || item.Type == "directory")
                {
                    if (item.Drive.Type != "virtual")
                    {
                        var itemPath = item.GetSuggestionPath();
                        PathSuggestions.Add(itemPath);
                        _suggestionItems[itemPath] = item;
                    }
                }
            }

            CurrentPath = currentPath;
        }

        /// <summary>
        /// Goes to a chosen suggestion. A path missing from _suggestionItems makes the indexer
        /// throw KeyNotFoundException, which the catch ignores, and a null entry is ignored too.
        /// The tree item is then selected and listed with _isUpdating raised, as in
        /// OnListItemOpened.
        /// </summary>
        public async Task OpenSuggestion(string suggestionPath)
        {
            FileSystemItem item;
            try
            {
                item = _suggestionItems[suggestionPath];
                if (item == null)
                {
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }

            using (new Scoped(delegate { _isUpdating = false; }))
            {
                _isUpdating = true;

                var found = await FindTreeItem(item, false);
                if (found != null && found.Found)
                {
                    found.TreeItem.IsSelected = true;
                    await UpdateListItems(item);
                }
            }
        }

        /// <summary>
        /// Searches depth-first in pre-order: each child is tested before its own subtree, and a
        /// child's whole subtree is searched before the next sibling. Returns the first match, or
        /// null, also for a null parent. UpdateListItems uses it to reach the ScrollViewer inside
        /// the list view.
        /// </summary>
        public static T FindDescendant<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t)
                {
                    return t;
                }
                var descendant = FindDescendant<T>(child);
                if (descendant != null)
                {
                    return descendant;
                }
            }
            return null;
        }

        /// <summary>
        /// The single loader of the list. It clears ListItems when the parent changes and loads the
        /// children, or for home the drives other than virtual ones. It sorts them, clears the list
        /// again if the sort changed since the last patch, and patches ListItems. Finally it
        /// refreshes the path suggestions and scrolls the list back to the top left.
        /// </summary>
        private async Task UpdateListItems(FileSystemItem parentItem)
        {
            _logger.ForDebugEvent().Message("{parentPath} {newParentPath}", ParentItem?.Path, parentItem?.Path).Log();

            // Clearing on a folder change means Patch never matches entries across folders. When
            // the same folder is reloaded, as on refresh, the existing ListItems are left for
            // Patch to reconcile.
            if (ParentItem != parentItem)
            {
                ListItems.Clear();
            }
            // Set before loading, so if loading fails below, ParentItem already points at the new
            // folder while the list may be empty.
            ParentItem = parentItem;

            List<FileSystemItem> items = null;
            try
            {
                if (ParentItem == null)
                {
                    items = (await App.Model.LoadDriveItems()).Where(item => !(item.Type == "drive" && item.Drive.Type == "virtual")).ToList();
                }
                else
                {
                    items = await ParentItem.LoadItems();
                }
            }
            catch (Exception ex)
            {
                _logger.ForWarnEvent().Exception(ex).Log();
                Router.Send(new ErrorMessage("フォルダを開けませんでした。" + ex.Message));
                return;
            }

            // Maps the label in SortKind to the key CompareToImpl takes; an unknown label stays
            // "name". Example: SortKind "サイズ" with SortDir "降順" sorts by "size" with sortAsc
            // false.
            string sortKind = "name";
            switch (SortKind)
            {
                case "名前":
                    sortKind = "name";
                    break;
                case "更新日時":
                    sortKind = "modified";
                    break;
                case "種類":
                    sortKind = "type";
                    break;
                case "サイズ":
                    sortKind = "size";
                    break;
            }

            var sortAsc = SortDir == "昇順";
            items.Sort((a, b) => a.CompareToImpl(b, sortKind, sortAsc));

            // Patch compares with the same sortKind and sortAsc as the sort above. After a sort
            // change the old entries are in another order, so the list is cleared and rebuilt
            // instead of patched.
            if (SortKind != SortKindPrev || SortDir != SortDirPrev)
            {
                ListItems.Clear();
                SortKindPrev = SortKind;
                SortDirPrev = SortDir;
            }

            CollectionUtil.Patch(ListItems, items,
                (ListItem listItem, FileSystemItem item) =>
                {
                    return listItem.Item.CompareToImpl(item, sortKind, sortAsc);
                },
                (FileSystemItem item) =>
                {
                    return new ListItem(Router, item);
                },
                (ListItem listItem, FileSystemItem item) =>
                {
                    listItem.Item = item;
                });

            UpdatePathSuggestions(items);

            if (OwnerWindow is MainWindow mw)
            {
                var sc = FindDescendant<ScrollViewer>(mw.ListView);
                if (sc != null)
                {
                    // Scrolls to the start, so a new or resorted list does not open at the old
                    // scroll position.
                    sc.ScrollToHorizontalOffset(0);
                    sc.ScrollToVerticalOffset(0);
                }
            }
        }

        /// <summary>
        /// Logs in to the cloud service at Settings.Default.BaseUri and adds it as a drive named
        /// after the username. The portal and share-config requests run first, so any exception
        /// they throw reaches the catch before anything is stored. If a drive for this username
        /// already exists, the call ends without saving credentials again. New credentials are
        /// saved only when addCredentials is true.
        /// </summary>
        private async Task Connect(string username, string password, bool addCredentials = true)
        {
            try
            {
                var client = new Client(Settings.Default.BaseUri, username, password);
                await client.GetCurrentPortal();
                await client.CheckShareConfig();

                var drive = App.Model.FindDrive("cloud", username);
                if (drive != null)
                {
                    return;
                }

                if (addCredentials)
                {
                    Settings.Default.Credentials.Add(CredUtil.Encode(username, password));
                    Settings.Default.Save();
                }

                // Keeps OnDrivesChanged from reloading for the AddDrive below; the tree, and the
                // home list if it is showing, are updated once here.
                using (new Scoped(delegate { _isUpdating = false; }))
                {
                    _isUpdating = true;

                    var cloudDrive = new FileSystemDrive(new CloudFileSystemService(client), username);
                    App.Model.AddDrive(cloudDrive);
                    await UpdateDriveTreeItems();
                    if (ParentItem == null)
                    {
                        await UpdateListItems(null);
                    }
                }
            }
            catch (Exception e)
            {
                Router.Send(new ErrorMessage("サーバに接続できませんでした。" + e.Message));
            }
        }

        /// <summary>
        /// Handles every New menu entry by its Tag. "folder" goes to NewFolderExecute, and "txt"
        /// and "bmp" are built in. Any other tag works only if _shellNewItems has an entry for it
        /// whose Data is a string; otherwise the click does nothing. Creation is refused on the
        /// home view and on the favorites view.
        /// </summary>
        private async void NewMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedTreeItem == null)
            {
                Router.Send(new ErrorMessage("ホームでは新規作成できません。"));
                return;
            }
            if (IsListViewFavorites)
            {
                Router.Send(new ErrorMessage("お気に入りでは新規作成できません。"));
                return;
            }
                
            if (sender is MenuItem menuItem)
            {
                if (menuItem.Tag is string extension)
                {
                    _logger.ForDebugEvent().Message("{tag}", extension).Log();

                    if (extension == "folder")
                    {
                        await NewFolderExecute(null);
                    }
                    else if ((_shellNewItems.TryGetValue(extension, out var shellNewItem) && shellNewItem.Data is string) ||
                        extension == "txt" || extension == "bmp")
                    {
                        string name;
                        string ext;
                        string data;

                        if (extension == "txt")
                        {
                            name = "テキスト ドキュメント";
                            ext = ".txt";
                            data = "";
                        }
                        else if (extension == "bmp")
                        {
                            name = "ビットマップ イメージ";
                            ext = ".bmp";
                            data = "";
                        }
                        else
                        {
                            name = shellNewItem.Name;
                            ext = shellNewItem.Extension;
                            data = (string)shellNewItem.Data;
                        }

                        // An empty data string is replaced by the path of a new, empty temporary
                        // file, and that string is what SaveItem receives below. The built-in txt
                        // and bmp entries always take this route.
                        if (data == "")
                        {
                            data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("D"));
                            File.Create(data).Dispose();
                        }

                        var parentItem = _selectedTreeItem.Item;
                        var title = Properties.Resources.NewFile;
                        string result = null;

                        string path;
                        string defaultName;

                        // Asks for a name until one can be used. The first round offers
                        // GenerateName's suggestion for "新規" plus the type name; later rounds show
                        // again what the user typed. A clash offers overwrite (leave the loop and
                        // save over it), a new name (ask again) or cancel (return).
                        while (true)
                        {
                            if (result == null)
                            {
                                defaultName = await parentItem.GenerateName("新規" + name, ext);
                            }
                            else
                            {
                                defaultName = result;
                            }

                            var inputBox = new InputBoxWindow(title,
                                "ファイルの名前を入力してください。", defaultName, 0, defaultName.LastIndexOf('.'));
                            var dialogResult = inputBox.ShowDialog();
                            if (dialogResult != true)
                            {
                                return;
                            }
                            result = inputBox.InputValue;
                            if (string.IsNullOrEmpty(result))
                            {
                                return;
                            }
                            if (!FileSystemUtil.CheckName(result))
                            {
                                Router.Send(new ErrorMessage("不正なファイルの名前が入力されました。"));
                                return;
                            }

                            path = parentItem.MakeChildPath(result);
                            _logger.ForDebugEvent().Message("{path}", path).Log();
                            if (await parentItem.Service.Exists(path))
                            {
                                var cw = new OverwritePromptWindow(
                                    "ファイルの上書き確認", "既に存在しているファイルの名前が入力されました。ファイルを上書きしますか？　新しい名前を入力しますか？");

                                cw.ShowDialog();

                                if (cw.PromptResult == "NewName")
                                {
                                    continue;
                                }
                                else if (cw.PromptResult != "Overwrite")
                                {
                                    return;
                                }
                            }
                            break;
                        }

                        // A new FileSystemItem of Type "file" is made for the target on the
                        // parent's drive and saved through its service. An error is reported, and
                        // the refresh runs anyway.
                        var item = new FileSystemItem(parentItem.Drive, "file", path, result);
                        try
                        {
                            await item.Service.SaveItem(item, data);
                        }
                        catch (Exception ex)
                        {
                            Router.Send(new ErrorMessage("新規ファイル作成でエラーが発生しました。" + ex.Message));
                        }
                        await RefreshExecute(null);
                    }
                }
            }
        }

        /// <summary>
        /// The icon is FileInfo's IconBitmap for the given type and name, shown at size by size
        /// pixels, 16 by default.
        /// </summary>
        private void SetMenuItemIcon(MenuItem menuItem, string type, string name, int size = 16)
        {
            menuItem.Icon = new Image()
            {
                Source = new FileInfo(type, name, name).IconBitmap,
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
            };
        }

        public void UpdateNewMenuItem(MenuItem parentMenuItem)
        {
            UpdateNewMenuItem(parentMenuItem.Items);
        }

        /// <summary>
        /// Rebuilds the New entries in a given collection: folder, text and bitmap first, then each
        /// ShellNewItem of Kind "FileName" in the order Load returns them. _shellNewItems is
        /// cleared together with the items. When two entries share an extension, the dictionary
        /// keeps the later one while both menu entries remain.
        /// </summary>
        public void UpdateNewMenuItem(ItemCollection items)
        {
            _shellNewItems.Clear();
            items.Clear();

            var folderMenuItem = new MenuItem() { Header = Properties.Resources.NewFolder, Tag = "folder" };
            SetMenuItemIcon(folderMenuItem, "directory", "新規フォルダ", 16);
            folderMenuItem.Click += NewMenuItem_Click;
            items.Add(folderMenuItem);

            var txtMenuItem = new MenuItem() { Header = "テキスト ドキュメント", Tag = "txt" };
            SetMenuItemIcon(txtMenuItem, "file", "file.txt", 16);
            txtMenuItem.Click += NewMenuItem_Click;
            items.Add(txtMenuItem);

            var bmpMenuItem = new MenuItem() { Header = "ビットマップ イメージ", Tag = "bmp" };
            SetMenuItemIcon(bmpMenuItem, "file", "file.bmp", 16);
            bmpMenuItem.Click += NewMenuItem_Click;
            items.Add(bmpMenuItem);

            foreach (var item in ShellNewItem.Load())
            {
                if (item.Kind == "FileName")
                {
                    _shellNewItems[item.Extension] = item;
                    var menuItem = new MenuItem() { Header = item.Name, Tag = item.Extension };
                    SetMenuItemIcon(menuItem, "file", "新規" + item.Name + item.Extension, 16);
                    menuItem.Click += NewMenuItem_Click;
                    items.Add(menuItem);
                }
            }
        }

        public void UpdateNewMenu()
        {
            UpdateNewMenuItem(_newMenu.Items);
        }

        /// <summary>
        /// Lists the files in the user's SendTo folder, skipping hidden ones. Each entry is titled
        /// with the file name without extension and keeps the full path in Tag for
        /// SendToMenuItem_Click.
        /// </summary>
        public void UpdateSendToMenuItem(MenuItem parentMenuItem)
        {
            parentMenuItem.Items.Clear();
            foreach (var file in Directory.EnumerateFiles(Environment.GetFolderPath(Environment.SpecialFolder.SendTo)))
            {
                _logger.ForDebugEvent().Message("{file}", file).Log();
                if ((File.GetAttributes(file) & FileAttributes.Hidden) != 0)
                {
                    continue;
                }
                var menuItem = new MenuItem() { Header = Path.GetFileNameWithoutExtension(file), Tag = file };
                SetMenuItemIcon(menuItem, "file", file, 16);
                menuItem.Click += SendToMenuItem_Click;
                parentMenuItem.Items.Add(menuItem);
            }
        }

        /// <summary>
        /// Hands the selected local items to the SendTo entry through its drop target, as the shell
        /// does.
        /// </summary>
        private void SendToMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem { Tag: string target } && OwnerWindow is MainWindow mw)
            {
                // Only items on local drives are passed on; if none remain, nothing happens.
                var paths = mw.ListView.SelectedItems.OfType<ListItem>()
                    .Where(listItem => listItem.Item.Drive.Type == "local")
                    .Select(listItem => listItem.Item.Path)
                    .ToArray();
                if (paths.Length == 0)
                {
                    return;
                }
                try
                {
                    // The SendTo file is bound to its IDropTarget handler, and a FileDrop
                    // DataObject of the paths is offered with DragEnter and then dropped, allowing
                    // copy, move or link. A failing HRESULT from either call throws through
                    // ThrowIfFailed and is reported. The releasers free both COM objects when
                    // their using blocks end.
                    var item = Shell32.SHCreateItemFromParsingName<Shell32.IShellItem>(target);
                    using (var itemReleaser = Vanara.InteropServices.ComReleaserFactory.Create(item))
                    {
                        var bhidSFUIObject = new Guid("3981E225-F559-11D3-8E3A-00C04F6837D5");
                        var riid = typeof(Ole32.IDropTarget).GUID;
                        var dropTarget = (Ole32.IDropTarget)item.BindToHandler(null, ref bhidSFUIObject, ref riid);
                        using (var dropTargetReleaser = Vanara.InteropServices.ComReleaserFactory.Create(dropTarget))
                        {
                            var dataObject = new DataObject(DataFormats.FileDrop, paths);
                            var effect = Ole32.DROPEFFECT.DROPEFFECT_COPY | Ole32.DROPEFFECT.DROPEFFECT_MOVE | Ole32.DROPEFFECT.DROPEFFECT_LINK;
                            dropTarget.DragEnter(dataObject, default, default, ref effect).ThrowIfFailed();
                            dropTarget.Drop(dataObject, default, default, ref effect).ThrowIfFailed();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Router.Send(new ErrorMessage("送るの実行でエラーが発生しました。" + ex.Message));
                }
            }
        }

        /// <summary>
        /// Opens the item saved by UpdateOpenWithMenuItem with the OpenWithItem stored in the
        /// clicked entry's Tag; failures are reported.
        /// </summary>
        private async void OpenWithMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _logger.ForDebugEvent().Message("{path}", _openWithFileSystemItem.Path).Log();

            if (sender is MenuItem menuItem)
            {
                if (menuItem.Tag is OpenWithItem tag)
                {
                    try
                    {
                        _logger.ForDebugEvent().Message("{tag}", tag).Log();

                        await _openWithFileSystemItem.OpenItem(tag);
                    }
                    catch (Exception ex)
                    {
                        Router.Send(new ErrorMessage("ファイルを開けませんでした。" + ex.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Fills the Open with submenu for one ListItem from OpenWithItem.Load for its extension.
        /// Handlers without a UIName are skipped. Handlers without an icon are skipped too, because
        /// the entry is added only inside the icon check. When no entry was added, including when
        /// parameter is not a ListItem, the submenu is disabled and the saved item cleared.
        /// </summary>
        public void UpdateOpenWithMenuItem(MenuItem parentMenuItem, object parameter)
        {
            var items = parentMenuItem.Items;
            items.Clear();

            if (parameter is ListItem item)
            {
                _openWithFileSystemItem = item.Item;

                var extension = Path.GetExtension(item.Item.Name);

                _logger.ForDebugEvent().Message("{listItem} {extension}", item, extension).Log();

                var openWithItems = OpenWithItem.Load(extension);
                if (openWithItems.Count > 0)
                {
                    foreach (var openWithItem in openWithItems)
                    {
                        if (openWithItem.UIName == null || openWithItem.UIName == string.Empty)
                        {
                            continue;
                        }

                        var menuItem = new MenuItem() { Header = openWithItem.UIName, Tag = openWithItem };

                        var bitmap = openWithItem.CreateBitmapSourceFromIcon();
                        if (bitmap != null)
                        {
                            menuItem.Icon = new Image()
                            {
                                Source = bitmap,
                                Width = 16,
                                Height = 16,
                                Stretch = Stretch.Uniform,
                            };
                            menuItem.Click += OpenWithMenuItem_Click;
                            items.Add(menuItem);
                        }
                    }
                }
            }

            if (items.Count > 0)
            {
                parentMenuItem.IsEnabled = true;
            }
            else
            {
                _openWithFileSystemItem = null;
                parentMenuItem.IsEnabled = false;
            }
        }

        /// <summary>
        /// Resets all four headers to their plain resource text, then adds the direction arrow to
        /// the sorted column only. Example: SortKind 更新日時 with SortDir 降順 gives
        /// DetailHeaderDateModified followed by " ▼"; any other direction gives " ▲".
        /// </summary>
        public void UpdateGridViewColumnHeader()
        {
            var dir = SortDir == "降順" ? " ▼" : " ▲";

            DetailHeaderName = Properties.Resources.Name;
            DetailHeaderDateModified = Resources.DateModified;
            DetailHeaderType = Resources.Type;
            DetailHeaderSize = Resources.Size;

            switch (SortKind)
            {
                case "名前":
                    DetailHeaderName += dir;
                    break;
                case "更新日時":
                    DetailHeaderDateModified += dir;
                    break;
                case "種類":
                    DetailHeaderType += dir;
                    break;
                case "サイズ":
                    DetailHeaderSize += dir;
                    break;
            }
        }

        /// <summary>
        /// Maps the column tag to a sort label. Clicking the column already sorted flips the
        /// direction, and clicking another column changes the kind and keeps the direction. The
        /// matching sort menu entry is checked directly, without the toggle logic of
        /// OnSortKindClick and OnSortDirClick. The list is then reloaded and the choice saved. An
        /// unknown tag changes nothing.
        /// </summary>
        public async Task GridViewColumnHeader_Click(string tag)
        {
            _logger.ForDebugEvent().Message("{tag} {SortKind} {SortDir}", tag, SortKind, SortDir).Log();

            string kind = null;
            switch (tag)
            {
                case "Name":
                    kind = "名前";
                    break;
                case "DateModified":
                    kind = "更新日時";
                    break;
                case "Type":
                    kind = "種類";
                    break;
                case "Size":
                    kind = "サイズ";
                    break;
            }
            if (kind != null)
            {
                MenuItem menuItem = null;
                if (SortKind == kind)
                {
                    // Example: SortDir 昇順 becomes 降順. Every direction entry is unchecked, and only
                    // the one with that header is checked again.
                    var newSortDir = SortDir == "昇順" ? "降順" : "昇順";
                    bool pastSeparator = false;
                    foreach (var item in _sortMenu.Items)
                    {
                        if (item is Separator)
                        {
                            pastSeparator = true;
                        }
                        if (pastSeparator)
                        {
                            if (item is MenuItem mi)
                            {
                                if (mi.Header is string hs)
                                {
                                    mi.IsChecked = false;
                                    if (hs == newSortDir)
                                    {
                                        menuItem = mi;
                                    }
                                }
                            }
                        }
                    }
                    if (menuItem != null)
                    {
                        menuItem.IsChecked = true;
                        SortDir = newSortDir;
                        if (_selectedTreeItem == null)
                        {
                            await UpdateListItems(null);
                        }
                        else
                        {
                            await UpdateListItems(_selectedTreeItem.Item);
                        }
                        Settings.Default.SortDir = SortDir;
                        Settings.Default.Save();
                    }
                }
                else
                {
                    foreach (var item in _sortMenu.Items)
                    {
                        if (item is Separator)
                        {
                            break;
                        }
                        if (item is MenuItem mi)
                        {
                            if (mi.Header is string hs)
                            {
                                mi.IsChecked = false;
                                if (hs == kind)
                                {
                                    menuItem = mi;
                                }
                            }
                        }
                    }
                    if (menuItem != null)
                    {
                        menuItem.IsChecked = true;
                        SortKind = kind;
                        if (_selectedTreeItem == null)
                        {
                            await UpdateListItems(null);
                        }
                        else
                        {
                            await UpdateListItems(_selectedTreeItem.Item);
                        }
                        Settings.Default.SortKind = SortKind;
                        Settings.Default.Save();
                    }
                }
            }
        }

        /// <summary>
        /// Created only in EnterDeveloperMode and not announced through PropertyChanged. Bindings
        /// made before then see null; the menu items added there receive the commands directly.
        /// </summary>
        public AsyncRelayCommand<object> DeveloperToolCommand { get; set; }

        public AsyncRelayCommand<object> FileSystemObserverCommand { get; set; }

        public Task DeveloperToolExecute(object parameter)
        {
            var viewModel = new DevToolViewModel();
            var window = new DevToolWindow(viewModel);
            window.Show();
            return Task.CompletedTask;
        }

        public Task FileSystemObserverExecute(object parameter)
        {
            var viewModel = new FileSystemObserverViewModel();
            var window = new FileSystemObserverWindow(viewModel);
            window.Show();
            return Task.CompletedTask;
        }

        /// <summary>
        /// 0 or 1, swapped with Interlocked.Exchange so the developer entries are added at most
        /// once.
        /// </summary>
        private int _developerMode = 0;

        /// <summary>
        /// Lowercase, dot-prefixed extensions compared with plain string equality; HandleThumbnail
        /// lowercases the extension before checking.
        /// </summary>
        private readonly static string[] SupportedImageExtensions = new string[] { ".bmp", ".jpg", ".jpeg", ".png", ".gif", ".tif", ".tiff", ".ico", ".wdp", ".hdp" };

        /// <summary>
        /// A second call finds the flag already at 1 and returns, so the separator and the two
        /// entries are added to the main menu only once.
        /// </summary>
        public void EnterDeveloperMode()
        {
            if (Interlocked.Exchange(ref _developerMode, 1) == 1)
            {
                return;
            }
            _logger.ForDebugEvent().Message("Entering developer mode").Log();
            if (DeveloperToolCommand == null)
            {
                DeveloperToolCommand = new AsyncRelayCommand<object>(DeveloperToolExecute);
            }
            if (FileSystemObserverCommand == null)
            {
                FileSystemObserverCommand = new AsyncRelayCommand<object>(FileSystemObserverExecute);
            }
            _mainMenu.Items.Add(new Separator());
            _mainMenu.Items.Add(IconFontUtil.MakeMenuItem("\xEC7A", "開発者用ツール", DeveloperToolCommand));
            _mainMenu.Items.Add(IconFontUtil.MakeMenuItem("\xE8FD", "ファイル監視", FileSystemObserverCommand));
        }
    }
}
