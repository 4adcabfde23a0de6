/*
 * Connects a MainViewModel to the window and sends input from the folder tree, the file list and a
 * three-column grid into it. A drag over MainGrid attaches a DragAdorner that follows the cursor
 * and records the item under it in a DataTransfer. That item can expand tree folders or open list
 * folders after a hover delay, and the final target goes to DropCommand. A polling timer, DragOver
 * bounds checks and the view model's drag-result message remove the adorner. The file list also
 * has rubber-band selection, kept apart from dragging items. Column widths and window size are
 * clamped by FixGridWidths and saved to Settings.Default, with resizes saved through a 500 ms
 * debounce timer.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace home_file_manager
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// <para>logger</para>
        /// </summary>
        private static readonly NLog.Logger _logger =
            NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// <para>drag adorner object</para>
        /// </summary>
        private DragAdorner? _dragAdorner;

        /// <summary>
        /// <para>drag cursor polling timer</para>
        /// </summary>
        private DispatcherTimer? _dragTimer;

        /// <summary>
        /// <para>drag start position in ListViewItem</para>
        /// </summary>
        private Point? _listViewItemDragStart = null;

        /// <summary>
        /// <para>selection start position in ListView</para>
        /// </summary>
        private Point? _listViewSelectionStart;

        /// <summary>
        /// <para>drag selection adorner layer in ListView</para>
        /// </summary>
        private AdornerLayer? _listViewSelectionAdornerLayer;

        /// <summary>
        /// <para>drag selection adorner in ListView</para>
        /// </summary>
        private RubberBandAdorner? _listViewSelectionAdorner;

        /// <summary>
        /// <para>drag start position in TreeView.Item</para>
        /// </summary>
        private Point? _treeViewItemDragStart;

        /// <summary>
        /// Set in Window_Loaded, not in the constructor, because it needs PreviewHost, so it is
        /// null until the window has loaded. Window_Closed uses a null-conditional call for that
        /// reason.
        /// </summary>
        public PreviewController PreviewController { get; private set; }

        /// <summary>
        /// Debounce timer for saving window settings. Window_SizeChanged and Window_StateChanged
        /// stop and restart it on every event, so SaveWindowInfo runs only after 500 ms pass with
        /// no further change. SaveWindowInfo stops the timer itself, so each burst of changes gives
        /// one save.
        /// </summary>
        private readonly DispatcherTimer _windowTimer = new DispatcherTimer()
        {
            Interval = TimeSpan.FromMilliseconds(500),
        };

        /// <summary>
        /// <para>OpenWith context menu is opened</para>
        /// </summary>
        private bool _contextMenuOpened;

        /// <summary>
        /// Holds the preview column's MinWidth while FixGridWidths has the preview hidden, and is
        /// written back when it is shown again. It stays 0 until the preview has been hidden once.
        /// </summary>
        private double _previewGridMinWidthBackup;

        /// <summary>
        /// Holds the preview column's pixel width from the moment it was hidden, and is restored
        /// together with _previewGridMinWidthBackup.
        /// </summary>
        private double _previewGridWidthBackup;

        /// <summary>
        /// InitializeComponent must run first, so that the named elements the rest of the
        /// constructor touches exist. Both message handlers are registered on the router before the
        /// view model becomes the DataContext.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            var vm = new MainViewModel();
            // An ErrorMessage from the view model is shown in a message box, unless a drag is in
            // progress.
            vm.Router.Register<ErrorMessage>(OnErrorMessageReceived);
            // A DragDropEffects message marks the end of a drag started through DragCommand,
            // whatever the effect, and removes the drag adorner.
            vm.Router.Register<DragDropEffects>(OnDragDropResult);
            // The view model keeps a reference to this window until Window_Closed sets it back to
            // null.
            vm.OwnerWindow = this;
            DataContext = vm;

            this.Loaded += Window_Loaded;
            this.Closed += Window_Closed;

            // Saved column widths are applied as fixed pixel GridLengths. They are not clamped
            // here because MainGrid has no ActualWidth yet; Window_Loaded calls FixGridWidths once
            // layout has run.
            this.TreeViewGrid.Width = new GridLength(Settings.Default.TreeViewGridWidth);
            this.PreviewGrid.Width = new GridLength(Settings.Default.PreviewGridWidth);

            // Only the tick is wired here; the timer starts when the window size or state changes.
            _windowTimer.Tick += (s, e) => SaveWindowInfo();
            this.Width = Settings.Default.WindowWidth;
            this.Height = Settings.Default.WindowHeight;
            // SaveWindowInfo stores either "Maximized" or "Normal". Any value other than
            // "Maximized" leaves the window in its normal state at the saved width and height.
            if (Settings.Default.WindowState == "Maximized")
            {
                this.WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// Creates the preview controller, awaits the view model's initialization and then clamps
        /// the column widths. Because InitializeAsync is awaited, FixGridWidths sees whatever
        /// preview visibility that initialization sets.
        /// </summary>
        private async void Window_Loaded(
            object sender,
            RoutedEventArgs e)
        {
            this.PreviewController = new PreviewController(this.PreviewHost);
            _logger.ForDebugEvent().Message("{preview}", this.PreviewController).Log();

            if (DataContext is MainViewModel vm)
            {
                await vm.InitializeAsync();
            }
            // Runs after layout, so MainGrid.ActualWidth is real. The argument 1 also writes the
            // clamped widths back to the settings.
            FixGridWidths(1);
        }

        private void Window_Closed(
            object sender,
            EventArgs e)
        {
            // Disposes the preview controller and removes the view model's reference to the
            // window. The null-conditional call covers a window that closes before Loaded has
            // created the controller.
            this.PreviewController?.Dispose();

            if (DataContext is MainViewModel vm)
            {
                vm.OwnerWindow = null;
            }
        }

        /// <summary>
        /// <para>handle ErrorMessage</para>
        /// </summary>
        /// <param name="message"></param>
        public void OnErrorMessageReceived(ErrorMessage message)
        {
            // While a drag adorner is attached, the error message is dropped: it is neither shown
            // nor queued for later.
            if (_dragAdorner is null)
            {
                MessageBox.Show(
                    message.Message,
                    "エラーが発生しました",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// <para>check the position is outside of MainGrid</para>
        /// </summary>
        /// <param name="element"></param>
        /// <param name="e"></param>
        /// <returns>if is outside of MainGrid, true</returns>
        private bool IsOutside(UIElement element, DragEventArgs? e)
        {
            // A null e means a call from OnDragTimerTick, which has no drag event, so the cursor
            // position is read through CursorUtil. Otherwise the drag event's own position is
            // used.
            var pos =
                (e is null)
                ?
                CursorUtil.GetPosition(element)
                :
                e.GetPosition(element);
            // Bounds come from MainGrid's size, not from the element's, so the result is correct
            // only for points relative to MainGrid, as both callers pass. Example: MainGrid 800
            // wide with pos.X = -3 is outside, while pos.X = 800 is still inside because the test
            // is strict.
            return (pos.X < 0 ||
                pos.X > MainGrid.ActualWidth ||
                pos.Y < 0 ||
                pos.Y > MainGrid.ActualHeight);
        }

        /// <summary>
        /// <para>attach drag adorner</para>
        /// <para>a polling timer starts</para>
        /// </summary>
        /// <param name="e"></param>
        private void AttachDragAdorner(DragEventArgs e)
        {
            // Only one adorner exists at a time, so a DragEnter while one is attached does
            // nothing.
            if (_dragAdorner is null)
            {
                _logger.ForDebugEvent().Log();
                // The adorner carries a new DataTransfer around the drag data, which DragOver
                // later updates with the current target. The template comes from the window
                // resources; the `as` cast gives null if that resource is not a DataTemplate.
                _dragAdorner = new DragAdorner(
                    MainGrid,
                    new DataTransfer(e.Data),
                    this.Resources["DragAdornerTemplate"] as DataTemplate);

                // The polling timer exists only while an adorner is attached. Its interval is read
                // in seconds from DragCursorPollingInterval. It catches the cursor leaving
                // MainGrid when no further DragOver event arrives, because MainGrid_DragLeave
                // removes nothing.
                if (_dragTimer is null)
                {
                    _dragTimer = new DispatcherTimer()
                    {
                        Interval = TimeSpan.FromSeconds(Settings.Default.DragCursorPollingInterval)
                    };
                    _dragTimer.Tick += OnDragTimerTick;
                    _dragTimer.Start();
                }
            }
        }

        /// <summary>
        /// <para>detach drag adorner</para>
        /// <para>stop the polling timer</para>
        /// </summary>
        private void DetachDragAdorner()
        {
            // Returns at once when no adorner is attached, so calls from DragOver, the timer and
            // the drag result can overlap without effect.
            if (_dragAdorner is null)
            {
                return;
            }

            _logger.ForDebugEvent().Log();
            _dragAdorner.Detach();
            _dragAdorner = null;

            if (_dragTimer is null)
            {
                return;
            }

            // The tick is unsubscribed and the timer reference dropped, so the next
            // AttachDragAdorner builds a fresh timer with the interval setting read again.
            _dragTimer.Stop();
            _dragTimer.Tick -= OnDragTimerTick;
            _dragTimer = null;
        }

        /// <summary>
        /// <para>search upper</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static T? FindAncestor<T>(
            DependencyObject? source)
            where T : DependencyObject
        {
            // Walks up the visual tree starting at source itself and returns the nearest element
            // of type T. It returns null once GetParent reaches the root, or when source is null.
            while (source is not null)
            {
                if (source is T t)
                {
                    return t;
                }

                source = VisualTreeHelper.GetParent(source);
            }
            return null;
        }

        /// <summary>
        /// <para>search downer</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static T? FindDescendant<T>(
            DependencyObject source)
            where T : DependencyObject
        {
            // Depth-first search. Each child is tested, then its whole subtree is searched before
            // the next sibling, so the first match in that order wins, not the shallowest one.
            var count = VisualTreeHelper.GetChildrenCount(source);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(source, i);
                if (child is T t)
                {
                    return t;
                }

                var o = FindDescendant<T>(child);
                if (o is not null)
                {
                    return o;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects every element of type T below source, depth-first, into resultList and returns
        /// that same list. A match's own children are searched too, so nested matches are all
        /// added. Calls for different types can share one list, as IntersectsWith does.
        /// </summary>
        public static List<UIElement> FindDescendants<T>(
            DependencyObject source,
            List<UIElement> resultList)
            where T : UIElement
        {
            var count = VisualTreeHelper.GetChildrenCount(source);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(source, i);
                if (child is T t)
                {
                    resultList.Add(t);
                }

                FindDescendants<T>(child, resultList);
            }
            return resultList;
        }

        /// <summary>
        /// <para>the drag cursor move out of MainGrid</para>
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDragTimerTick(object? sender, EventArgs e)
        {
            // Guards against a tick that arrives after the adorner has already been detached.
            if (_dragAdorner is null)
            {
                return;
            }

            // Passing null makes IsOutside read the live cursor position. That is the only check
            // while the cursor is outside the window and DragOver is no longer raised here.
            if (this.IsOutside(MainGrid, null))
            {
                _logger.ForDebugEvent().Message("outside").Log();
                DetachDragAdorner();
            }
        }

        /// <summary>
        /// <para>drop or cancel</para>
        /// </summary>
        /// <param name="result"></param>
        private void OnDragDropResult(DragDropEffects result)
        {
            // The effect is only logged; any result, drop or cancel, detaches the adorner.
            _logger.ForDebugEvent().Message("{result}", result).Log();

            if (_dragAdorner is null)
            {
                return;
            }

            this.DetachDragAdorner();
        }

        private void MainGrid_DragEnter(
            object sender,
            DragEventArgs e)
        {
            // Marking every drag event handled stops it from bubbling above MainGrid.
            e.Handled = true;

            if (_dragAdorner is null)
            {
                this.AttachDragAdorner(e);
            }
        }

        /// <summary>
        /// Leaving does not detach the adorner, because DragLeave is also raised when the cursor
        /// moves between child elements. Removal is left to the bounds check in DragOver, the
        /// polling timer or the drag result.
        /// </summary>
        private void MainGrid_DragLeave(
            object sender,
            DragEventArgs e)
        {
            e.Handled = true;
        }

        private async void MainGrid_DragOver(
            object sender,
            DragEventArgs e)
        {
            e.Handled = true;

            if (_dragAdorner is null)
            {
                return;
            }

            // While the context menu is open, DragOver changes neither the adorner, the target nor
            // the selection.
            if (_contextMenuOpened)
            {
                return;
            }

            // The event's own position is checked against MainGrid's bounds. A position outside
            // them detaches the adorner and stops the polling timer.
            if (this.IsOutside(MainGrid, e))
            {
                _logger.ForDebugEvent().Message("outside").Log();
                DetachDragAdorner();
            }
            else
            {
                // The adorner is moved to the cursor in MainGrid coordinates, the same space as
                // the hit test below.
                _dragAdorner.UpdatePosition(e.GetPosition(MainGrid));

                // The element under the cursor picks the target. Its ancestors are checked in this
                // order: a tree item, then a list item, then the list background, then anywhere
                // else, which gives a null target.
                var hit = MainGrid.InputHitTest(e.GetPosition(MainGrid)) as DependencyObject;
                if (hit is not null)
                {
                    if (_dragAdorner.GetContent() is DataTransfer dt)
                    {
                        var treeViewItem = FindAncestor<TreeViewItem>(hit);
                        if (treeViewItem is not null)
                        {
                            if (treeViewItem.DataContext is TreeItem treeItem)
                            {
                                // The target is recorded for every tree item, files included,
                                // before the folder-only hover logic.
                                dt.Update(treeItem.Item, e);

                                if (treeItem.Item.Type == "drive"
                                    || treeItem.Item.Type == "directory")
                                {
                                    // The hover timer for tree folders. The first DragOver over an
                                    // item stamps SelectedDateTime, and later ones compare against
                                    // that stamp. Example: with DragTreeItemOpenDelay = 1.5 and a
                                    // stamp at t = 0, a DragOver at t = 1.6 expands the item and
                                    // clears the stamp. A negative delay turns expansion off,
                                    // although the stamp is still set.
                                    if (treeItem.SelectedDateTime is null)
                                    {
                                        treeItem.SelectedDateTime = DateTime.Now;
                                    }
                                    else if (Settings.Default.DragTreeItemOpenDelay >= 0)
                                    {
                                        if (treeItem.SelectedDateTime is DateTime selectedAt)
                                        {
                                            // Items that are already expanded keep their stamp and
                                            // are left as they are.
                                            if (treeItem.IsExpanded == false)
                                            {
                                                var elapsed = DateTime.Now - selectedAt;
                                                if (elapsed.TotalSeconds > Settings.Default.DragTreeItemOpenDelay)
                                                {
                                                    treeItem.SelectedDateTime = null;
                                                    treeItem.IsExpanded = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            var listViewItem = FindAncestor<ListViewItem>(hit);
                            if (listViewItem is not null)
                            {
                                if (listViewItem.DataContext is ListItem listItem)
                                {
                                    // As in the tree, the list item under the cursor becomes the
                                    // target whether it is a file or a folder.
                                    dt.Update(listItem.Item, e);

                                    if (listItem.Item.Type == "drive"
                                    || listItem.Item.Type == "directory")
                                    {
                                        // The first DragOver over an unselected list folder
                                        // selects it (the else branch). After that, each DragOver
                                        // checks the hover delay against SelectedDateTime. When
                                        // SelectedDateTime is null the folder is not opened, and a
                                        // negative DragListItemOpenDelay turns opening off.
                                        if (listItem.IsSelected)
                                        {
                                            if (Settings.Default.DragListItemOpenDelay >= 0)
                                            {
                                                if (listItem.SelectedDateTime is DateTime selectedAt)
                                                {
                                                    var elapsed = DateTime.Now - selectedAt;
                                                    if (elapsed.TotalSeconds > Settings.Default.DragListItemOpenDelay)
                                                    {
                                                        // The stamp is cleared before the await, so DragOver
                                                        // events that arrive while Open runs find it null
                                                        // and do not open the folder again.
                                                        listItem.SelectedDateTime = null;
                                                        await listItem.Open();
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Setting SelectedItem replaces any multi-selection
                                            // with this folder and raises ListViewItem_Selected
                                            // for it.
                                            ListView.SelectedItem = listItem;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                var listView = FindAncestor<ListView>(hit);
                                if (listView is not null)
                                {
                                    if (this.DataContext is MainViewModel vm)
                                    {
                                        // Over empty list space, the target is vm.ParentItem, the
                                        // folder the list currently shows.
                                        dt.Update(vm.ParentItem, e);
                                    }
                                }
                                else
                                {
                                    // Anywhere else in MainGrid the target is cleared to null.
                                    dt.Update(null, e);
                                }
                            }
                        }
                    }
                }
            }
        }

        private void MainGrid_Drop(
            object sender,
            DragEventArgs e)
        {
            e.Handled = true;

            if (_dragAdorner is null)
            {
                return;
            }

            // The content is read before DetachDragAdorner, because detaching drops the only
            // reference to the adorner.
            var content = _dragAdorner.GetContent();
            this.DetachDragAdorner();

            // The drop target is found again at the drop point, with rules that differ from
            // DragOver. A tree item counts only if it is a drive or directory. A list folder is
            // used directly, while a list file or empty list space gives the listed folder,
            // vm.ParentItem. Anywhere else gives no target.
            var hit = MainGrid.InputHitTest(e.GetPosition(MainGrid)) as DependencyObject;
            if (hit is not null)
            {
                if (content is DataTransfer dt)
                {
                    if (this.DataContext is MainViewModel vm)
                    {
                        FileSystemItem? localTargetItem = null;
                        var treeViewItem = FindAncestor<TreeViewItem>(hit);
                        if (treeViewItem is not null)
                        {
                            if (treeViewItem.DataContext is TreeItem treeItem)
                            {
                                if (treeItem.Item.Type == "drive"
                                    || treeItem.Item.Type == "directory")
                                {
                                    localTargetItem = treeItem.Item;
                                }
                            }
                        }
                        else
                        {
                            var listViewItem = FindAncestor<ListViewItem>(hit);
                            if (listViewItem is not null)
                            {
                                if (listViewItem.DataContext is ListItem listItem)
                                {
                                    if (listItem.Item.Type == "drive"
                                    || listItem.Item.Type == "directory")
                                    {
                                        localTargetItem = listItem.Item;
                                    }
                                    else
                                    {
                                        // Dropping onto a file in the list puts the items into the
                                        // folder being shown, not onto the file.
                                        localTargetItem = vm.ParentItem;
                                    }
                                }
                            }
                            else
                            {
                                var listView = FindAncestor<ListView>(hit);
                                if (listView is not null)
                                {
                                    localTargetItem = vm.ParentItem;
                                }
                            }
                        }

                        // With no target, such as a file node in the tree or a spot outside both
                        // views, nothing is dropped. DropCommand's CanExecute can still refuse the
                        // DropArgs.
                        if (localTargetItem is not null)
                        {
                            var args = new DropArgs(dt, localTargetItem);
                            if (vm.DropCommand.CanExecute(args))
                            {
                                vm.DropCommand.Execute(args);
                            }
                        }
                    }
                }
            }
        }

        private async void TreeViewItem_Selected(object sender, RoutedEventArgs e)
        {
            _logger.ForDebugEvent().Message("{sender} {e}", sender, e).Log();
            // TreeViewItem.Selected bubbles through the ancestor tree items. Marking it handled
            // keeps their handlers from calling OnSelected on their own items.
            e.Handled = true;
            if (sender is TreeViewItem treeViewItem)
            {
                if (treeViewItem.DataContext is TreeItem treeItem)
                {
                    await treeItem.OnSelected();
                }
            }
        }

        private void TreeViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TreeViewItem treeViewItem)
            {
                // The start point is stored in TreeView coordinates, the same space
                // TreeViewItem_MouseMove measures in.
                _treeViewItemDragStart = e.GetPosition(TreeView);
            }
        }

        private void TreeViewItem_MouseMove(object sender, MouseEventArgs e)
        {
            // Starts a drag from the tree once the pressed mouse moves past the system drag
            // threshold. Example: a start at (10,10), a move to (15,10) and a horizontal minimum
            // of 4 give |5| > 4, so a drag starts.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (DataContext is MainViewModel vm)
                {
                    if (sender is TreeViewItem treeViewItem)
                    {
                        if (this._treeViewItemDragStart is Point p)
                        {
                            var diff = e.GetPosition(TreeView) - p;
                            if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance
                                || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                            {
                                // Clearing the start point limits each mouse press to a single
                                // drag.
                                _treeViewItemDragStart = null;

                                var items = new List<FileSystemItem>();
                                // Only the tree's selected item is dragged, which need not be the
                                // item under the cursor. When nothing is selected, no drag starts.
                                if (TreeView.SelectedItem is TreeItem treeItem)
                                {
                                    items.Add(treeItem.Item);
                                }

                                if (items.Count > 0)
                                {
                                    var dragArgs = new DragArgs(treeViewItem, items);
                                    if (vm.DragCommand.CanExecute(dragArgs))
                                    {
                                        vm.DragCommand.Execute(dragArgs);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private async void TreeViewItem_Unselected(object sender, RoutedEventArgs e)
        {
            _logger.ForDebugEvent().Message("{sender} {e}", sender, e).Log();
            // Handled for the same reason as in TreeViewItem_Selected: it keeps the ancestor
            // items' handlers from running.
            e.Handled = true;

            if (sender is TreeViewItem treeViewItem)
            {
                if (treeViewItem.DataContext is TreeItem treeItem)
                {
                    await treeItem.OnUnselected();
                }
            }
        }

        private async void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
        {
            // Marked handled so an expand reaches only the TreeItem of the node that changed, not
            // its ancestors.
            e.Handled = true;

            if (sender is TreeViewItem treeViewItem)
            {
                if (treeViewItem.DataContext is TreeItem treeItem)
                {
                    await treeItem.OnExpanded();
                }
            }
        }

        private async void TreeViewItem_Collapsed(object sender, RoutedEventArgs e)
        {
            // Marked handled for the same reason as TreeViewItem_Expanded.
            e.Handled = true;

            if (sender is TreeViewItem treeViewItem)
            {
                if (treeViewItem.DataContext is TreeItem treeItem)
                {
                    await treeItem.OnCollapsed();
                }
            }
        }

        private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext is MainViewModel vm)
            {
                if (sender is ListView lv)
                {
                    // The double click opens something only when it lands on a row; clicks on
                    // empty space or headers fall through. The command receives lv.SelectedItem,
                    // which is not necessarily the row under the cursor.
                    var hit = lv.InputHitTest(e.GetPosition(lv)) as DependencyObject;
                    if (hit is not null)
                    {
                        var listViewItem = FindAncestor<ListViewItem>(hit);
                        if (listViewItem is not null)
                        {
                            e.Handled = true;
                            if (vm.OpenCommand.CanExecute(lv.SelectedItem))
                            {
                                vm.OpenCommand.Execute(lv.SelectedItem);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether a press on the list starts a rubber-band selection and whether the
        /// current selection is cleared. It runs before the item handlers and the ListView's own
        /// selection logic.
        /// </summary>
        private void ListView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                if (sender is ListView listView)
                {
                    DependencyObject? hit = listView.InputHitTest(e.GetPosition(listView)) as DependencyObject;
                    if (hit is not null)
                    {
                        // clicked inner ListViewItem
                        var listViewItem = FindAncestor<ListViewItem>(hit);
                        if (listViewItem is not null)
                        {
                            // reset selection start position
                            _listViewSelectionStart = null;

                            // mouse down on the item content allows drag&drop
                            if (IntersectsWith(listView, listViewItem, e.GetPosition(listView)))
                            {
                                // A press on an item's image or text leaves the band off, so
                                // ListViewItem_PreviewMouseLeftButtonDown and
                                // ListViewItem_MouseMove can start a drag instead.
                                return;
                            }

                            // double click
                            if (e.ClickCount >= 2)
                            {
                                // A double click on a row does not start a band, so
                                // ListView_MouseDoubleClick can open the selected item.
                                return;
                            }

                            // start pos
                            _listViewSelectionStart = e.GetPosition(listView);
                            // A press on an item's empty area starts a band without clearing the
                            // selection.
                            return;
                        }
                        // clicked outer ListViewItem
                        else
                        {
                            // clicked outer scrollbar
                            var scrollBar = FindAncestor<ScrollBar>(hit);
                            // Presses on a scrollbar or column header return without clearing the
                            // selection and without setting a new band start.
                            if (scrollBar is not null)
                            {
                                // allow selection
                                return;
                            }

                            // clicked outer grid view column header
                            var gridViewColumnHeader = FindAncestor<GridViewColumnHeader>(hit);
                            if (gridViewColumnHeader is not null)
                            {
                                // allow selecton
                                return;
                            }
                        }
                    }

                    // reset selection start position
                    if (e.ClickCount >= 2)
                    {
                        // A double click on empty space neither starts a band nor clears the
                        // selection.
                        _listViewSelectionStart = null;
                        return;
                    }
                    
                    // selection start position
                    _listViewSelectionStart = e.GetPosition(listView);

                    // multiple selection changed
                    if (((Keyboard.Modifiers
                        & ModifierKeys.Control) > 0
                        || (Keyboard.Modifiers
                        & ModifierKeys.Shift) > 0))
                    {
                        // With Ctrl or Shift held, the selection is kept at press time. Once the
                        // band moves past the drag threshold, ListView_MouseMove still deselects
                        // items outside it.
                        return;
                    }

                    // unselect
                    _logger.ForDebugEvent().Message("Unselect").Log();
                    // A plain press on empty list space clears the selection and moves keyboard
                    // focus to the list.
                    listView.UnselectAll();
                    listView.Focus();
                }
            }
        }

        private void ListView_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing the left button ends any band: the adorner is removed if one was drawn,
            // and the layer and start point are reset for the next press.
            if (_listViewSelectionAdornerLayer is not null)
            {
                if (_listViewSelectionAdorner is not null)
                {
                    _listViewSelectionAdornerLayer.Remove(_listViewSelectionAdorner);
                }
            }
            _listViewSelectionAdorner = null;
            _listViewSelectionAdornerLayer = null;

            _listViewSelectionStart = null;
        }

        /// <summary>
        /// <para>make a rect on Point p and q</para>
        /// </summary>
        /// <param name="p"></param>
        /// <param name="q"></param>
        /// <returns></returns>
        public static Rect MakeRect(
            Point p,
            Point q)
        {
            // Builds a normalized rectangle whatever the drag direction. Example: p = (50,80) and
            // q = (20,30) give Rect(20, 30, 30, 50).
            return new Rect(
                Math.Min(p.X, q.X),
                Math.Min(p.Y, q.Y),
                Math.Abs(q.X - p.X),
                Math.Abs(q.Y - p.Y));
        }

        /// <summary>
        /// <para>return items intersecting with rect</para>
        /// </summary>
        /// <param name="rect"></param>
        /// <returns></returns>
        public List<ListViewItem> GetIntersectingItems(Rect rect)
        {
            // Tests each item's container against rect, both in ListView coordinates. Items with
            // no generated container, for which ContainerFromIndex returns null, are skipped, so
            // only rows that have containers can be band-selected.
            var result = new List<ListViewItem>();

            var list = ListView.Items.Cast<object>().ToList();
            for (var i = 0; i < list.Count; i++)
            {
                if (ListView.ItemContainerGenerator.ContainerFromIndex(i) is ListViewItem item)
                {
                    // Each row's bounds come from its top-left corner translated into the ListView
                    // and its RenderSize, the same space as a rect built from
                    // GetPosition(ListView).
                    var rect2 = new Rect(
                        item.TranslatePoint(new Point(0, 0), ListView),
                        item.RenderSize);
                    if (rect2.IntersectsWith(rect))
                    {
                        result.Add(item);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// <para>make a rect for a ui element</para>
        /// </summary>
        /// <param name="element"></param>
        /// <param name="relativeTo"></param>
        /// <returns></returns>
        public static Rect MakeRect(UIElement element, UIElement relativeTo)
        {
            // Combines the element's translated top-left corner with its own RenderSize. The size
            // itself is not translated, so the rect matches the element only when nothing scales
            // it relative to relativeTo.
            return new Rect(
                element.TranslatePoint(new Point(0, 0), relativeTo),
                element.RenderSize);
        }

        /// <summary>
        /// <para>if the hit item for pos p is listViewItem, return true</para>
        /// <para>only the images and texts of the row count as a hit</para>
        /// </summary>
        /// <param name="listView"></param>
        /// <param name="listViewItem"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public static bool IntersectsWith(
            ListView listView,
            ListViewItem listViewItem,
            Point p)
        {
            // Looks in three steps. In a GridView row, only that row's images and text blocks
            // count. Otherwise any image or text block in the item counts. Only if the item has
            // none does the whole item rectangle count. Example: a press in the blank space after
            // a short file name in a details row returns false, so a band starts there.
            var row = FindDescendant<GridViewRowPresenter>(listViewItem);
            if (row is not null)
            {
                var list = new List<UIElement>();
                FindDescendants<System.Windows.Controls.Image>(row, list);
                FindDescendants<TextBlock>(row, list);
                // Once a row presenter has images or text, its answer is final even when false;
                // the whole-item tests run only when it has none.
                if (list.Count > 0)
                {
                    foreach (var item in list)
                    {
                        var rect = MakeRect(item, listView);
                        if (rect.Contains(p))
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }

            var list2 = new List<UIElement>();
            FindDescendants<System.Windows.Controls.Image>(listViewItem, list2);
            FindDescendants<TextBlock>(listViewItem, list2);
            if (list2.Count > 0)
            {
                foreach (var item in list2)
                {
                    var rect = MakeRect(item, listView);
                    if (rect.Contains(p))
                    {
                        return true;
                    }
                }
                return false;
            }

            // An item with no images or text counts as hit anywhere inside its bounds.
            return MakeRect(listViewItem, listView).Contains(p);
        }

        private void ListView_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // A band is drawn only while a start point set by
                // ListView_PreviewMouseLeftButtonDown exists and the left button is still down.
                if (this._listViewSelectionStart is Point start)
                {
                    var stop = e.GetPosition(ListView);
                    var diff = e.GetPosition(ListView) - start;
                    if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance
                        || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        var rect = MakeRect(start, stop);
                        // The adorner is created only when the first move passes the threshold. If
                        // the ListView has no adorner layer, no band is drawn, but the selection
                        // below is still updated.
                        if (_listViewSelectionAdorner is null)
                        {
                            if (_listViewSelectionAdornerLayer is null)
                            {
                                _listViewSelectionAdornerLayer = AdornerLayer.GetAdornerLayer(ListView);
                            }
                            if (_listViewSelectionAdornerLayer is not null)
                            {
                                _listViewSelectionAdorner = new RubberBandAdorner(ListView);
                                _listViewSelectionAdornerLayer.Add(this._listViewSelectionAdorner);
                            }
                        }
                        if (_listViewSelectionAdorner is not null)
                        {
                            // update selection rect
                            _listViewSelectionAdorner.Rect = rect;
                            _listViewSelectionAdorner.InvalidateVisual();
                        }

                        // decide item selection
                        var itemsToUnselect = new HashSet<object>(ListView.SelectedItems.Cast<object>());

                        // select items intersecting with the selection rect
                        var list = this.GetIntersectingItems(rect);
                        foreach (var item in list)
                        {
                            if (itemsToUnselect.Contains(item.DataContext))
                            {
                                itemsToUnselect.Remove(item.DataContext);
                            }
                            else
                            {
                                ListView.SelectedItems.Add(item.DataContext);
                            }
                        }

                        // unselect items not intersecting with the selection rect
                        foreach (var item in itemsToUnselect)
                        {
                            ListView.SelectedItems.Remove(item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Controls selection and drag start for presses on a row, before the ListView's own
        /// selection handling runs.
        /// </summary>
        private void ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListViewItem listViewItem)
            {

                // double click
                if (e.ClickCount >= 2)
                {
                    // A double click clears any drag start, so the rest of the press cannot begin
                    // a drag.
                    _listViewItemDragStart = null;
                    return;
                }

                // control + left click
                if ((Keyboard.Modifiers
                    & ModifierKeys.Control) == ModifierKeys.Control)
                {

                    // A Ctrl-click toggles this item's place in the selection. Marking it handled
                    // keeps the ListView's default Ctrl handling from toggling it a second time.
                    _logger.ForDebugEvent().Log();

                    if (listViewItem.IsSelected)
                    {
                        ListView.SelectedItems.Remove(listViewItem.DataContext);
                    }
                    else
                    {
                        ListView.SelectedItems.Add(listViewItem.DataContext);
                    }
                    e.Handled = true;
                    return;
                }

                // left click on a selected item
                if (listViewItem.IsSelected)
                {
                    _logger.ForDebugEvent().Log();

                    // A press on an already selected item records a drag start. Marking it handled
                    // keeps the ListView from collapsing a multi-selection to this one item, so
                    // every selected item can be dragged together.
                    _listViewItemDragStart = e.GetPosition(ListView);
                    e.Handled = true;
                    return;
                }

                // single left click

                // hit test
                if (IntersectsWith(ListView, listViewItem, e.GetPosition(ListView)))
                {
                    // start pos
                    _listViewItemDragStart = e.GetPosition(ListView);
                }
            }
        }

        private void ListViewItem_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (DataContext is MainViewModel vm)
                {
                    if (sender is ListViewItem listViewItem)
                    {
                        // Starts a drag once the cursor moves past the system threshold from the
                        // recorded start point. Every selected ListItem is dragged, not just the
                        // row under the cursor, and the row is passed as the drag source.
                        if (this._listViewItemDragStart is Point p)
                        {
                            var diff = e.GetPosition(ListView) - p;
                            if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance
                                || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                            {
                                // The start point is cleared before the command runs, so further
                                // moves during the same press do not start a second drag.
                                _listViewItemDragStart = null;

                                var items = new List<FileSystemItem>();
                                foreach (var src in ListView.SelectedItems)
                                {
                                    if (src is ListItem listItem)
                                    {
                                        items.Add(listItem.Item);
                                    }
                                }

                                if (items.Count > 0)
                                {
                                    var dragArgs = new DragArgs(listViewItem, items);
                                    if (vm.DragCommand.CanExecute(dragArgs))
                                    {
                                        vm.DragCommand.Execute(dragArgs);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            // The editable text box from the combo box template is made read-only with no caret.
            // This acts on the comboBox field, whatever the sender is.
            TextBox? textBox = (TextBox)comboBox.Template.FindName("PART_EditableTextBox", comboBox);
            if (textBox is not null)
            {
                textBox.IsReadOnly = true;
                textBox.IsReadOnlyCaretVisible = false;
            }
        }

        private async void comboBox_DropDownClosed(
            object sender,
            EventArgs e)
        {
            if (this.DataContext is MainViewModel vm)
            {
                // When the drop-down closes, the box's current text is passed to OpenSuggestion.
                // That also happens when the drop-down closes without a new pick.
                await vm.OpenSuggestion(comboBox.Text);
            }
        }

        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            _logger.ForDebugEvent().Log();

            _contextMenuOpened = true; // for suppress DragOver

            // Each time the menu opens, the New, SendTo and OpenWith submenus are rebuilt by the
            // view model. Each one is the first MenuItem whose Tag is that string, and a missing
            // item is skipped.
            if (DataContext is MainViewModel vm)
            {
                var contextMenu = ListView.ContextMenu;
                if (contextMenu is not null)
                {
                    var newMenuItem = contextMenu.Items
                        .OfType<MenuItem>()
                        .FirstOrDefault(menuItem =>
                            menuItem.Tag is string tag
                            && tag == "New");
                    if (newMenuItem is not null)
                    {
                        vm.UpdateNewMenuItem(newMenuItem);
                    }

                    var sendToMenuItem = contextMenu.Items
                        .OfType<MenuItem>()
                        .FirstOrDefault(menuItem =>
                            menuItem.Tag is string tag
                            && tag == "SendTo");
                    if (sendToMenuItem is not null)
                    {
                        vm.UpdateSendToMenuItem(sendToMenuItem);
                    }

                    var openWithMenuItem = contextMenu.Items
                        .OfType<MenuItem>()
                        .FirstOrDefault(menuItem =>
                            menuItem.Tag is string tag
                            && tag == "OpenWith");
                    if (openWithMenuItem is not null)
                    {
                        // OpenWith receives SelectedItem, which is the first selected item when
                        // several are selected, or null when none is.
                        vm.UpdateOpenWithMenuItem(openWithMenuItem, ListView.SelectedItem);
                    }
                }
            }
        }

        private void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            _logger.ForDebugEvent().Log();
            // Clearing the flag lets MainGrid_DragOver update the target again.
            _contextMenuOpened = false;
        }

        private bool IsPreviewVisible()
        {
            return
                (DataContext is MainViewModel vm)
                && (vm.IsPreviewVisible);
        }

        /// <summary>
        /// Keeps the three columns fitting inside MainGrid. A nonzero save also writes the tree
        /// width, and the preview width when the preview is visible, to the settings.
        /// </summary>
        public void FixGridWidths(int save = 1)
        {
            if (this.IsPreviewVisible())
            {
                // restore
                if (PreviewGrid.MinWidth == 0)
                {
                    PreviewGrid.MinWidth = this._previewGridMinWidthBackup;
                    PreviewGrid.Width = new GridLength(this._previewGridWidthBackup);
                }

                // clamp
                var maxTreeWidth = MainGrid.ActualWidth - (this.ListViewGrid.MinWidth + this.PreviewGrid.MinWidth + 10);
                if (this.TreeViewGrid.Width.Value > maxTreeWidth)
                {
                    this.TreeViewGrid.Width = new GridLength(Math.Max(maxTreeWidth, this.TreeViewGrid.MinWidth));
                }
                var maxPreviewWidth = MainGrid.ActualWidth - (this.TreeViewGrid.Width.Value + this.ListViewGrid.MinWidth + 10);
                if (this.PreviewGrid.Width.Value > maxPreviewWidth)
                {
                    this.PreviewGrid.Width = new GridLength(Math.Max(maxPreviewWidth, this.PreviewGrid.MinWidth));
                }
            }
            else
            {
                // hide preview
                if (PreviewGrid.MinWidth != 0)
                {
                    this._previewGridMinWidthBackup = PreviewGrid.MinWidth;
                    this._previewGridWidthBackup = PreviewGrid.Width.Value;
                    PreviewGrid.MinWidth = 0;
                    PreviewGrid.Width = new GridLength(0);
                }
                // With the preview hidden, only the tree is clamped, against the list's MinWidth
                // plus 5.
                var maxTreeWidth = MainGrid.ActualWidth - (this.ListViewGrid.MinWidth + 5);
                if (this.TreeViewGrid.Width.Value > maxTreeWidth)
                {
                    this.TreeViewGrid.Width = new GridLength(Math.Max(maxTreeWidth, this.TreeViewGrid.MinWidth));
                }
            }

            if (save > 0)
            {
                Settings.Default.TreeViewGridWidth = TreeViewGrid.Width.Value;
                // The preview width is saved only while the preview is visible, so its hidden
                // width of 0 never overwrites the stored width.
                if (this.IsPreviewVisible())
                {
                    Settings.Default.PreviewGridWidth = PreviewGrid.Width.Value;
                }
                Settings.Default.Save();
            }
        }

        private void TreeViewGridSplitter_DragCompleted(
            object sender,
            System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            _logger.ForDebugEvent()
                .Message("{windowWidth} {windowHeight} / {mainGridWidth}={A} / {treeViewGridWidth} {listViewGridWidth} {previewGridWidth} = {X} {Y} {Z}",
                    this.Width, this.Height,
                    MainGrid.Width, MainGrid.ActualWidth,
                    TreeViewGrid.Width, ListViewGrid.Width, PreviewGrid.Width,
                    TreeViewGrid.ActualWidth, ListViewGrid.ActualWidth, PreviewGrid.ActualWidth)
                .Log();
            // After the splitter drag, the new widths are clamped and, through the default
            // argument, saved.
            this.FixGridWidths();
        }

        private void PreviewGridSplitter_DragCompleted(
            object sender,
            System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            _logger.ForDebugEvent()
                .Message("{windowWidth} {windowHeight} / {mainGridWidth}={A} / {treeViewGridWidth} {listViewGridWidth} {previewGridWidth} = {X} {Y} {Z}",
                    this.Width, this.Height,
                    MainGrid.Width, MainGrid.ActualWidth,
                    TreeViewGrid.Width, ListViewGrid.Width, PreviewGrid.Width,
                    TreeViewGrid.ActualWidth, ListViewGrid.ActualWidth, PreviewGrid.ActualWidth)
                .Log();
            // Clamps and saves in the same way as the tree splitter.
            this.FixGridWidths();
        }

        private void SaveWindowInfo()
        {
            // Stopping the timer makes each debounce burst produce only one save.
            _windowTimer.Stop();
            _logger.ForDebugEvent()
                .Message("{windowWidth} {windowHeight} / {mainGridWidth}={A} / {treeViewGridWidth} {listViewGridWidth} {previewGridWidth} = {X} {Y} {Z}",
                    this.Width, this.Height,
                    MainGrid.Width, MainGrid.ActualWidth,
                    TreeViewGrid.Width, ListViewGrid.Width, PreviewGrid.Width,
                    TreeViewGrid.ActualWidth, ListViewGrid.ActualWidth, PreviewGrid.ActualWidth)
                .Log();
            Settings.Default.TreeViewGridWidth = TreeViewGrid.Width.Value;
            // As in FixGridWidths, the preview width is stored only while the preview is visible.
            if (this.IsPreviewVisible())
            {
                Settings.Default.PreviewGridWidth = PreviewGrid.Width.Value;
            }
            if (this.WindowState == WindowState.Maximized)
            {
                Settings.Default.WindowState = "Maximized";
            }
            else
            {
                Settings.Default.WindowState = "Normal";
            }
            Settings.Default.WindowWidth = this.Width;
            Settings.Default.WindowHeight = this.Height;
            Settings.Default.Save();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _logger.ForDebugEvent()
                .Message("{windowWidth} {windowHeight} / {mainGridWidth}={A} / {treeViewGridWidth} {listViewGridWidth} {previewGridWidth} = {X} {Y} {Z}",
                    this.Width, this.Height,
                    MainGrid.Width, MainGrid.ActualWidth,
                    TreeViewGrid.Width, ListViewGrid.Width, PreviewGrid.Width,
                    TreeViewGrid.ActualWidth, ListViewGrid.ActualWidth, PreviewGrid.ActualWidth)
                .Log();
            // Clamps the columns without saving them, then restarts the debounce timer. The single
            // SaveWindowInfo after the resize settles writes the widths and window size together.
            // Example: a drag-resize that raises 40 SizeChanged events saves once, 500 ms after
            // the last one.
            FixGridWidths(0);
            _windowTimer.Stop();
            _windowTimer.Start();
        }

        private void Window_StateChanged(object? sender, EventArgs e)
        {
            _logger.ForDebugEvent()
                .Message("{windowWidth} {windowHeight} / {mainGridWidth}={A} / {treeViewGridWidth} {listViewGridWidth} {previewGridWidth} = {X} {Y} {Z}",
                    this.Width, this.Height,
                    MainGrid.Width, MainGrid.ActualWidth,
                    TreeViewGrid.Width, ListViewGrid.Width, PreviewGrid.Width,
                    TreeViewGrid.ActualWidth, ListViewGrid.ActualWidth, PreviewGrid.ActualWidth)
                .Log();
            // A state change such as maximize or restore is only debounced here; SaveWindowInfo
            // records the resulting state.
            _windowTimer.Stop();
            _windowTimer.Start();
        }

        private async void ListViewItem_Selected(object sender, RoutedEventArgs e)
        {
            // Marked handled so the routed Selected event does not travel on to other handlers.
            e.Handled = true;

            if (sender is ListViewItem lvi)
            {
                if (lvi.DataContext is ListItem listItem)
                {
                    await listItem.OnSelected();
                }
            }
        }

        private async void ListViewItem_Unselected(object sender, RoutedEventArgs e)
        {
            // Handled like ListViewItem_Selected: the event goes no further and is passed to the
            // item's OnUnselected.
            e.Handled = true;

            if (!(sender is ListViewItem item))
                return;

            if (!(item.DataContext is ListItem listItem))
                return;

            await listItem.OnUnselected();
        }

        public void InvertListViewSelection()
        {
            // Takes a snapshot of the selection before clearing it, then selects every item that
            // was not in the snapshot. Example: with items A, B, C and B selected, the result is
            // {A, C}. When nothing was selected, every item ends up selected.
            var selectedItems = new HashSet<object>(ListView.SelectedItems.Cast<object>());
            ListView.SelectedItems.Clear();
            foreach (var item in ListView.Items)
            {
                if (!selectedItems.Contains(item))
                {
                    ListView.SelectedItems.Add(item);
                }
            }
        }

        public void SelectListViewItem(FileSystemItem target)
        {
            // The selection is cleared first, so without a match nothing stays selected. Only the
            // first item equal to target is selected and scrolled into view.
            ListView.SelectedItems.Clear();
            foreach (var item in ListView.Items)
            {
                if (item is ListItem listItem)
                {
                    var listedItem = listItem.Item;
                    if (listedItem is not null)
                    {
                        // Matching uses target.Equals on the FileSystemItem, so which row is found
                        // depends on that type's equality. Setting SelectedItem and scrolling
                        // bring the match into view.
                        if (target.Equals(listedItem))
                        {
                            ListView.SelectedItem = item;
                            ListView.ScrollIntoView(item);
                            break;
                        }
                    }
                }
            }
        }

        private async void GridViewColumnHeader_Click(
            object sender,
            RoutedEventArgs e)
        {
            // The header is taken from OriginalSource rather than from sender. Clicks on a header
            // with no Column and headers without a string Tag are ignored, and the Tag string is
            // passed to the view model.
            if (e.OriginalSource is GridViewColumnHeader gvh)
            {
                if (gvh.Column is not null)
                {
                    if (gvh.Tag is string tag)
                    {
                        if (this.DataContext is MainViewModel vm)
                        {
                            await vm.GridViewColumnHeader_Click(tag);
                        }
                    }
                }
            }
        }

        private void Border_PreviewMouseLeftButtonDown(
            object sender,
            MouseButtonEventArgs e)
        {
            // Both Alt and Shift must be held, and other modifiers may be held as well. ClickCount
            // >= 3 fires on the third click and on any further clicks of the same series.
            var mk = ModifierKeys.Alt | ModifierKeys.Shift;
            if ((Keyboard.Modifiers & mk) == mk
                && e.ClickCount >= 3)
            {
                e.Handled = true;

                if (DataContext is MainViewModel vm)
                {
                    _logger.ForDebugEvent().Message("Enter developer mode").Log();
                    vm.EnterDeveloperMode();
                }
            }
        }
    }
}
