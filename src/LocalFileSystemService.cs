/*
 * Implements IFileSystemService for paths on local Windows drives, using System.IO and the
 * Microsoft.VisualBasic.FileIO helpers. Its Client is null, and the copy and move methods use a
 * null Client as the test for a local destination. Local targets take one FileIO call. A target
 * with a Client gets folders created through NewFolder and files uploaded with Client.Put,
 * recursing through CopyItem. Moves to such a target copy first and send the source to the Recycle
 * Bin afterwards. Work runs synchronously, and results are wrapped in completed tasks.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Vanara.PInvoke;

namespace home_file_manager
{
    public class LocalFileSystemService : IFileSystemService
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public string Type => "local";
        /// <summary>
        /// A null Client marks this service as local for the checks in CopyItemEx and MoveItemEx.
        /// </summary>
        public Client Client => null;

        public Task<FileSystemItem> LoadItem(FileSystemDrive drive)
        {
            // drive.Name serves as the root, such as "C:\", and Size holds the used bytes.
            // DriveInfo's size properties throw IOException when the drive is not ready.
            DriveInfo info = new DriveInfo(drive.Name);
            return Task.FromResult(new FileSystemItem(drive, "drive", drive.Name, drive.Name)
            {
                Size = info.TotalSize - info.TotalFreeSpace,
                TotalSize = info.TotalSize,
            });
        }

        public string NormalizePath(string path)
        {
            // Runs of either slash collapse into one backslash, a trailing one is dropped, and it
            // is restored after a bare drive letter: "C:/a//b/" becomes "C:\a\b", while "C:\"
            // becomes "C:" and then "C:\" again, so roots keep their separator.
            path = Regex.Replace(path, @"[\\/]+", @"\");
            path = Regex.Replace(path, @"\\$", @"");
            path = Regex.Replace(path, @":$", @":\");
            return path;
        }

        public string GetParentPath(string path)
        {
            try
            {
                // GetParent returns null for a root, so drives have a null parent. The result is
                // normalized to match item paths, which IsChildOf compares against.
                DirectoryInfo parent = Directory.GetParent(path);
                return parent == null ? null : NormalizePath(parent.FullName);
            }
            catch (Exception ex)
            {
                // Failures such as a malformed path are logged and reported as null instead of
                // thrown.
                _logger.ForWarnEvent().Exception(ex).Log();
            }
            return null;
        }

        public string AppendSeparator(string path)
        {
            // "C:\a" gets a separator added; "C:" normalizes to "C:\" and is returned as is.
            path = NormalizePath(path);
            if (!path.EndsWith(@"\"))
            {
                return path + @"\";
            }
            return path;
        }

        public Task<List<FileSystemItem>> LoadItems(FileSystemItem parentItem)
        {
            DirectoryInfo info = new DirectoryInfo(parentItem.Path);
            List<FileSystemItem> items = new List<FileSystemItem>();
            // Directories are added before files. Each gets attributes and times, and only files
            // get a Size. Errors from reading the folder are not caught here and reach the caller.
            items.AddRange(info.GetDirectories().Select(info =>
            {
                FileSystemItem item = new FileSystemItem(parentItem.Drive, "directory", info.FullName, info.Name);
                item.Attributes = (uint)info.Attributes;
                item.CreationTime = info.CreationTime;
                item.LastAccessTime = info.LastAccessTime;
                item.LastModifiedTime = info.LastWriteTime;
                return item;
            }));
            items.AddRange(info.GetFiles().Select(info =>
            {
                FileSystemItem item = new FileSystemItem(parentItem.Drive, "file", info.FullName, info.Name);
                item.Attributes = (uint)info.Attributes;
                item.CreationTime = info.CreationTime;
                item.LastAccessTime = info.LastAccessTime;
                item.LastModifiedTime = info.LastWriteTime;
                item.Size = info.Length;
                return item;
            }));
            return Task.FromResult(items);
        }

        public Task<bool> OpenItem(FileSystemItem item)
        {
            // 既定のアプリケーションで開く
            Process.Start(new ProcessStartInfo
            {
                FileName = item.Path,
                UseShellExecute = true
            });
            return Task.FromResult(true);
        }

        public Task<bool> OpenItem(OpenWithItem openWithItem, FileSystemItem item)
        {
            openWithItem.Invoke(item.Path);
            return Task.FromResult(true);
        }

        public Task<string> GetItem(FileSystemItem item)
        {
            // Always completes with null.
            return Task.FromResult<string>(null);
        }

        public Task<int> SaveItem(FileSystemItem item, string path)
        {
            // Copies from path onto item.Path, replacing the existing file; the count returned is
            // always 0.
            Microsoft.VisualBasic.FileIO.FileSystem.CopyFile(path, item.Path, overwrite: true);
            return Task.FromResult(0);
        }

        public async Task<bool> CopyItem(FileSystemItem item, IFileSystemService toService, string toPath)
        {
            // toPath is the destination folder: item C:\a\b.txt copied to D:\x with a local target
            // gives D:\x\b.txt.
            string path = toService.AppendSeparator(toPath) + item.Name;
            return await CopyItemEx(item, toService, path);
        }

        public async Task<bool> CopyItemEx(FileSystemItem item, IFileSystemService toService, string path)
        {
            _logger.ForDebugEvent().Message("{path}", path).Log();
            // Both sides local: one FileIO call copies a file or a whole directory tree and
            // overwrites existing entries.
            if (toService.Client == null)
            {
                if (item.IsFile)
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.CopyFile(item.Path, path, overwrite: true);
                }
                else
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(item.Path, path, overwrite: true);
                }
                return true;
            }
            if (item.Type == "directory")
            {
                try
                {
                    // A 405 status from creating the folder is swallowed so the children are still
                    // copied; any other ClientException ends the copy.
                    await toService.NewFolder(path);
                }
                catch(ClientException ex)
                {
                    if (ex.StatusCode != HttpStatusCode.MethodNotAllowed)
                    {
                        throw ex;
                    }
                }
                // Each child goes through CopyItem, which appends its name to path and recurses
                // into CopyItemEx for subfolders.
                List<FileSystemItem> items = await item.LoadItems();
                foreach (var child in items)
                {
                    await CopyItem(child, toService, path);
                }
                return true;
            }
            else if (item.Type == "file")
            {
                await toService.Client.Put(path, item.Path);
                return true;
            }
            // Other types, such as a drive, cannot be copied.
            throw new Exception("コピーできないアイテムです。");
        }

        public async Task<bool> MoveItem(FileSystemItem item, IFileSystemService toService, string toPath)
        {
            string path = toService.AppendSeparator(toPath) + item.Name;
            return await MoveItemEx(item, toService, path);
        }

        public async Task<bool> MoveItemEx(FileSystemItem item, IFileSystemService toService, string path)
        {
            _logger.ForDebugEvent().Message("{path}", path).Log();
            // Same dispatch as CopyItemEx; locally, FileIO moves the file or tree and overwrites
            // at the destination.
            if (toService.Client == null)
            {
                if (item.IsFile)
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.MoveFile(item.Path, path, overwrite: true);
                }
                else
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.MoveDirectory(item.Path, path, overwrite: true);
                }
                return true;
            }
            if (item.Type == "directory")
            {
                try
                {
                    await toService.NewFolder(path);
                }
                catch (ClientException ex)
                {
                    if (ex.StatusCode != HttpStatusCode.MethodNotAllowed)
                    {
                        throw ex;
                    }
                }
                List<FileSystemItem> items = await item.LoadItems();
                foreach (var child in items)
                {
                    // Children are copied, not moved, and the source folder is deleted only after
                    // every child upload has finished, so a failure leaves the source in place.
                    await CopyItem(child, toService, path);
                }
                return await DeleteItem(item);
            }
            else if (item.Type == "file")
            {
                // Deletion follows the upload, so a failing Put leaves the local file untouched.
                await toService.Client.Put(path, item.Path);
                return await DeleteItem(item);
            }
            throw new Exception("移動できないアイテムです。");
        }

        public Task<bool> RenameItem(FileSystemItem item, string newName)
        {
            // The new name stays in the same folder, and an existing file or folder of that name
            // is overwritten.
            string newPath = AppendSeparator(item.ParentPath) + newName;
            if (item.IsFile)
            {
                Microsoft.VisualBasic.FileIO.FileSystem.MoveFile(item.Path, newPath, overwrite: true);
            }
            else
            {
                Microsoft.VisualBasic.FileIO.FileSystem.MoveDirectory(item.Path, newPath, overwrite: true);
            }
            return Task.FromResult(true);
        }

        public Task<bool> DeleteItem(FileSystemItem item)
        {
            if (item.IsFile)
            {
                // Deleted items go to the Recycle Bin, and only error dialogs are shown.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(item.Path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
            else
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(item.Path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
            return Task.FromResult(true);
        }

        public Task<bool> UpdateDriveInfo(FileSystemItem item)
        {
            // Drives that are not ready are skipped. A name match, compared exactly as in "C:\",
            // updates used and total size; false means item was left as it was.
            DriveInfo[] infos = DriveInfo.GetDrives();
            foreach (DriveInfo info in infos)
            {
                if (info.IsReady)
                {
                    if (info.Name == item.Name)
                    {
                        item.Size = info.TotalSize - info.TotalFreeSpace;
                        item.TotalSize = info.TotalSize;
                        return Task.FromResult(true);
                    }
                }
            }
            return Task.FromResult(false);
        }

        public Task<bool> NewFolder(string path)
        {
            // Missing parent folders are created as well.
            Microsoft.VisualBasic.FileIO.FileSystem.CreateDirectory(path);
            return Task.FromResult(true);
        }

        public Task<bool> Exists(string path)
        {
            return Task.FromResult(File.Exists(path) || Directory.Exists(path));
        }

        public string GetDataFormat()
        {
            // Drag and clipboard use the file-drop format, with the item's local path as the data.
            return DataFormats.FileDrop;
        }

        public string GetDataObject(FileSystemItem item)
        {
            return item.Path;
        }

        public void CleanUp()
        {
        }

        public Task<bool> ShowProperties(FileSystemItem item, Window window, string tab)
        {
            // The tab argument is not used.
            return Task.FromResult(
                ShellUtil.ShowProperties(item.Path, window));
        }

        public string GetSuggestionPath(string path)
        {
            // Local paths are suggested unchanged.
            return path;
        }
    }
}
