/*
 * Holds the transfer data of a drag-and-drop together with the FileSystemItem it concerns, both
 * fixed at construction.
 */
using System.Windows;
using System.Windows.Controls;

namespace home_file_manager
{
    public class DropArgs
    {
        public DataTransfer DataTransfer { get; }
        public FileSystemItem Item { get; }
        public DropArgs(DataTransfer dataTransfer, FileSystemItem item)
        {
            DataTransfer = dataTransfer;
            Item = item;
        }
    }
}
