/*
 * Carries the items of a drag or clipboard operation, and the chosen effect, between the app and
 * the system data object. One constructor wraps the app's own items for an outgoing operation, and
 * the other reads an incoming data object. MakeDataObject writes items and effect out, using the
 * file-drop format for local drives and a JSON format otherwise. During a drag, Update picks the
 * effect for the hovered target and sets TitleIcon and TitleText, raising PropertyChanged so bound
 * UI can show the result.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using NLog;

namespace home_file_manager {
    using Dict = System.Collections.Generic.Dictionary<string, object>;

    public class DataTransfer : INotifyPropertyChanged {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Local items travel as a plain path array that other applications can read; cloud items
        /// use the app's own format name with a JSON payload.
        /// </summary>
        public static readonly string LocalFormat = DataFormats.FileDrop;
        public static readonly string CloudFormat = "home-file-manager";

        private static readonly string TitleIconNone = "\uF140";
        private static readonly string TitleIconCopy = "\uF413";
        private static readonly string TitleIconMove = "\uE8DE";

        private string _titleIcon = TitleIconNone;
        private string _titleText = Properties.Resources.DataTransferTextNone;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Wraps the app's own selection for an outgoing drag or copy; the effect stays as given
        /// until Update changes it.
        /// </summary>
        public DataTransfer(List<FileSystemItem> items, DragDropEffects effect = DragDropEffects.None) {
            Items = items.Select(item => new DataTransferItem(item)).ToList();
            Effect = effect;
        }

        /// <summary>
        /// If the data object holds neither format, Items stays null; MakeDataObject and Update
        /// both treat that as nothing to transfer.
        /// </summary>
        public DataTransfer(IDataObject dataObject, bool updateEffect = false) {
            if (dataObject.GetDataPresent(LocalFormat)) {
                // Paths that can no longer be read become null items and are filtered out.
                if (dataObject.GetData(LocalFormat) is string[] paths) {
                    Items = paths.Select(path => MakeLocalFileSystemItem(path)).Where(item => item != null).Select(item => new DataTransferItem(item)).ToList();
                }
            } else if (dataObject.GetDataPresent(CloudFormat)) {
                if (dataObject.GetData(CloudFormat) is string json) {
                    Items = new List<DataTransferItem>();
                    var objs = JsonUtil.GetArray(JsonUtil.DecodeAsObject(json), "items");
                    foreach (var obj in objs) {
                        var dict = JsonUtil.ConvToObject(obj);
                        // Cloud entries are resolved to a drive by username; entries whose drive
                        // is not currently known are dropped.
                        var drive = App.Model.FindDrive("cloud", JsonUtil.Get<string>(dict, "username"));
                        if (drive != null) {
                            Items.Add(new DataTransferItem(new FileSystemItem(drive, JsonUtil.Get<string>(dict, "type"), JsonUtil.Get<string>(dict, "path"), JsonUtil.Get<string>(dict, "name"))));
                        }
                    }
                }
            }
            // Clipboard pastes default to copy and become move only when the low byte of Preferred
            // DropEffect is Move.
            if (updateEffect) {
                Effect = DragDropEffects.Copy;
                if (dataObject.GetDataPresent("Preferred DropEffect")) {
                    using (var stream = (MemoryStream)dataObject.GetData("Preferred DropEffect")) {
                        if (stream != null && stream.Length > 0 && stream.ToArray()[0] == (byte)DragDropEffects.Move) {
                            Effect = DragDropEffects.Move;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Set by the constructors, then replaced by each Update call.
        /// </summary>
        public DragDropEffects Effect { get; private set; }

        public string TitleIcon {
            get { return _titleIcon; }
            set {
                _titleIcon = value;
                OnPropertyChanged("TitleIcon");
            }
        }

        public string TitleText {
            get { return _titleText; }
            set {
                _titleText = value;
                OnPropertyChanged("TitleText");
            }
        }

        public List<DataTransferItem> Items { get; }

        public DataObject MakeDataObject() {
            if (Items == null || Items.Count == 0) {
                return null;
            }
            DataObject dataObject = null;
            // The format follows the first item's drive type, and all items are written in that
            // one format.
            if (Items.First().Item.Drive.Type == "local") {
                dataObject = new DataObject(LocalFormat, Items.Select(dataTransferItem => dataTransferItem.Item.Path).ToArray());
            } else {
                // Each cloud item is stored by username, type, path and name, the same keys the
                // data-object constructor reads back.
                var json = JsonUtil.Encode(new Dict() { { "items", Items.Select(dataTransferItem => new Dict() {
                    { "username", dataTransferItem.Item.Service.Client.Username },
                    { "type", dataTransferItem.Item.Type },
                    { "path", dataTransferItem.Item.Path },
                    { "name", dataTransferItem.Item.Name }
                }) } });
                dataObject = new DataObject(CloudFormat, json);
            }
            // Remark:
            //   WPF doesn't propagate the dropEffect to DoDragDrop's return value, GetDataPresent("Preferred DropEffect") should be used
            switch (Effect) {
                case DragDropEffects.Copy:
                    // Copy|Link, stored as a little-endian four-byte value.
                    dataObject.SetData("Preferred DropEffect", new MemoryStream(new byte[] { (byte)(DragDropEffects.Copy | DragDropEffects.Link), 0, 0, 0 }));
                    break;
                case DragDropEffects.Move:
                    dataObject.SetData("Preferred DropEffect", new MemoryStream(new byte[] { (byte)DragDropEffects.Move, 0, 0, 0 }));
                    break;
            }
            return dataObject;
        }

        /// <summary>
        /// An effect that the drag source does not allow falls back to None, so the icon, text,
        /// stored Effect and e.Effects always agree.
        /// </summary>
        private void UpdateImpl(DragEventArgs e, DragDropEffects effect) {
            if ((e.AllowedEffects & effect) != effect) {
                effect = DragDropEffects.None;
            }
            switch (effect) {
                case DragDropEffects.Copy:
                    TitleIcon = TitleIconCopy;
                    TitleText = Properties.Resources.DataTransferTextCopy;
                    break;
                case DragDropEffects.Move:
                    TitleIcon = TitleIconMove;
                    TitleText = Properties.Resources.DataTransferTextMove;
                    break;
                default:
                    TitleIcon = TitleIconNone;
                    TitleText = Properties.Resources.DataTransferTextNone;
                    break;
            }
            Effect = effect;
            e.Effects = effect;
        }

        /// <summary>
        /// Rejects targets in this order: no target or no items, a virtual drive's root, an item
        /// with a Link, a drive or directory that the first item IsChildOf, or a file sharing the
        /// first item's parent. Otherwise Ctrl forces copy and Shift forces move, with Ctrl winning
        /// when both are held. Without modifiers the effect is move within the same drive and copy
        /// across drives.
        /// </summary>
        public void Update(FileSystemItem item, DragEventArgs e) {
            if (item == null || Items == null || Items.Count == 0) {
                UpdateImpl(e, DragDropEffects.None);
                return;
            }
            if (item.Type == "drive" && item.Drive.Type == "virtual") {
                UpdateImpl(e, DragDropEffects.None);
                return;
            }
            if (item.Link != null) {
                UpdateImpl(e, DragDropEffects.None);
                return;
            }
            if (item.Type == "drive" || item.Type == "directory") {
                if (Items.First().Item.IsChildOf(item)) {
                    UpdateImpl(e, DragDropEffects.None);
                    return;
                }
            } else {
                if (Items.First().Item.HasSameParent(item)) {
                    UpdateImpl(e, DragDropEffects.None);
                    return;
                }
            }
            if ((e.KeyStates & DragDropKeyStates.ControlKey) == DragDropKeyStates.ControlKey) {
                UpdateImpl(e, DragDropEffects.Copy);
            } else if ((e.KeyStates & DragDropKeyStates.ShiftKey) == DragDropKeyStates.ShiftKey) {
                UpdateImpl(e, DragDropEffects.Move);
            } else if (Items.First().Item.Drive == item.Drive) {
                UpdateImpl(e, DragDropEffects.Move);
            } else {
                UpdateImpl(e, DragDropEffects.Copy);
            }
        }

        private void OnPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Builds a local item on a drive rooted at the path's root and typed by its directory
        /// attribute; any failure, such as a path that no longer exists, is logged as a warning and
        /// yields null.
        /// </summary>
        private static FileSystemItem MakeLocalFileSystemItem(string path) {
            try {
                return new FileSystemItem(new FileSystemDrive(new LocalFileSystemService(), Path.GetPathRoot(path)), (File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory ? "directory" : "file", path, Path.GetFileName(path));
            } catch (System.Exception e) {
                _logger.ForWarnEvent().Exception(e).Log();
            }
            return null;
        }
    }
}
