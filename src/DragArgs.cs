/*
 * Pairs the element a drag starts from with the file system items being dragged.
 */
using System.Collections.Generic;
using System.Windows;

namespace home_file_manager {

    public class DragArgs {
        public UIElement Element { get; }
        public List<FileSystemItem> Items { get; }

        public DragArgs(UIElement element, List<FileSystemItem> items) {
            Element = element;
            Items = items;
        }
    }
}
