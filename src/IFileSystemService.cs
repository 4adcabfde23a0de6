using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace home_file_manager {

    /// <summary>
    /// The wrapper interface of the service client of the file system of the server
    /// to provide all the methods needed to operate file operations.
    /// </summary>
    public interface IFileSystemService {
        /// <summary>
        /// Return the type of the service.
        /// </summary>
        /// <value>
        /// The service type.
        /// </value>
        string Type {
            // Type is read-only, so a service's type cannot be changed after it is created. It is
            // a plain string, so nothing restricts its values; comparisons between services depend
            // on the exact text each implementation returns.
            get;
        }

        /// <summary>
        /// Gets the client.
        /// </summary>
        /// <value>
        /// The client.
        /// </value>
        Client Client {
            // Client is read-only. Copy and move calls take the destination as another
            // IFileSystemService, so two services with different clients can be passed to each
            // other. Path helpers such as NormalizePath, GetParentPath and AppendSeparator are
            // synchronous and return strings, while item operations return tasks. Most of those
            // tasks yield a bool status, which callers must check. GetItem yields a string and
            // SaveItem yields an int status, and ShowProperties takes a WPF Window plus a tab
            // name. CopyItemEx and MoveItemEx take a full new path rather than a destination
            // folder, as their parameter names show. CleanUp returns nothing and takes no
            // arguments.
            get;
        }

        /// <summary>
        /// Loads the item of the drive.
        /// </summary>
        /// <param name="drive">The drive.</param>
        /// <returns>The loaded drive item.</returns>
        Task<FileSystemItem> LoadItem(FileSystemDrive drive);

        /// <summary>
        /// Normalizes the path.
        /// </summary>
        /// <param name="path">The path to be normalized.</param>
        /// <returns>The normalized path.</returns>
        string NormalizePath(string path);

        /// <summary>
        /// Gets the parent path of the given path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>The parent path.</returns>
        string GetParentPath(string path);

        /// <summary>
        /// Appends the separator at the tail of the path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>The path with the separator at the tail.</returns>
        string AppendSeparator(string path);

        /// <summary>
        /// Loads the given item of the current drive.
        /// </summary>
        /// <param name="parentItem">The parent item.</param>
        /// <returns>The loaded items.</returns>
        Task<List<FileSystemItem>> LoadItems(FileSystemItem parentItem);

        /// <summary>
        /// Opens the item of the service.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>The task completion status.</returns>
        Task<bool> OpenItem(FileSystemItem item);

        /// <summary>
        /// Opens the item of the service with the given application.
        /// </summary>
        /// <param name="openWithItem">The application.</param>
        /// <param name="item">The item.</param>
        /// <returns>The task completion status.</returns>
        Task<bool> OpenItem(OpenWithItem openWithItem, FileSystemItem item);

        /// <summary>
        /// Gets the item of the service.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>The task completion status.</returns>
        Task<string> GetItem(FileSystemItem item);

        /// <summary>
        /// Saves the item of the service.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="path">The path.</param>
        /// <returns>The save status.</returns>
        Task<int> SaveItem(FileSystemItem item, string path);

        /// <summary>
        /// Copies the item to another service.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="toService">The destination service.</param>
        /// <param name="toPath">The destination item path.</param>
        /// <returns>The task completion status.</returns>
        Task<bool> CopyItem(FileSystemItem item, IFileSystemService toService, string toPath);

        /// <summary>
        /// Copies the item to another service.
        /// It would remove the item before copying it if the one with the same name exists in the destination service.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="toService">The destination service.</param>
        /// <param name="newPath">The new path.</param>
        /// <returns>The task completion status.</returns>
        Task<bool> CopyItemEx(FileSystemItem item, IFileSystemService toService, string newPath);

        /// <summary>
        /// Moves the item to another service.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="toService">To service.</param>
        /// <param name="toPath">To path in the service.</param>
        /// <returns>The task completion status.</returns>
        Task<bool> MoveItem(FileSystemItem item, IFileSystemService toService, string toPath);

        /// <summary>
        /// Moves the item to another service.
        /// It would remove the item before moving the item if the one with the same name exists in the destination service.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="toService">To service.</param>
        /// <param name="newPath">The new path.</param>
        /// <returns>The task completion status.</returns>
        Task<bool> MoveItemEx(FileSystemItem item, IFileSystemService toService, string newPath);

        /// <summary>
        /// Renames the item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="newName">The new item.</param>
        /// <returns>The task completion status.</returns>
        Task<bool> RenameItem(FileSystemItem item, string newName);

        /// <summary>
        /// Deletes the item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>The task completion status.</returns>
        Task<bool> DeleteItem(FileSystemItem item);

        /// <summary>
        /// Retrieves item including free space and total size.
        /// </summary>
        /// <param name="item">The target item (drive).</param>
        Task<bool> UpdateDriveInfo(FileSystemItem item);

        /// <summary>
        /// Creates a new folder the designated path.
        /// </summary>
        /// <param name="path">The path of the location of the new folder</param>
        Task<bool> NewFolder(string path);

        /// <summary>
        /// Checks the existence of the file specified.
        /// </summary>
        /// <param name="path">The path of the file.</param>
        /// <returns>The file existence status.</returns>
        Task<bool> Exists(string path);

        /// <summary>
        /// Normalizes and Gets the suggestion path of the given path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>The normalized suggested path.</returns>
        string GetSuggestionPath(string path);

        /// <summary>
        /// Gets the format of data representing the item for drag and drop.
        /// </summary>
        /// <returns>The data format.</returns>
        string GetDataFormat();

        /// <summary>
        /// Gets the data object representing the item for drag and drop.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>The data object.</returns>
        string GetDataObject(FileSystemItem item);

        /// <summary>
        /// Shows the property window of the item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="window">The window.</param>
        Task<bool> ShowProperties(FileSystemItem item, Window window, string tab);

        /// <summary>
        /// Cleans up everything.
        /// </summary>
        void CleanUp();
    }
}
