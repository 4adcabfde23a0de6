/*
 * Wraps a FileSystemItem as a bindable list row: it formats date, size and usage for display,
 * raises PropertyChanged when a replacement item changes those values, and records when the row
 * was selected. Opening and selection changes become Opened, Selected and Unselected messages sent
 * through the MessageRouter given at construction. Icons are captured from the first item and kept
 * until their setters replace them.
 */
using NLog;
using System;
using System.ComponentModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media;

namespace home_file_manager
{
    public class ListItem : INotifyPropertyChanged
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public ListItem(MessageRouter router, FileSystemItem item)
        {
            // item must be non-null; its Info icons are copied here, and the Item setter does not
            // refresh them.
            _router = router;
            _item = item;
            _iconBitmap = item.Info.IconBitmap;
            _largeIconBitmap = item.Info.LargeIconBitmap;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private readonly MessageRouter _router;
        private FileSystemItem _item;
        private bool _isSelected;
        private ImageSource _iconBitmap;
        private ImageSource _largeIconBitmap;

        // ファイルシステムアイテム
        public FileSystemItem Item
        {
            get => _item;
            set
            {
                // Old and new item are compared by their formatted values, so an event fires only
                // when the displayed text or rate changes; Name and Type get no notification.
                // value must be non-null.
                FileSystemItem oldItem = _item;
                _item = value;
                if (GetDateModified(oldItem) != GetDateModified(_item))
                {
                    OnPropertyChanged("DateModified");
                }
                if (GetSize(oldItem) != GetSize(_item))
                {
                    OnPropertyChanged("Size");
                }
                if (GetUsageRate(oldItem) != GetUsageRate(_item))
                {
                    OnPropertyChanged("UsageRate");
                }
            }

        }

        // 名前
        public string Name => Item.Name;

        // 更新日時
        public string DateModified => GetDateModified(Item);

        // サイズ
        public string Size => GetSize(Item);

        // 使用率
        public double UsageRate => GetUsageRate(Item);

        // アイコン
        public ImageSource IconBitmap
        {
            get
            {
                // Virtual drives always get a font glyph at size 16, built anew on each read, and
                // a value given to the setter is not shown for them.
                if (Item.Type == "drive" && Item.Drive.Type == "virtual")
                {
                    return IconFontUtil.MakeDrawingImage("\uE728", 16);
                }
                else
                {
                    return _iconBitmap;
                }
            }
            set
            {
                _iconBitmap = value;
                OnPropertyChanged("IconBitmap");
            }
        }

        // アイコン大
        public ImageSource LargeIconBitmap
        {
            get
            {
                if (Item.Type == "drive" && Item.Drive.Type == "virtual")
                {
                    // The large icon of a virtual drive uses the same glyph and size as the small
                    // one.
                    return IconFontUtil.MakeDrawingImage("\uE728", 16);
                }
                else
                {
                    return _largeIconBitmap;
                }
            }
            set
            {
                _largeIconBitmap = value;
                OnPropertyChanged("LargeIconBitmap");
            }
        }

        // アイコン読み込み済みフラグ
        public bool IsBitmapLoaded { get; set; } = false;

        // タイプ
        public string Type => Item.Info.Type;

        // 選択時かどうか
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _logger.ForDebugEvent()
                    .Message("{isSelected} {value} {path}", _isSelected, value, Item.Path)
                    .Log();
                // The timestamp changes only on a transition: false to true stamps the current
                // time, true to false clears it, and setting the same value again keeps the stamp.
                // PropertyChanged is raised even when the value does not change.
                if (_isSelected)
                {
                    // 選択OFF
                    if (!value)
                    {
                        SelectedDateTime = null;
                    }
                }
                else
                {
                    // 選択ON
                    if (value)
                    {
                        SelectedDateTime = DateTime.Now;
                    }
                }
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        // 選択時の日時
        public DateTime? SelectedDateTime { get; set; }

        public async Task Open()
        {
            await _router.SendAsync(new Opened(this));
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public async Task OnSelected()
        {
            _logger.ForDebugEvent()
                .Message("{path}", Item.Path)
                .Log();
            await _router.SendAsync(new Selected(this));
        }

        public async Task OnUnselected()
        {
            _logger.ForDebugEvent()
                .Message("{path}", Item.Path)
                .Log();
            await _router.SendAsync(new Unselected(this));
        }

        /// <summary>
        /// Message types that carry the row that was opened, selected or unselected to the router.
        /// </summary>
        public class Opened
        {
            public ListItem ListItem { get; }
            public Opened(ListItem listItem)
            {
                ListItem = listItem;
            }
        }

        public class Selected
        {
            public ListItem ListItem { get; }
            public Selected(ListItem listItem)
            {
                ListItem = listItem;
            }
        }

        public class Unselected
        {
            public ListItem ListItem { get; }
            public Unselected(ListItem listItem)
            {
                ListItem = listItem;
            }
        }

        private static string GetDateModified(FileSystemItem item)
        {
            if (item.LastModifiedTime is DateTime time)
            {
                // "/" in a custom DateTime format stands for the current culture's date separator,
                // so the text can differ from the literal pattern.
                return time.ToString("yyyy/MM/dd HH:mm");
            }
            else
            {
                return "";
            }
        }

        private static string GetSize(FileSystemItem item)
        {
            if (item.Size is long size)
            {
                StringBuilder sb = new StringBuilder();
                if (item.Type == "drive")
                {
                    // Drives start at unit 3 (GB) and show used / total, so 536870912000 bytes
                    // used prints "500 GB"; other items start at bytes, so 1536 prints "1.5 KB".
                    sb.Append(SizeToString(size, 3));
                    if (item.TotalSize is long total)
                    {
                        sb.Append(" / ");
                        sb.Append(SizeToString(total, 3));
                    }
                }
                else
                {
                    sb.Append(SizeToString(size, 0));
                }
                return sb.ToString();
            }
            else
            {
                return "";
            }
        }

        private static double GetUsageRate(FileSystemItem item)
        {
            if (item.Size is long size)
            {
                if (item.TotalSize is long total)
                {
                    if (total != 0)
                    {
                        // Percent of total in use: 250 of 1000 gives 25. A missing value or a zero
                        // total gives 0, so there is no division by zero.
                        return (double)size / total * 100;
                    }
                }
            }
            return 0;
        }

        public static string SizeToString(double size, int minimumUnit)
        {
            // The value is divided by 1024 until it is under 1024 and the unit index has reached
            // minimumUnit, so with minimumUnit 3, 536870912 bytes prints "0.5 GB".
            string[] units = new string[] { "B", "KB", "MB", "GB", "TB", "PB" };
            int unit;
            for (unit = 0; unit < units.Length; ++unit)
            {
                if (size < 1024 && unit >= minimumUnit)
                {
                    break;
                }
                // If the loop runs past PB, unit would equal units.Length and the index below would
                // fail; PB is the largest unit.
                size /= 1024;
            }
            // "0.#" keeps at most one decimal and drops a trailing zero, so 500.0 prints "500".
            return string.Format("{0:0.#} {1}", size, units[unit]);
        }
    }
}
