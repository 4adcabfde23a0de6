/*
 * Represents one folder node in a tree of FileSystemItem that loads its children on demand. A node
 * whose children are not loaded holds a single dummy child with a null Item. Open loads the
 * subfolders through Item.LoadItems, and Close discards them and puts the dummy back. Changes are
 * announced as message objects through the shared MessageRouter, and Expand waits for the Opened
 * message to know that loading finished. Find walks down a path while expanding nodes, and
 * CollectExpanded with ApplyExpanded save and reapply which nodes are open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using NLog;

namespace home_file_manager
{
    public class TreeItem : INotifyPropertyChanged
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly MessageRouter _router;
        private bool _isSelected;
        private bool _isExpanded;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A null item creates a dummy, whose Items stays null. Items with a non-null Link get no
        /// dummy, so they start with an empty child list.
        /// </summary>
        public TreeItem(MessageRouter router, FileSystemItem item)
        {
            _router = router;
            Item = item;
            if (Item != null)
            {
                Items = new ObservableCollection<TreeItem>();
                if (Item.Link == null)
                    Items.Add(MakeDummy());
            }
        }

        /// <summary>
        /// Message types sent through _router. Each carries the node it concerns, and Opened also
        /// carries the exception from a failed load, or null on success.
        /// </summary>
        public class Expanded
        {
            public TreeItem TreeItem { get; }
            public Expanded(TreeItem treeItem)
            {
                this.TreeItem = treeItem;
            }
        }

        public class Collapsed
        {
            public TreeItem TreeItem { get; }
            public Collapsed(TreeItem treeItem)
            {
                this.TreeItem = treeItem;
            }
        }

        public class Opened
        {
            public TreeItem TreeItem { get; }
            public Exception? Exception { get; }
            public Opened(TreeItem treeItem, Exception? exception)
            {
                this.TreeItem = treeItem;
                this.Exception = exception;
            }
        }

        public class Selected
        {
            public TreeItem TreeItem { get; }
            public Selected(TreeItem treeItem)
            {
                this.TreeItem = treeItem;
            }
        }

        public class Unselected
        {
            public TreeItem TreeItem { get; }
            public Unselected(TreeItem treeItem)
            {
                this.TreeItem = treeItem;
            }
        }

        public FileSystemItem Item { get; set; }

        public string Name { get => Item.Name; }

        public ImageSource? IconImage
        {
            get
            {
                // Virtual drives get a glyph from the icon font at size 16; all other items use
                // the bitmap from Item.Info.
                if (Item.Type == "drive" && Item.Drive.Type == "virtual")
                {
                    return IconFontUtil.MakeDrawingImage("\uE728", 16);
                }
                return Item.Info.IconBitmap;
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            // SelectedDateTime is stamped only on a false-to-true change and cleared only on a
            // true-to-false change, so setting true again keeps the first time.
            set
            {
                _logger.ForDebugEvent().Message("{isSelected} {value} {path}", _isSelected, value, Item.Path).Log();
                if (_isSelected)
                {
                    if (!value)
                        SelectedDateTime = null;
                }
                else if (value)
                    SelectedDateTime = DateTime.Now;
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            // Expanding removes the dummy at once, so the placeholder row is not shown while
            // loading. PropertyChanged is raised even when the value is unchanged.
            set
            {
                _isExpanded = value;
                if (_isExpanded && ContainsDummy())
                    Items.Clear();
                OnPropertyChanged("IsExpanded");
            }
        }

        public DateTime? SelectedDateTime { get; set; }

        public ObservableCollection<TreeItem> Items { get; }

        public async Task OnExpanded()
        {
            _logger.ForDebugEvent().Message("{path}", Item.Path).Log();
            await Open();
            await _router.SendAsync(new Expanded(this));
        }

        public async Task OnCollapsed()
        {
            _logger.ForDebugEvent().Message("{path}", Item.Path).Log();
            Close();
            await _router.SendAsync(new Collapsed(this));
        }

        public async Task OnSelected()
        {
            _logger.ForDebugEvent().Message("{path}", Item.Path).Log();
            await _router.SendAsync(new Selected(this));
        }

        public async Task OnUnselected()
        {
            _logger.ForDebugEvent().Message("{path}", Item.Path).Log();
            await _router.SendAsync(new Unselected(this));
        }

        void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Loads the children, keeps only folders, and reconciles Items with them through
        /// CollectionUtil.Patch. Patch receives a CompareTo comparer, a factory for new nodes and
        /// an updater that swaps in the fresh FileSystemItem. On failure the node collapses and
        /// Opened is still sent with the exception, so a waiting Expand resumes.
        /// </summary>
        public async Task Open()
        {
            _logger.ForDebugEvent().Message("{path}", Item.Path).Log();
            try
            {
                if (ContainsDummy())
                {
                    Items.Clear();
                }
                CollectionUtil.Patch(Items, (await Item.LoadItems()).Where(item => item.IsFolder).ToList(), (treeItem, item) => treeItem.Item.CompareTo(item), item => new TreeItem(_router, item), (treeItem, item) => treeItem.Item = item);
                await _router.SendAsync(new Opened(this, null));
            }
            catch (Exception ex)
            {
                _logger.ForWarnEvent().Exception(ex).Log();
                IsExpanded = false;
                await _router.SendAsync(new Opened(this, ex));
            }
        }

        /// <summary>
        /// Discards the loaded children. The dummy is restored only when Link is null, matching the
        /// constructor.
        /// </summary>
        private void Close()
        {
            _logger.ForDebugEvent().Message("{path}", Item.Path).Log();
            Items.Clear();
            if (Item.Link == null)
            {
                Items.Add(MakeDummy());
            }
        }

        /// <summary>
        /// Registers the Opened handler before triggering the load so the message cannot be missed;
        /// the Scoped wrapper unregisters it on exit. An expanded node is reloaded directly with
        /// Open. Otherwise this only sets IsExpanded and relies on whatever reacts to the expansion
        /// to call Open. Item is compared with ==, so only this node's Opened ends the wait.
        /// </summary>
        private async Task Expand(bool forceReopen)
        {
            if (IsExpanded && !forceReopen)
                return;
            var completion = new TaskCompletionSource<bool>();
            async Task handler(Opened opened)
            {
                if (opened.TreeItem.Item == Item)
                    completion.SetResult(true);
            }
            using (new Scoped(() => _router.UnregisterAsync<Opened>(handler)))
            {
                _router.RegisterAsync<Opened>(handler);
                if (IsExpanded)
                    await Open();
                else
                    IsExpanded = true;
                await completion.Task;
            }
        }

        private StringComparison GetStringComparison()
        {
            return StringComparison.OrdinalIgnoreCase;
        }

        /// <summary>
        /// Returns 2 when path equals this item's path, 1 when it lies below this item but no
        /// descendant matches exactly, and 0 when it lies outside; comparisons ignore case. Each
        /// node on the route is appended to treeItems and expanded before its children are
        /// searched. For example, a path two levels down appends this node, the child and the
        /// grandchild, and returns 2.
        /// </summary>
        private async Task<int> FindImpl(string path, IList<TreeItem> treeItems, bool forceReopen)
        {
            if (string.Equals(path, Item.Path, GetStringComparison()))
            {
                treeItems.Add(this);
                return 2;
            }
            if (path.StartsWith(Item.Service.AppendSeparator(Item.Path), GetStringComparison()))
            {
                treeItems.Add(this);
                await Expand(forceReopen);
                foreach (var treeItem in Items.Where(treeItem => !treeItem.IsDummy()))
                {
                    var result = await treeItem.FindImpl(path, treeItems, forceReopen);
                    if (result > 0)
                        return result;
                }
                return 1;
            }
            return 0;
        }

        public class FindResult
        {
            public bool Found { get; }
            public List<TreeItem> TreeItems { get; }
            public TreeItem TreeItem => TreeItems.Last();
            public FindResult(bool found, List<TreeItem> treeItems)
            {
                this.Found = found;
                this.TreeItems = treeItems;
            }
        }

        /// <summary>
        /// Null means the path is not under this node. Otherwise TreeItems lists the route from
        /// this node, and Found tells whether its last entry is the exact target or only the
        /// deepest matching ancestor.
        /// </summary>
        public async Task<FindResult?> Find(string path, bool forceReopen)
        {
            List<TreeItem> items = new List<TreeItem>();
            var result = await FindImpl(path, items, forceReopen);
            switch (result)
            {
                case 1: return new FindResult(false, items);
                case 2: return new FindResult(true, items);
            }
            return null;
        }

        /// <summary>
        /// Recurses into every non-dummy child whatever this node's own state, so expanded nodes
        /// under a collapsed parent with loaded children are also recorded.
        /// </summary>
        public void CollectExpanded(ISet<FileSystemItem> set)
        {
            if (IsExpanded)
            {
                set.Add(Item);
            }
            foreach (var treeItem in Items.Where(treeItem => !treeItem.IsDummy()))
            {
                treeItem.CollectExpanded(set);
            }
        }

        /// <summary>
        /// The parent is handled before its children so that Expand has loaded the children the
        /// loop then visits.
        /// </summary>
        public async Task ApplyExpanded(ISet<FileSystemItem> set, bool forceReopen)
        {
            if (set.Contains(Item))
            {
                await Expand(forceReopen);
            }
            foreach (var treeItem in Items.Where(treeItem => !treeItem.IsDummy()))
            {
                await treeItem.ApplyExpanded(set, forceReopen);
            }
        }

        private TreeItem MakeDummy()
        {
            return new TreeItem(_router, null);
        }

        private bool IsDummy()
        {
            return Item == null;
        }

        private bool ContainsDummy()
        {
            return Items.Any(treeItem => treeItem.IsDummy());
        }
    }
}
