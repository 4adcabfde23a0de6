/*
 * Wraps a transferred file system item, exposing its name and small icon as read-only properties
 * for display.
 */
using System.Windows.Media.Imaging;

namespace home_file_manager {

    public class DataTransferItem {

        public DataTransferItem(FileSystemItem item) {
            Item = item;
        }

        public FileSystemItem Item { get; }

        public string Name {
            get { return Item.Name; }
        }

        public BitmapSource IconBitmap {
            get { return Item.Info.IconBitmap; }
        }
    }
}
