/*
 * Builds the main window's commands and implements them: moving through the tree and a history
 * list, clipboard cut, copy and paste, drag and drop, rename, delete, new folder, favorites,
 * sharing, trash and cloud drive disconnect. Item commands get the list view's selection as an
 * IList and act on the ListItem entries in it. Their CanExecute partners scan the same list with
 * matching rules. Copy, cut, paste and drop all lead into OperationExecute, which confirms,
 * settles name clashes and then moves or copies each item. Methods that reload several views raise
 * _isUpdating so that selection and drive events fired meanwhile skip their own reloads.
 */
using NLog;
using home_file_manager.Properties;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace home_file_manager
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Must run before the constructor builds the main menu, because IconFontUtil.MakeMenuItem
        /// is handed these command objects and would otherwise get null. Navigation and file
        /// commands are async relay commands, while the menu openers and simple dialogs are
        /// synchronous. SelectAllCommand, ClearSelectionCommand and InvertSelectionCommand are
        /// public fields rather than properties; the constructor reads them after this method has
        /// set them.
        /// </summary>
        private void InitializeCommands()
        {
            HomeCommand = new AsyncRelayCommand<object>(HomeExecute, HomeCanExecute);
            BackCommand = new AsyncRelayCommand<object>(BackExecute, BackCanExecute);
            NextCommand = new AsyncRelayCommand<object>(NextExecute, NextCanExecute);
            UpFolderCommand = new AsyncRelayCommand<object>(UpFolderExecute, UpFolderCanExecute);
            RefreshCommand = new AsyncRelayCommand<object>(RefreshExecute, RefreshCanExecute);

            MenuCommand = new RelayCommand<object>(MenuExecute);
            WhitePaperCommand = new RelayCommand<object>(WhitePaperExecute);
            HelpCommand = new RelayCommand<object>(HelpExecute);

            NewMenuCommand = new RelayCommand<object>(NewMenuExecute);
            LayoutMenuCommand = new RelayCommand<object>(LayoutMenuExecute, LayoutMenuCanExecute);
            SortMenuCommand = new RelayCommand<object>(SortMenuExecute);
            NewWindowCommand = new RelayCommand<object>(NewWindowExecute);
            ConnectCommand = new AsyncRelayCommand<object>(ConnectExecute);
            ProxyConfigCommand = new RelayCommand<object>(ProxyConfigExecute);
            CheckForUpdatesCommand = new RelayCommand<object>(CheckForUpdatesExecute);
            AboutCommand = new RelayCommand<object>(AboutExecute);

            OpenCommand = new AsyncRelayCommand<object>(OpenExecute);
            RenameCommand = new AsyncRelayCommand<object>(RenameExecute, RenameCanExecute);
            // Cut, copy, delete and the three properties commands share OperationCanExecute, so
            // all of them are disabled together whenever the selection holds a drive or an item
            // with a Link.
            CutCommand = new AsyncRelayCommand<object>(CutExecute, OperationCanExecute);
            CopyCommand = new AsyncRelayCommand<object>(CopyExecute, OperationCanExecute);
            PasteCommand = new AsyncRelayCommand<object>(PasteExecute, PasteCanExecute);
            DeleteCommand = new AsyncRelayCommand<object>(DeleteExecute, OperationCanExecute);
            NewFolderCommand = new AsyncRelayCommand<object>(NewFolderExecute, NewFolderCanExecute);
            PropertiesCommand = new AsyncRelayCommand<object>(PropertiesExecute, OperationCanExecute);
            PropertiesRevisionTabCommand = new AsyncRelayCommand<object>(PropertiesRevisionTabExecute, OperationCanExecute);
            PropertiesAuditTabCommand = new AsyncRelayCommand<object>(PropertiesAuditTabExecute, OperationCanExecute);
            DisconnectCommand = new AsyncRelayCommand<object>(DisconnectExecute, DisconnectCanExecute);
            EmptyTrashCommand = new AsyncRelayCommand<object>(EmptyTrashExecute, EmptyTrashCanExecute);
            OpenTrashCommand = new AsyncRelayCommand<object>(OpenTrashExecute, OpenTrashCanExecute);
            FavoriteCommand = new AsyncRelayCommand<object>(FavoriteExecute, FavoriteCanExecute);
            UnfavoriteCommand = new AsyncRelayCommand<object>(UnfavoriteExecute, UnfavoriteCanExecute);
            ShareCommand = new AsyncRelayCommand<object>(ShareExecute, ShareCanExecute);
            SelectAllCommand = new AsyncRelayCommand<object>(SelectAllExecute);
            ClearSelectionCommand = new AsyncRelayCommand<object>(ClearSelectionExecute);
            InvertSelectionCommand = new AsyncRelayCommand<object>(InvertSelectionExecute);

            // DragCommand is synchronous because DragDrop.DoDragDrop blocks until the drop ends.
            // DropCommand is async because a drop leads into confirmation dialogs and transfers.
            DragCommand = new RelayCommand<DragArgs>(DragExecute);
            DropCommand = new AsyncRelayCommand<DropArgs>(DropExecute);
        }

        public ICommand HomeCommand { get; private set; }

        /// <summary>
        /// Returns to the home view, which lists the drives, by deselecting the tree item,
        /// recording a null history entry and loading the list with a null parent. With no tree
        /// item selected it does nothing, and HomeCanExecute disables the command in that case.
        /// </summary>
        private async Task HomeExecute(object parameter)
        {
            if (_selectedTreeItem == null)
            {
                return;
            }
            // Clearing the favorites flag re-enables UpFolderCommand, whose CanExecute checks it.
            IsListViewFavorites = false;
            using (new Scoped(delegate { _isUpdating = false; }))
            {
                // While raised, a selection event handled by OnTreeItemSelected inside this block
                // skips its own UpdateListItems call, so the reload below is the only one. The
                // Scoped delegate lowers the flag again when the block ends.
                _isUpdating = true;
                _selectedTreeItem.IsSelected = false;
                // A null history entry stands for the home view, the same value the history list
                // starts with, so Back from here returns to the folder that was open.
                AddHistoryTreeItem(null);
                await UpdateListItems(null);
            }
        }

        private bool HomeCanExecute(object parameter)
        {
            return _selectedTreeItem != null;
        }

        public ICommand BackCommand { get; private set; }

        /// <summary>
        /// Steps one entry back in history; OnTreeItemSelected with a null tree item moves that
        /// offset from _historyPosition.
        /// </summary>
        private async Task BackExecute(object parameter)
        {
            await OnTreeItemSelected(null, -1);
        }

        private bool BackCanExecute(object parameter)
        {
            // Example: with history [null, A] at position 1, Back moves to position 0 and is
            // allowed. At position 0 it would be -1, so Back is disabled.
            return CanWalkHistory(-1);
        }

        public ICommand NextCommand { get; private set; }

        private async Task NextExecute(object parameter)
        {
            // Forward counterpart of BackExecute. Entries ahead of the position exist only after
            // stepping back, because AddHistoryTreeItem drops them whenever a new folder is
            // recorded.
            await OnTreeItemSelected(null, 1);
        }

        private bool NextCanExecute(object parameter)
        {
            return CanWalkHistory(1);
        }

        public ICommand UpFolderCommand { get; private set; }

        /// <summary>
        /// Selects the tree item of the current folder's parent and lists it. When
        /// FindParentTreeItem finds no parent, for example for an item whose ParentPath is null, it
        /// goes to the home view instead. Afterwards the folder just left is selected in the list
        /// view.
        /// </summary>
        private async Task UpFolderExecute(object parameter)
        {
            if (_selectedTreeItem == null)
            {
                return;
            }
            using (new Scoped(delegate { _isUpdating = false; }))
            {
                _isUpdating = true;

                // Captured first, so the list selection at the end still refers to the folder
                // being left even though the reload changes the list.
                var item = _selectedTreeItem.Item;

                var found = await FindParentTreeItem(item, false);
                // Found is checked as well as null, because Find can return a result object that
                // reports no match.
                if (found != null && found.Found)
                {
                    found.TreeItem.IsSelected = true;
                    await UpdateListItems(found.TreeItem.Item);
                }
                else
                {
                    // Fallback that works like HomeExecute: deselect the current tree item, record
                    // a null history entry and show the drive list.
                    _selectedTreeItem.IsSelected = false;
                    AddHistoryTreeItem(null);
                    await UpdateListItems(null);
                }
                if (OwnerWindow is MainWindow mw)
                {
                    mw.SelectListViewItem(item);
                }
            }
        }

        private bool UpFolderCanExecute(object parameter)
        {
            // Disabled while IsListViewFavorites is set, which OnTreeItemSelected turns on for a
            // virtual drive that has no service.
            return _selectedTreeItem != null && !IsListViewFavorites;
        }

        public ICommand RefreshCommand { get; private set; }

        /// <summary>
        /// Rebuilds the drive tree and the current list while keeping tree expansion. The set of
        /// expanded items is taken before the drives are reloaded and re-applied with forceReopen
        /// true. Only then is the list reloaded for the still-selected tree item, or for home when
        /// none is selected. Mutating commands call it with a null parameter when they finish, even
        /// when their operation failed.
        /// </summary>
        private async Task RefreshExecute(object parameter)
        {
            using (new Scoped(delegate { _isUpdating = false; }))
            {
                _isUpdating = true;

                // Taken first because it reads the expansion state of the TreeItems that
                // UpdateDriveTreeItems is about to patch.
                var expandedSet = CollectExpandedTreeItems();

                // Local drives are detected again in the model before the tree is rebuilt from it.
                App.Model.UpdateLocalDrives();
                await UpdateDriveTreeItems();
                await ApplyExpandedTreeItems(expandedSet, true);
                await UpdateListItems(_selectedTreeItem?.Item);

                if (OwnerWindow is MainWindow mw)
                {
                    // The list selection is cleared because the reloaded list may no longer
                    // contain the entries that were selected.
                    mw.ListView.UnselectAll();
                }
            }
        }

        private bool RefreshCanExecute(object parameter)
        {
            return true;
        }

        public ICommand MenuCommand { get; private set; }

        /// <summary>
        /// Opens the main context menu built in the constructor; its items are bound to the
        /// commands created in InitializeCommands.
        /// </summary>
        private void MenuExecute(object parameter)
        {
            _mainMenu.IsOpen = true;
        }

        public ICommand WhitePaperCommand { get; private set; }

        public void WhitePaperExecute(object parameter)
        {
            App.BrowseWhitePaper();
        }

        public ICommand HelpCommand { get; private set; }

        private void HelpExecute(object parameter)
        {
            App.BrowseHelp();
        }

        public ICommand NewMenuCommand { get; private set; }
                
        /// <summary>
        /// The New menu is rebuilt each time it opens, so _shellNewItems, where NewMenuItem_Click
        /// looks extensions up, matches the entries just shown.
        /// </summary>
        private void NewMenuExecute(object parameter)
        {
            UpdateNewMenu();
            _newMenu.IsOpen = true;
        }

        public ICommand LayoutMenuCommand { get; private set; }

        private void LayoutMenuExecute(object parameter)
        {
            _layoutMenu.IsOpen = true;
        }

        private bool LayoutMenuCanExecute(object parameter)
        {
            return true;
        }

        public ICommand SortMenuCommand { get; private set; }

        private void SortMenuExecute(object parameter)
        {
            _sortMenu.IsOpen = true;
        }

        public ICommand NewWindowCommand { get; private set; }

        /// <summary>
        /// Opens another main window without an owner and returns at once.
        /// </summary>
        private void NewWindowExecute(object parameter)
        {
            new MainWindow().Show();
        }

        public ICommand ConnectCommand { get; private set; }

        /// <summary>
        /// Shows the login dialog modally and connects only when it returns true. A cancelled or
        /// closed dialog (false or null) does nothing. Connect is called with addCredentials left
        /// at true, so a new successful connection is also stored in Settings.Default.Credentials.
        /// </summary>
        public async Task ConnectExecute(object parameter)
        {
            _logger.ForDebugEvent().Message("{parameter}", parameter).Log();
            var lw = new LoginWindow();
            bool? result = lw.ShowDialog();
            if (result == true)
            {
                await Connect(lw.Username, lw.Password);
            }
        }

        public ICommand ProxyConfigCommand { get; private set; }

        /// <summary>
        /// Edits the proxy settings through a dialog. The view model is filled from Settings, and
        /// the values are written back and saved only when the dialog returns true, so cancelling
        /// leaves the stored settings as they were.
        /// </summary>
        public void ProxyConfigExecute(object parameter)
        {
            var pvm = new ProxyViewModel()
            {
                ProxyUrl = Settings.Default.ProxyUrl,
                ProxyPort = Settings.Default.ProxyPort,
            };
            // The proxy type goes through SetProxyType rather than the initializer, and is read
            // back through GetProxyType when saving.
            pvm.SetProxyType(Settings.Default.ProxyType);

            var pw = new ProxyWindow(pvm);
            bool? result = pw.ShowDialog();
            if (result == true)
            {
                Settings.Default.ProxyType = pvm.GetProxyType();
                Settings.Default.ProxyUrl = pvm.ProxyUrl;
                Settings.Default.ProxyPort = pvm.ProxyPort;
                Settings.Default.Save();
            }
        }

        public ICommand CheckForUpdatesCommand { get; private set; }

        private void CheckForUpdatesExecute(object parameter)
        {
            // The update check lives on the App instance; when Application.Current is not an App,
            // nothing happens.
            if (Application.Current is App app)
            {
                app.CheckForUpdates();
            }
        }

        public ICommand AboutCommand { get; private set; }

        public void AboutExecute(object parameter)
        {
            new AboutWindow(true).ShowDialog();
        }

        public ICommand OpenCommand { get; private set; }

        /// <summary>
        /// Accepts either a single ListItem or the selection list. From a list only the first
        /// ListItem is opened, because of the break, so a multi-selection opens one item. An empty
        /// list, or one without a ListItem, does nothing.
        /// </summary>
        private async Task OpenExecute(object parameter)
        {
            _logger.ForDebugEvent().Message("{parameter}", parameter).Log();

            if (parameter is ListItem listItem)
            {
                await listItem.Open();
            }
            else if (parameter is IList selectedItems && selectedItems.Count > 0)
            {
                foreach (var selectedItem in selectedItems)
                {
                    if (selectedItem is ListItem listItem2)
                    {
                        _logger.ForDebugEvent().Message("{path}", listItem2.Item.Path).Log();
                        await listItem2.Open();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Enabled only when the selection holds at least one ListItem and none of them is a drive
        /// or has a Link. For example, [file, folder] counts 2 and gives true. [file, drive]
        /// returns false as soon as the drive is seen. A null or empty parameter counts 0 and gives
        /// false. Entries that are not ListItems are ignored.
        /// </summary>
        public bool OperationCanExecute(object parameter)
        {
            var fileCount = 0;
            if (parameter is IList selectedItems && selectedItems.Count > 0)
            {
                foreach (var selectedItem in selectedItems)
                {
                    if (selectedItem is ListItem listItem)
                    {
                        if (listItem.Item.Type == "drive" || listItem.Item.Link != null)
                        {
                            return false;
                        }
                        fileCount++;
                    }
                }
            }
            return fileCount > 0;
        }

        public ICommand RenameCommand { get; private set; }

        /// <summary>
        /// Renames the first ListItem of the selection. A plain item is renamed through its service
        /// after checks for a valid name, an actual change and a clash. An item with a Link is
        /// renamed only as a favorite through App.Model.RenameFavorite. Each rejection sends an
        /// ErrorMessage through Router and stops before any change.
        /// </summary>
        public async Task RenameExecute(object parameter)
        {
            _logger.ForDebugEvent().Message("{parameter}", parameter).Log();

            FileSystemItem item = null;
            if (parameter is IList selectedItems && selectedItems.Count > 0)
            {
                foreach (var selectedItem in selectedItems)
                {
                    if (selectedItem is ListItem listItem)
                    {
                        _logger.ForDebugEvent().Message("{path}", listItem.Item.Path).Log();
                        item = listItem.Item;
                        break;
                    }
                }
            }
            if (item == null)
            {
                return;
            }

            // The name offered for editing is the link's own name for linked items and the item
            // name otherwise, so the no-change check below compares against what the user saw.
            string oldName;
            if (item.Link == null)
            {
                oldName = item.Name;
            }
            else
            {
                oldName = item.Link.Name;
            }

            // The last two arguments are 0 and the index of the last dot in the old name: 6 for
            // "report.txt", and -1 when there is no dot. NewFolderExecute passes -1 for both.
            var iw = new InputBoxWindow(Properties.Resources.Rename,
                "新しい名前を入力してください。", oldName, 0, oldName.LastIndexOf('.'));
            if (iw.ShowDialog() != true)
            {
                return;
            }
            var newName = iw.InputValue;
            // Empty input is treated like cancel and returns without a message.
            if (string.IsNullOrEmpty(newName))
            {
                return;
            }
            if (!FileSystemUtil.CheckName(newName))
            {
                Router.Send(new ErrorMessage("不正な名前が入力されました。"));
                return;
            }
            // Uses FileSystemItem's own string comparer, so whether "A.txt" against "a.txt" counts
            // as unchanged depends on that comparer.
            if (FileSystemItem.GetStringComparer().Compare(oldName, newName) == 0)
            {
                Router.Send(new ErrorMessage("名前の変更がありませんでした。"));
                return;
            }

            if (item.Link == null)
            {
                // The target path sits next to the item: the service adds its separator to
                // ParentPath and the new name follows. An existing target is refused rather than
                // overwritten.
                var path = item.Service.AppendSeparator(item.ParentPath) + newName;
                if (await item.Service.Exists(path))
                {
                    Router.Send(new ErrorMessage("既に存在している名前が入力されました。"));
                    return;
                }

                try
                {
                    // A failed rename is reported, but the refresh below still runs, so the list
                    // shows whatever state the service ended in.
                    await item.Service.RenameItem(item, newName);
                }
                catch (Exception ex)
                {
                    Router.Send(new ErrorMessage("名前変更でエラーが発生しました。" + ex.Message));
                }
                await RefreshExecute(null);
            }
            else
            {
                App.Model.RenameFavorite(item.Link, newName);
                await RefreshExecute(null);
            }
        }

        /// <summary>
        /// Same selection scan as OperationCanExecute, but items with a Link are allowed because
        /// RenameExecute handles them as favorites; only drives disable it. It is also enabled for
        /// a multi-selection, and RenameExecute then renames only the first ListItem.
        /// </summary>
        public bool RenameCanExecute(object parameter)
        {
            var fileCount = 0;
            if (parameter is IList selectedItems && selectedItems.Count > 0)
            {
                foreach (var selectedItem in selectedItems)
                {
                    if (selectedItem is ListItem listItem)
                    {
                        if (listItem.Item.Type == "drive")
                        {
                            return false;
                        }
                        fileCount++;
                    }
                }
            }
            return fileCount > 0;
        }

        public ICommand CutCommand { get; private set; }

        /// <summary>
        /// Puts the selected items on the clipboard tagged with DragDropEffects.Move. Nothing is
        /// moved or removed here: the move happens only when PasteExecute passes the clipboard
        /// contents to OperationExecute, which chooses move or copy from the DataTransfer's Effect.
        /// </summary>
        public async Task CutExecute(object parameter)
        {
            _logger.ForDebugEvent().Message("{parameter}", parameter).Log();

            if (parameter is IList selectedItems && selectedItems.Count > 0)
            {
                var effectiveItems = new List<FileSystemItem>();
                foreach (var selectedItem in selectedItems)
                {
                    if (selectedItem is ListItem listItem)
                    {
                        _logger.ForDebugEvent().Message("{path}", listItem.Item.Path).Log();
                        effectiveItems.Add(listItem.Item);
                    }
                }
                // MakeDataObject can yield null, and in that case the clipboard is left as it was.
                var dataObject = new DataTransfer(effectiveItems, DragDropEffects.Move).MakeDataObject();
                if (dataObject != null)
                {
                    // Clipboard.SetDataObject throws while another process holds the clipboard
                    // open, so it is tried up to 5 times with 200 ms pauses. After 5 failures
                    // about 1 second has passed; each failure has only been logged and the user
                    // gets no message. The false argument means the data does not stay on the
                    // clipboard once this application exits.
                    for (var i = 0; i < 5; i ++)
                    {
                        try
                        {
                            Clipboard.SetDataObject(dataObject, false);
                            break;
                        }
                        catch (Exception ex)
                        {
                            _logger.ForErrorEvent().Exception(ex).Log();
                        }
                        await Task.Delay(200);
                    }
                }
            }
        }

        public ICommand CopyCommand { get; private set; }

        /// <summary>
        /// Same as CutExecute except that the DataTransfer carries DragDropEffects.Copy, so a later
        /// paste copies instead of moving.
        /// </summary>
        public async Task CopyExecute(object parameter)
        {
            _logger.ForDebugEvent().Message("{parameter}", parameter).Log();

            if (parameter is IList selectedItems && selectedItems.Count > 0)
            {
                var effectiveItems = new List<FileSystemItem>();
                foreach (var selectedItem in selectedItems)
                {
                    if (selectedItem is ListItem listItem)
                    {
                        _logger.ForDebugEvent().Message("{path}", listItem.Item.Path).Log();
                        effectiveItems.Add(listItem.Item);
                    }
                }
                var dataObject = new DataTransfer(effectiveItems, DragDropEffects.Copy).MakeDataObject();
                if (dataObject != null)
                {
                    for (var i = 0; i < 5; i++)
                    {
                        try
                        {
                            Clipboard.SetDataObject(dataObject, false);
                            break;
                        }
                        catch (Exception ex)
                        {
                            _logger.ForErrorEvent().Exception(ex).Log();
                        }
                        await Task.Delay(200);
                    }
                }
            }
        }

        public ICommand PasteCommand { get; private set; }

        /// <summary>
        /// Shared by paste and drop. It turns the Effect into the operation word used in every
        /// dialog, refuses to upload oversized local files to a cloud destination, and asks once
        /// for confirmation listing sources and destination. It then moves or copies the items in
        /// order into toPath, settling name clashes one at a time. Any effect other than Copy or
        /// Move, such as None, returns before any dialog.
        /// </summary>
        public async Task OperationExecute(DataTransfer dataTransfer, IFileSystemService toService, string toPath)
        {
            string operation;
            switch (dataTransfer.Effect)
            {
                case DragDropEffects.Copy:
                    operation = "コピー";
                    break;
                case DragDropEffects.Move:
                    operation = "移動";
                    break;
                default:
                    return;
            }

            var title = operation + "の確認";
            var caption = "ドキュメントを" + operation + "します。よろしいですか？";

            // The size limit applies only when the destination service is cloud. Sizes come from
            // System.IO.FileInfo on the item Path, so they are read from the local file system.
            if (toService.Type == "cloud")
            {
                var tooLargeMessage = new StringBuilder();
                tooLargeMessage.Append("アップロードできるファイルサイズは " + ListItem.SizeToString(Settings.Default.MaxUploadFileSize, 0) + " までです。\n");

                var tooLargeFlag = false;

                // The scan stops at the first item whose source is itself cloud: only items before
                // it are checked, and only those of Type "file". Example: with MaxUploadFileSize
                // at 100 MB, a 150 MB local file sets tooLargeFlag and adds a line with its path
                // and size, while a 50 MB file adds nothing.
                foreach (var transferItem in dataTransfer.Items)
                {
                    var fromItem = transferItem.Item;
                    if (fromItem.Service.Type == "cloud")
                    {
                        break;
                    }
                    if (fromItem.Type == "file")
                    {
                        var fileInfo = new System.IO.FileInfo(fromItem.Path);
                        if (fileInfo.Length > Settings.Default.MaxUploadFileSize)
                        {
                            tooLargeFlag = true;
                            tooLargeMessage.Append(transferItem.Item.Path + " が " + ListItem.SizeToString(fileInfo.Length, 0) + " です。\n");
                        }
                    }
                }

                // One oversized file blocks the whole operation. The dialog lists every oversized
                // file found, and nothing is transferred.
                if (tooLargeFlag)
                {
                    await DialogUtil.ShowMessageBox(title,
                        "ファイルサイズが大きいファイルが含まれているため、" + operation + "できません。",
                        tooLargeMessage.ToString(), true);
                    return;
                }
            }

            var body = new StringBuilder();
            body.Append(operation + "元:\n");
            body.Append(string.Join("\n", dataTransfer.Items.Select(transferItem => transferItem.Item.Path).ToList()));
            body.Append("\n");
            body.Append(operation + "先:\n");
            body.Append(toPath);
            // If the confirmation returns false, both the transfer and the refresh are skipped.
            if (await DialogUtil.ShowMessageBox(title, caption, body.ToString(), false))
            {
                try
                {
                    foreach (var transferItem in dataTransfer.Items)
                    {
                        // name starts as the transfer item's Name and may be replaced by the user
                        // below. path is always rebuilt from toPath plus the current name.
                        var name = transferItem.Name;
                        var path = toService.AppendSeparator(toPath) + name;

                        _logger.ForDebugEvent().Message("{source} {result}", transferItem.Item.Path, path).Log();

                        // Loops while the target exists. "NewName" asks for another name and loops
                        // to check it again, so a second clash prompts again. "Overwrite" breaks
                        // out, and the transfer below writes over the target. Any other result,
                        // such as closing the prompt, returns: the remaining items are not
                        // transferred and the final RefreshExecute does not run.
                        while (await toService.Exists(path))
                        {
                            var cw = new OverwritePromptWindow(
                                "上書き確認", operation + "先が既に存在しています:\n" + path + "\n上書きしますか？\u3000新しい名前を入力しますか？");

                            cw.ShowDialog();
                            if (cw.PromptResult == "NewName")
                            {
                                // Fills the input with the clashing name and passes 0 and its last
                                // dot index, as RenameExecute does.
                                var iw = new InputBoxWindow(
                                    title, "新しい名前を入力してください。", name, 0, name.LastIndexOf('.'));
                                if (iw.ShowDialog() != true)
                                {
                                    return;
                                }
                                name = iw.InputValue;
                                if (string.IsNullOrEmpty(name))
                                {
                                    return;
                                }
                                if (!FileSystemUtil.CheckName(name))
                                {
                                    Router.Send(new ErrorMessage("不正な名前が入力されました。"));
                                    return;
                                }
                                path = toService.AppendSeparator(toPath) + name;
                                continue;
                            }
                            else if (cw.PromptResult != "Overwrite")
                            {
                                return;
                            }
                            break;
                        }

                        // The Effect stored in the DataTransfer decides move or copy. MoveItemEx
                        // and CopyItemEx receive the destination service, which can differ from
                        // the item's own service.
                        if (dataTransfer.Effect == DragDropEffects.Move)
                        {
                            await transferItem.Item.MoveItemEx(toService, path);
                        }
                        else
                        {
                            await transferItem.Item.CopyItemEx(toService, path);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The first failing item ends the loop. Items before it stay transferred, the
                    // rest are not attempted, and the refresh below still runs.
                    Router.Send(new ErrorMessage(operation + "処理でエラーが発生しました。" + ex.Message));
                }
                await RefreshExecute(null);
            }
        }

        /// <summary>
        /// Pastes into the folder chosen in the tree: its Path when it is a drive or directory,
        /// otherwise its ParentPath, so a file selected in the tree pastes beside itself. The
        /// clipboard read and the DataTransfer parse are each tried up to 5 times, 200 ms apart. A
        /// clipboard with no readable items ends the paste silently before OperationExecute.
        /// </summary>
        public async Task PasteExecute(object parameter)
        {
            _logger.ForDebugEvent().Message("{parameter}", parameter).Log();

            if (_selectedTreeItem == null)
            {
                return;
            }
            var toPath = _selectedTreeItem.Item.Type == "drive" || _selectedTreeItem.Item.Type == "directory" ?
                _selectedTreeItem.Item.Path : _selectedTreeItem.Item.ParentPath;

            IDataObject dataObject = null;
            for (var i = 0; i < 5; i ++)
            {
                try
                {
                    // GetDataObject can throw while another process holds the clipboard. After 5
                    // failures dataObject stays null and the method returns below.
                    dataObject = Clipboard.GetDataObject();
                    break;
                }
                catch (Exception ex)
                {
                    _logger.ForErrorEvent().Exception(ex).Log();
                }
                await Task.Delay(200);
            }

            _logger.ForDebugEvent().Message("{toPath} {dataObject}", toPath, dataObject).Log();

            if (dataObject == null)
            {
                return;
            }

            DataTransfer dataTransfer = null;
            for (var i = 0; i < 5; i++)
            {
                try
                {
                    dataTransfer = new DataTransfer(dataObject, true);
                    break;
                }
                catch (Exception ex)
                {
                    _logger.ForErrorEvent().Exception(ex).Log();
                }
                await Task.Delay(200);
            }

            // If all 5 attempts threw, dataTransfer is still null here and nothing is pasted.
            _logger.ForDebugEvent().Message("{items}", dataTransfer?.Items).Log();
            if (dataTransfer?.Items == null || dataTransfer.Items.Count == 0)
            {
                return;
            }

            // The destination service is the selected tree item's, not the service of the copied
            // items.
            await OperationExecute(dataTransfer, _selectedTreeItem.Item.Service, toPath);
        }

        /// <summary>
        /// Does the same clipboard read and DataTransfer parse as PasteExecute but without retries:
        /// a single exception is logged and disables the command. It is refused with no tree item
        /// selected or on a virtual drive, and enabled only when the parsed transfer holds at least
        /// one item. WPF re-queries CanExecute often, so the clipboard is read on each query.
        /// </summary>
        public bool PasteCanExecute(object parameter)
        {
            if (_selectedTreeItem == null)
            {
                return false;
            }
            if (_selectedTreeItem.Item.Type == "drive" && _selectedTreeItem.Item.Drive.Type == "virtual")
            {
                return false;
            }

            IDataObject dataObject;
            try
            {
                dataObject = Clipboard.GetDataObject();
            }
            catch (Exception ex)
            {
                _logger.ForErrorEvent().Exception(ex).Log();
                return false;
            }

            if (dataObject == null)
            {
                return false;
            }

            DataTransfer dataTransfer;
            try
            {
                dataTransfer = new DataTransfer(dataObject, true);
            }
            catch (Exception ex)
            {
                _logger.ForErrorEvent().Exception(ex).Log();
                return false;
            }
            if (dataTransfer.Items == null || dataTransfer.Items.Count == 0)
            {
                return false;
            }
            return true;
        }

        public ICommand DeleteCommand { get; private set; }

        /// <summary>
        /// Lists every selected ListItem path in one confirmation dialog, then deletes them in
        /// selection order. The first exception stops the remaining deletions and is reported. The
        /// refresh runs after any confirmed attempt, whether it succeeded or not. A selection
        /// without ListItems still shows the confirmation, with an empty target list.
        /// </summary>
        public async Task DeleteExecute(object parameter)
        {
            _logger.ForDebugEvent().Message("{parameter}", parameter).Log();

            if (parameter is IList selectedItems && selectedItems.Count > 0)
            {
                var caption = "ドキュメントを削除します。よろしいですか？";

                var body = new StringBuilder();
                body.Append("対象:");
                foreach (var selectedItem in selectedItems)
                {
                    if (selectedItem is ListItem listItem)
                    {
                        _logger.ForDebugEvent().Message("{path}", listItem.Item.Path).Log();
                        body.Append("\n");
                        body.Append(listItem.Item.Path);
                    }
                }
                if (!await DialogUtil.ShowMessageBox("削除の確認", caption, body.ToString(), false))
                {
                    return;
                }

                try
                {
                    foreach (var selectedItem in selectedItems)
                    {
                        if (selectedItem is ListItem listItem)
                        {
                            await listItem.Item.DeleteItem();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Router.Send(new ErrorMessage("削除処理でエラーが発生しました。" + ex.Message));
                }
                await RefreshExecute(null);
            }
        }

        public ICommand NewFolderCommand { get; private set; }

        /// <summary>
        /// Creates a folder under the selected tree item. The suggested name comes from
        /// GenerateName on the parent with the localized base name. The entry is validated, turned
        /// into a child path with MakeChildPath and refused if that path already exists. Creation
        /// errors are reported, and the tree and list are refreshed either way. NewMenuItem_Click
        /// also calls this, with a null parameter.
        /// </summary>
        public async Task NewFolderExecute(object parameter)
        {
            if (_selectedTreeItem == null)
            {
                return;
            }

            var parentItem = _selectedTreeItem.Item;
            var title = Properties.Resources.NewFolder;

            var name = await parentItem.GenerateName(Properties.Resources.NewFolderName, "");
            // Unlike the file name prompts, no dot position is passed here (-1, -1).
            var iw = new InputBoxWindow(title, "フォルダーの名前を入力してください。", name, -1, -1);
            if (iw.ShowDialog() != true)
            {
                return;
            }
            var newName = iw.InputValue;
            if (string.IsNullOrEmpty(newName))
            {
                return;
            }
            if (!FileSystemUtil.CheckName(newName))
            {
                Router.Send(new ErrorMessage("不正なフォルダーの名前が入力されました。"));
                return;
            }

            var path = parentItem.MakeChildPath(newName);
            _logger.ForDebugEvent().Message("{path}", path).Log();
            // Unlike paste there is no overwrite prompt: an existing name aborts with an error.
            if (await parentItem.Service.Exists(path))
            {
                Router.Send(new ErrorMessage("既に存在しているフォルダーの名前が入力されました。"));
                return;
            }

            try
            {
                await parentItem.Service.NewFolder(path);
            }
            catch (Exception ex)
            {
                Router.Send(new ErrorMessage("フォルダーの作成処理でエラーが発生しました。" + ex.Message));
            }
            await RefreshExecute(null);
        }

        /// <summary>
        /// Blocks creation when no tree item is selected and on a drive whose Drive.Type is
        /// "virtual"; any other selected tree item enables it.
        /// </summary>
        public bool NewFolderCanExecute(object parameter)
        {
            if (_selectedTreeItem == null)
            {
                return false;
            }
            if (_selectedTreeItem.Item.Type == "drive" && _selectedTreeItem.Item.Drive.Type == "virtual")
            {
                return false;
            }
            return true;
        }

        public ICommand PropertiesCommand { get; private set; }

        /// <summary>
        /// Catches errors per item, so one failing dialog is reported on its own and does not fault
        /// the Task.WhenAll that waits for all of them. tab is null for the default tab, or
        /// "revision" or "audit".
        /// </summary>
        private async Task ShowPropertiesImpl(FileSystemItem item, string tab)
        {
            try
            {
                await item.ShowProperties(OwnerWindow, tab);
            }
            catch (Exception ex)
            {
                Router.Send(new ErrorMessage("プロパティー表示でエラーが発生しました。" + ex.Message));
            }
        }

        /// <summary>
        /// Starts one ShowPropertiesImpl task for each selected ListItem before awaiting any of
        /// them, waits for all with Task.WhenAll, then refreshes once.
        /// </summary>
        public async Task PropertiesExecute(object parameter)
        {
            _logger.ForDebugEvent().Message("{parameter}", parameter).Log();

            if (parameter is IList selectedItems && selectedItems.Count > 0)
            {
                var list = new List<Task>();
                foreach (var selectedItem in selectedItems)
                {
                    if (selectedItem is ListItem listItem)
                    {
                        _logger.ForDebugEvent().Message("{path}", listItem.Item.Path).Log();
                        list.Add(ShowPropertiesImpl(listItem.Item, null));
                    }
                }
                await Task.WhenAll(list);
                await RefreshExecute(null);
            }
        }

        public ICommand PropertiesRevisionTabCommand { get; private set; }

        /// <summary>
        /// Same flow as PropertiesExecute, opening each item's properties on the "revision" tab.
        /// </summary>
        public async Task PropertiesRevisionTabExecute(object parameter)
        {
            _logger.ForDebugEvent().Message("{parameter}", parameter).Log();

            if (parameter is IList selectedItems && selectedItems.Count > 0)
            {
                var list = new List<Task>();
                foreach (var selectedItem in selectedItems)
                {
                    if (selectedItem is ListItem listItem)
                    {
                        _logger.ForDebugEvent().Message("{path}", listItem.Item.Path).Log();
                        list.Add(ShowPropertiesImpl(listItem.Item, "revision"));
                    }
                }
                await Task.WhenAll(list);
                await RefreshExecute(null);
            }
        }

        public ICommand PropertiesAuditTabCommand { get; private set; }

        /// <summary>
        /// Same flow as PropertiesExecute, with the "audit" tab.
        /// </summary>
        public async Task PropertiesAuditTabExecute(object parameter)
        {
            _logger.ForDebugEvent().Message("{parameter}", parameter).Log();

            if (parameter is IList selectedItems && selectedItems.Count > 0)
            {
                var list = new List<Task>();
                foreach (var selectedItem in selectedItems)
                {
                    if (selectedItem is ListItem listItem)
                    {
                        _logger.ForDebugEvent().Message("{path}", listItem.Item.Path).Log();
                        list.Add(ShowPropertiesImpl(listItem.Item, "audit"));
                    }
                }
                await Task.WhenAll(list);
                await RefreshExecute(null);
            }
        }

        public ICommand DisconnectCommand { get; private set; }

        /// <summary>
        /// Disconnects the selected cloud drives. Entries that are not cloud drives are skipped
        /// without a message, so the confirmation lists only cloud drive names. For each drive it
        /// removes the drive from App.Model and its credential entry, matched by drive name, then
        /// saves the settings once for all of them.
        /// </summary>
        public async Task DisconnectExecute(object parameter)
        {
            var drives = new List<FileSystemDrive>();
            if (parameter is IList selectedItems && selectedItems.Count > 0)
            {
                foreach (var selectedItem in selectedItems)
                {
                    if (selectedItem is ListItem listItem && listItem.Item.Type == "drive" && listItem.Item.Drive.Type == "cloud")
                    {
                        drives.Add(listItem.Item.Drive);
                    }
                }
            }
            if (drives.Count == 0)
            {
                return;
            }

            var caption = Properties.Resources.CloudDrive + "を切断します。よろしいですか？";
            var body = new StringBuilder();
            body.Append("対象:");
            foreach (var drive in drives)
            {
                body.Append("\n");
                body.Append(drive.Name);
            }
            if (!await DialogUtil.ShowMessageBox("切断の確認", caption, body.ToString(), false))
            {
                return;
            }

            // _isUpdating makes OnDrivesChanged skip its reload for each Drives change raised in
            // this block. The tree is rebuilt once afterwards, and the list is reloaded only when
            // the home view (ParentItem null), which lists the drives, is showing.
            using (new Scoped(delegate { _isUpdating = false; }))
            {
                _isUpdating = true;

                foreach (var drive in drives)
                {
                    App.Model.RemoveDrive(drive.Type, drive.Name);
                    CredUtil.Remove(Settings.Default.Credentials, drive.Name);
                }
                Settings.Default.Save();

                await UpdateDriveTreeItems();
                if (ParentItem == null)
                {
                    await UpdateListItems(null);
                }
            }
        }

        /// <summary>
        /// Enabled only when there is at least one ListItem and every ListItem in the selection is
        /// a cloud drive; a single local drive or file among them disables it.
        /// </summary>
        public bool DisconnectCanExecute(object parameter)
        {
            var cloudCount = 0;
            if (parameter is IList selectedItems && selectedItems.Count > 0)
            {
                foreach (var selectedItem in selectedItems)
                {
                    if (selectedItem is ListItem listItem)
                    {
                        if (listItem.Item.Type != "drive" || listItem.Item.Drive.Type != "cloud")
                        {
                            return false;
                        }
                        cloudCount++;
                    }
                }
            }
            return cloudCount > 0;
        }

        public ICommand EmptyTrashCommand { get; private set; }

        /// <summary>
        /// Acts on the first drive in the selection only. Drives that are not cloud are emptied
        /// through ShellUtil by drive name, with no confirmation here. Cloud drives get a
        /// MessageBox confirmation and then the client's ApiDeleteTrashes call, whose failure is
        /// reported. Neither path refreshes the view.
        /// </summary>
        public async Task EmptyTrashExecute(object parameter)
        {
            var drives = new List<FileSystemDrive>();
            if (parameter is IList selectedItems && selectedItems.Count > 0)
            {
                foreach (var selectedItem in selectedItems)
                {
                    if (selectedItem is ListItem listItem && listItem.Item.Type == "drive")
                    {
                        drives.Add(listItem.Item.Drive);
                    }
                }
            }
            if (drives.Count == 0)
            {
                return;
            }

            var drive = drives[0];
            if (drive.Type != "cloud")
            {
                ShellUtil.EmptyTrash(drive.Name);
            }
            else
            {
                if (MessageBox.Show("ごみ箱を空にします。よろしいですか？", "ごみ箱消去の確認",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                {
                    return;
                }

                try
                {
                    await drive.Service.Client.ApiDeleteTrashes();
                }
                catch (Exception ex)
                {
                    Router.Send(new ErrorMessage("ごみ箱消去でエラーが発生しました。" + ex.Message));
                }
            }
        }

        /// <summary>
        /// Enabled when the selection has at least one ListItem and every ListItem is a drive, of
        /// any drive type.
        /// </summary>
        public bool EmptyTrashCanExecute(object parameter)
        {
            var driveCount = 0;
            if (parameter is IList selectedItems && selectedItems.Count > 0)
            {
                foreach (var selectedItem in selectedItems)
                {
                    if (selectedItem is ListItem listItem)
                    {
                        if (listItem.Item.Type != "drive")
                        {
                            return false;
                        }
                        driveCount++;
                    }
                }
            }
            return driveCount > 0;
        }

        public ICommand OpenTrashCommand { get; private set; }

        /// <summary>
        /// Collects candidate drives first from selected items that have a Drive and no Link, then
        /// from the selected tree item. Only drives[0] is used, so a list selection takes
        /// precedence over the tree selection. A cloud drive opens a TrashWindow; any other goes
        /// through ShellUtil.OpenTrash.
        /// </summary>
        public async Task OpenTrashExecute(object parameter)
        {
            var drives = new List<FileSystemDrive>();
            if (parameter is IList selectedItems && selectedItems.Count > 0)
            {
                foreach (var selectedItem in selectedItems)
                {
                    if (selectedItem is ListItem listItem)
                    {
                        var item = listItem.Item;
                        if (item != null && item.Link == null && item.Drive != null)
                        {
                            drives.Add(item.Drive);
                        }
                    }
                }
            }
            // The tree item's drive is appended last, so it is used only when no list item
            // qualifies.
            if (_selectedTreeItem is TreeItem treeItem)
            {
                if (treeItem.Item != null && treeItem.Item.Link == null && treeItem.Item.Drive != null)
                {
                    drives.Add(treeItem.Item.Drive);
                }
            }
            if (drives.Count == 0)
            {
                return;
            }

            var drive = drives[0];
            if (drive.Type != "cloud")
            {
                await ShellUtil.OpenTrash(drive);
            }
            else
            {
                // Shown without awaiting, so the command finishes while the trash window stays
                // open.
                new TrashWindow(new TrashViewModel() { Drive = drive }).Show();
            }
        }

        /// <summary>
        /// Uses the same rules as OpenTrashExecute, but returns true at the first item that
        /// qualifies.
        /// </summary>
        public bool OpenTrashCanExecute(object parameter)
        {
            if (parameter is IList selectedItems && selectedItems.Count > 0)
            {
                foreach (var selectedItem in selectedItems)
                {
                    if (selectedItem is ListItem listItem)
                    {
                        var item = listItem.Item;
                        if (item != null && item.Link == null && item.Drive != null)
                        {
                            return true;
                        }
                    }
                }
            }
            if (_selectedTreeItem is TreeItem treeItem)
            {
                if (treeItem.Item != null && treeItem.Item.Link == null && treeItem.Item.Drive != null)
                {
                    return true;
                }
            }
            return false;
        }

        public ICommand FavoriteCommand { get; private set; }

        /// <summary>
        /// Adds the first selected ListItem to the favorites in App.Model and refreshes. An item
        /// already returned by FindFavorite is refused, and so is any drive, each with an
        /// ErrorMessage; the duplicate check runs before the drive check.
        /// </summary>
        public async Task FavoriteExecute(object parameter)
        {
            _logger.ForDebugEvent().Message("{parameter}", parameter).Log();

            FileSystemItem item = null;
            if (parameter is IList selectedItems && selectedItems.Count > 0)
            {
                foreach (var selectedItem in selectedItems)
                {
                    if (selectedItem is ListItem listItem)
                    {
                        _logger.ForDebugEvent().Message("{path}", listItem.Item.Path).Log();
                        item = listItem.Item;
                        break;
                    }
                }
            }
            if (item == null)
            {
                return;
            }

            var existingItem = App.Model.FindFavorite(item);
            if (existingItem != null)
            {
                Router.Send(new ErrorMessage("既にお気に入りに登録されています。"));
                return;
            }

            if (item.Type == "drive")
            {
                Router.Send(new ErrorMessage("ドライブはお気に入りに登録できません。"));
                return;
            }
            App.Model.Favorite(item);

            await RefreshExecute(null);
        }

        /// <summary>
        /// Enabled when the first ListItem of the selection is not a drive. Existing favorites are
        /// not checked here, so a duplicate is caught only when the command runs.
        /// </summary>
        public bool FavoriteCanExecute(object parameter)
        {
            FileSystemItem item = null;
            if (parameter is IList selectedItems && selectedItems.Count > 0)
            {
                foreach (var selectedItem in selectedItems)
                {
                    if (selectedItem is ListItem listItem)
                    {
                        _logger.ForDebugEvent().Message("{path}", listItem.Item.Path).Log();
                        item = listItem.Item;
                        break;
                    }
                }
            }
            if (item == null)
            {
                return false;
            }
            if (item.Type == "drive")
            {
                return false;
            }
            return true;
        }

        public ICommand UnfavoriteCommand { get; private set; }

        /// <summary>
        /// Removes the favorite given by the first selected ListItem's Link, then refreshes.
        /// </summary>
        public async Task UnfavoriteExecute(object parameter)
        {
            _logger.ForDebugEvent().Message("{parameter}", parameter).Log();

            FileSystemItem item = null;
            if (parameter is IList selectedItems && selectedItems.Count > 0)
            {
                foreach (var selectedItem in selectedItems)
                {
                    if (selectedItem is ListItem listItem)
                    {
                        _logger.ForDebugEvent().Message("{path}", listItem.Item.Path).Log();
                        item = listItem.Item;
                        break;
                    }
                }
            }
            if (item == null)
            {
                return;
            }

            App.Model.Unfavorite(item.Link);

            await RefreshExecute(null);
        }

        /// <summary>
        /// Always enabled; the selection is looked at only when the command runs.
        /// </summary>
        public bool UnfavoriteCanExecute(object parameter)
        {
            return true;
        }

        public ICommand ShareCommand { get; private set; }

        /// <summary>
        /// Uses ShareCanExecuteImpl both as the guard and as the source of the items, so running
        /// the command checks the same rules again. Each file becomes a ShareItem. The default
        /// message begins with the family name followed directly by the first name, both from the
        /// first item's drive client.
        /// </summary>
        public async Task ShareExecute(object parameter)
        {
            var fileSystemItems = ShareCanExecuteImpl(parameter);
            if (fileSystemItems == null)
            {
                return;
            }
            var viewModel = new ShareViewModel();
            foreach (var item in fileSystemItems)
            {
                viewModel.Items.Add(new ShareItem(item));
            }
            var client = fileSystemItems.First().Drive.Service.Client;
            viewModel.Message = client.FamilyName + client.FirstName + "です。ファイルを共有します。";

            var window = new ShareWindow(viewModel);
            await DialogUtil.ShowDialog(window);
        }

        /// <summary>
        /// Returns the selected items when sharing is possible and null otherwise. The drive checks
        /// look only at the first item: its drive must be cloud, have a client, and not have
        /// ShareConfigDisabled. Then every item must be of Type "file", so one folder disables
        /// sharing. Example: two files on a cloud drive give a list of 2; a cloud file plus a
        /// folder gives null.
        /// </summary>
        private List<FileSystemItem> ShareCanExecuteImpl(object parameter)
        {
            var fileSystemItems = new List<FileSystemItem>();
            if (parameter is IList selectedItems && selectedItems.Count > 0)
            {
                foreach (var selectedItem in selectedItems)
                {
                    if (selectedItem is ListItem listItem)
                    {
                        fileSystemItems.Add(listItem.Item);
                    }
                }
            }
            if (fileSystemItems.Count == 0)
            {
                return null;
            }
            if (fileSystemItems.First().Drive.Type != "cloud")
            {
                return null;
            }
            // The client null check has to come first, because ShareConfigDisabled is read through
            // the client.
            if (fileSystemItems.First().Drive.Service.Client == null)
            {
                return null;
            }
            if (fileSystemItems.First().Drive.Service.Client.ShareConfigDisabled)
            {
                return null;
            }
            foreach (var fileSystemItem in fileSystemItems)
            {
                if (fileSystemItem.Type != "file")
                {
                    return null;
                }
            }
            return fileSystemItems;
        }

        public bool ShareCanExecute(object parameter)
        {
            return ShareCanExecuteImpl(parameter) != null;
        }

        public ICommand SelectAllCommand;

        public ICommand ClearSelectionCommand;

        public ICommand InvertSelectionCommand;

        /// <summary>
        /// The selection commands act directly on MainWindow's ListView and complete synchronously;
        /// with any other owner window they do nothing.
        /// </summary>
        public Task SelectAllExecute(object parameter)
        {
            if (OwnerWindow is MainWindow mw)
            {
                mw.ListView.SelectAll();
            }
            return Task.CompletedTask;
        }

        public Task ClearSelectionExecute(object parameter)
        {
            if (OwnerWindow is MainWindow mw)
            {
                mw.ListView.UnselectAll();
            }
            return Task.CompletedTask;
        }

        public Task InvertSelectionExecute(object parameter)
        {
            if (OwnerWindow is MainWindow mw)
            {
                mw.InvertListViewSelection();
            }
            return Task.CompletedTask;
        }

        public ICommand DragCommand { get; private set; }

        /// <summary>
        /// Starts a drag of the given items unless any of them is a drive or has a Link. The
        /// DataTransfer is built with DragDropEffects.None, while DoDragDrop offers Copy and Move.
        /// DoDragDrop blocks until the drop ends, and the effect it returns is then sent through
        /// Router.
        /// </summary>
        public void DragExecute(DragArgs e)
        {
            if (e.Items.Any((FileSystemItem item) => item.Type == "drive" || item.Link != null))
            {
                return;
            }

            var dataObject = new DataTransfer(e.Items, DragDropEffects.None).MakeDataObject();
            if (dataObject != null)
            {
                var effect = DragDrop.DoDragDrop(e.Element, dataObject, DragDropEffects.Copy | DragDropEffects.Move);
                Router.Send(effect);
            }
        }

        public ICommand DropCommand { get; private set; }

        /// <summary>
        /// Finds the target folder the way PasteExecute does, from the item dropped on: its Path
        /// for a drive or directory, otherwise its ParentPath, together with that item's service.
        /// The DataTransfer's Effect then decides in OperationExecute whether to copy, move or do
        /// nothing.
        /// </summary>
        public async Task DropExecute(DropArgs e)
        {
            _logger.ForDebugEvent().Message("{effect}", e.DataTransfer.Effect).Log();
            var toPath = e.Item.Type == "drive" || e.Item.Type == "directory" ? e.Item.Path : e.Item.ParentPath;
            await OperationExecute(e.DataTransfer, e.Item.Service, toPath);
        }
    }
}
