/*
 * Presents one cloud account as a file system rooted at "/docs/", using WebDAV-style calls on
 * Client plus a portal JSON call for quota figures. Paths are first normalized to forward slashes
 * with no trailing slash, except the root "/docs/". Directory listings come from depth-1 PROPFIND
 * XML turned into FileSystemItem objects. Opening a file takes an optional lock, downloads the
 * file into a fresh GUID folder under _tempRoot, and hands it to FileSystemObserver. Copies and
 * moves to a service without a Client go through recursive downloads; otherwise they run
 * server-side, and only when both services share the same Client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using NLog;

namespace home_file_manager;

public class CloudFileSystemService : IFileSystemService
{
    public string Type => "cloud";
    public Client Client { get; }
    
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    public MessageRouter Router { get; } = new MessageRouter();
    private readonly string _tempRoot;

    public CloudFileSystemService(Client client)
    {
        Client = client;
        // Only the path is built here; each open or download creates its own GUID subfolder below
        // it, and Directory.CreateDirectory also creates the missing parent folders.
        _tempRoot = Path.Combine(System.IO.Path.GetTempPath(), "home-file-manager", "active");
    }

    /// <summary>
    /// Builds the root item with used and quota sizes; JsonUtil.Get indexes the dictionary
    /// directly, so a portal reply lacking either key throws instead of yielding zero.
    /// </summary>
    public async Task<FileSystemItem> LoadItem(FileSystemDrive drive)
    {
        var rootJson = await Client.GetCurrentPortal();
        var usedSize = JsonUtil.Get<long>(rootJson, "storageUsedSize");
        var quotaSize = JsonUtil.Get<long>(rootJson, "storageQuotaSize");
        return new FileSystemItem(drive, "drive", "/docs/", drive.Service.Client.Username)
        {
            Size = usedSize,
            TotalSize = quotaSize
        };
    }
    /// <summary>
    /// Collapses runs of either slash into one "/" and drops a single trailing slash; for example
    /// "\docs\\a\" becomes "/docs/a", and "/docs/" becomes "/docs" and is then restored to "/docs/"
    /// so the root keeps its separator.
    /// </summary>
    public string NormalizePath(string path)
    {
        path = Regex.Replace(path, @"[\\/]+", "/");
        path = Regex.Replace(path, @"/$", "");
        if (path == "/docs")
        {
            path = "/docs/";
        }

        return path;
    }
    public string? GetParentPath(string path)
    {
        // The lazy group stops before the last segment: "/docs/a/b" gives "/docs/a", and "/docs/a"
        // gives "/docs", which normalizes to "/docs/". The root "/docs/" has no segment after
        // "/docs", so the match fails and null is returned.
        var match = Regex.Match(NormalizePath(path), @"^(/docs.*?)/+[^/]+/*$");
        if (!match.Success)
        {
            return null;
        }

        return NormalizePath(match.Groups[1].Value);
    }
    public string AppendSeparator(string path)
    {
        // Normalizing first means only the root already ends in "/"; "/docs/a" becomes "/docs/a/",
        // while "/docs/" is returned unchanged.
        path = NormalizePath(path);
        return !path.EndsWith("/") ? path + "/" : path;
    }
    public string? GetFileName(string path)
    {
        // Works on the raw path and accepts only forward slashes, ignoring trailing ones:
        // "/docs/a/b/" gives "b". A path with no "/" gives null.
        var match = Regex.Match(path, @"/+([^/]+)/*$");
        if (!match.Success)
        {
            return null;
        }

        return match.Groups[1].Value;
    }
    public async Task<List<FileSystemItem>> LoadItems(FileSystemItem parentItem)
    {
        // Depth 1 returns the folder itself along with its direct children, so the folder's own
        // entry has to be filtered out below.
        var doc = await Client.Propfind(parentItem.Path, 1);
        XNamespace ns = "DAV:";
        var items = new List<FileSystemItem>();
        foreach (var response in doc.Descendants(ns + "response"))
        {
            var prop = response.Descendants(ns + "prop").First();
            // The href is URI-decoded and then normalized so that it can be compared with
            // parentItem.Path, which must already be in normalized form for the self entry to be
            // skipped.
            var path = NormalizePath(FileSystemUtil.DecodeUri(response.Element(ns + "href")!.Value));
            if (path == parentItem.Path)
            {
                continue;
            }

            // An entry is a directory only when resourcetype contains a DAV collection element.
            // The Win32 timestamps carry no namespace and take precedence, with creationdate and
            // modificationdate used when they are missing.
            var item = new FileSystemItem(parentItem.Drive, prop.Element(ns + "resourcetype")?.Element(ns + "collection") == null ? "file" : "directory", path, GetFileName(path))
            {
                CreationTime = DateTimeUtil.Decode(
                    prop.Element("Win32CreationTime")?.Value
                    ?? prop.Element(ns + "creationdate")?.Value),
                LastAccessTime = DateTimeUtil.Decode(
                    prop.Element("Win32LastAccessTime")?.Value),
                LastModifiedTime = DateTimeUtil.Decode(
                    prop.Element("Win32LastModifiedTime")?.Value
                    ?? prop.Element(ns + "modificationdate")?.Value),
            };
            if (item.Type == "file")
            {
                // Directories never receive a size, and a missing or unparsable getcontentlength
                // leaves Size unset instead of failing the whole listing.
                if (long.TryParse(prop.Element(ns + "getcontentlength")?.Value, out var size))
                {
                    item.Size = size;
                }
            }
            // The attribute value is parsed as hexadecimal, so "00000020" yields 32.
            if (uint.TryParse(prop.Element("Win32FileAttributes")?.Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var attributes))
            {
                item.Attributes = attributes;
            }

            // Names "." and ".." are dropped so that they never appear as real children.
            if (item.Name != "." && item.Name != "..")
            {
                items.Add(item);
            }
        }

        return items;
    }
    public async Task<bool> OpenItem(FileSystemItem item)
    {
        // MS-Office等のアプリケーションでファイルを開いた場合に適切なファイル更新監視を行うために、
        // 一時フォルダを作成してそのフォルダの中にファイルをダウンロードします。
        var tempPath = Path.Combine(_tempRoot, Guid.NewGuid().ToString("D"));
        Directory.CreateDirectory(tempPath);
        var outputPath = Path.Combine(tempPath, item.Name);

        // ロックを取ります。
        string? token = null;
        // A failed lock is logged only at debug level, and the open continues with a null token,
        // so a file that is already locked still opens.
        try
        {
            token = await Client.Lock(item.Path);
        }
        catch (Exception ex)
        {
            _logger.ForDebugEvent().Exception(ex).Log();
            // Do nothing.
        }

        // ファイルを取ってきます。
        await Client.Get(item.Path, outputPath);

        // ファイルを監視します。
        new FileSystemObserver(tempPath, outputPath, item, token);

        // ファイルを開きます。
        // ShellExecuteについては https://msdn.microsoft.com/ja-jp/library/13a4ckxw(v=vs.90).aspx を参照してください。
        Process.Start(new ProcessStartInfo { FileName = outputPath, UseShellExecute = true });

        // Every path that does not throw returns true.
        return true;
    }
    /// <summary>
    /// Follows the same steps as the shell-based overload, except that the downloaded copy is
    /// passed to the chosen application through openWithItem.
    /// </summary>
    public async Task<bool> OpenItem(OpenWithItem openWithItem, FileSystemItem item)
    {
        // MS-Office等のアプリケーションでファイルを開いた場合に適切なファイル更新監視を行うために、
        // 一時フォルダを作成してそのフォルダの中にファイルをダウンロードします。
        var tempPath = Path.Combine(_tempRoot, Guid.NewGuid().ToString("D"));
        Directory.CreateDirectory(tempPath);
        var outputPath = Path.Combine(tempPath, item.Name);

        // ロックを取ります。
        string? token = null;
        try
        {
            token = await Client.Lock(item.Path);
        }
        catch (Exception ex)
        {
            _logger.ForDebugEvent().Exception(ex).Log();
            // Do nothing.
        }

        // ファイルを取ってきます。
        await Client.Get(item.Path, outputPath);

        // ファイルを監視します。
        new FileSystemObserver(tempPath, outputPath, item, token);

        // ファイルを開きます。
        openWithItem.Invoke(outputPath);

        return true;
    }
    public async Task<string> GetItem(FileSystemItem item)
    {
        // Takes no lock and starts no observer; the caller owns the returned local file.
        var tempPath = Path.Combine(_tempRoot, Guid.NewGuid().ToString("D"));
        Directory.CreateDirectory(tempPath);
        var outputPath = Path.Combine(tempPath, item.Name);

        await Client.Get(item.Path, outputPath);

        return outputPath;
    }
    /// <summary>
    /// Returns 1 on success and -1 on a sharing violation; any other IOException is rethrown with
    /// its stack intact.
    /// </summary>
    public async Task<int> SaveItem(FileSystemItem item, string path)
    {
        try
        {
            await Client.Put(item.Path, path);
            return 1;
        }
        catch (IOException ex)
        {
            // ファイル共有違反
            if ((ex.HResult & 0xffff) == 32)
            {
                _logger.Error("error sharing violation {0}", ex.Message);
                return -1;
            }
            throw;
        }
    }
    public async Task<bool> CopyItem(FileSystemItem item, IFileSystemService toService, string toPath)
    {
        // The destination service adds its own separator before the item name, so "/docs/a" plus
        // "x.txt" becomes "/docs/a/x.txt".
        var newPath = toService.AppendSeparator(toPath) + item.Name;
        return await CopyItemEx(item, toService, newPath);
    }
    public async Task<bool> CopyItemEx(FileSystemItem item, IFileSystemService toService, string path)
    {
        // A destination without a Client gets the data pulled over by this service: folders are
        // recreated and filled recursively, and files are downloaded straight to path.
        if (toService.Client == null)
        {
            if (item.Type == "directory")
            {
                await toService.NewFolder(path);
                var subItems = await item.LoadItems();
                foreach (var subItem in subItems)
                {
                    // CopyItem appends each child's name to path, so the tree structure is kept
                    // one level at a time.
                    await CopyItem(subItem, toService, path);
                }
                return true;
            }
            else
            if (item.Type == "file")
            {
                await Client.Get(item.Path, path);
                return true;
            }
            else
            {
                throw new Exception("コピーできないアイテムです。");
            }
        }
        else
        {
            // Cross-account copies are refused; only a destination that shares this Client gets a
            // single server-side copy.
            if (Client != toService.Client)
            {
                throw new Exception("アカウント間でのドキュメントをコピーすることはできません。");
            }

            await Client.Copy(item.Path, path, true);
            return true;
        }
    }
    public async Task<bool> MoveItem(FileSystemItem item, IFileSystemService toService, string toPath)
    {
        var newPath = toService.AppendSeparator(toPath) + item.Name;
        return await MoveItemEx(item, toService, newPath);
    }
    public async Task<bool> MoveItemEx(FileSystemItem item, IFileSystemService toService, string path)
    {
        // Works like CopyItemEx and then deletes the source; children are copied, not moved, and
        // the source tree is deleted in a single call. If any copy throws, the delete never runs.
        if (toService.Client == null)
        {
            if (item.Type == "directory")
            {
                await toService.NewFolder(path);
                var subItems = await item.LoadItems();
                foreach (var subItem in subItems)
                {
                    await CopyItem(subItem, toService, path);
                }
                return await DeleteItem(item);
            }
            else
            if (item.Type == "file")
            {
                await Client.Get(item.Path, path);
                return await DeleteItem(item);
            }
            else
            {
                throw new Exception("移動できないアイテムです。");
            }
        }
        else
        {
            if (Client != toService.Client)
            {
                throw new Exception("アカウント間でのドキュメントを移動することはできません。");
            }

            await Client.Move(item.Path, path, true);
            return true;
        }
    }
    public async Task<bool> RenameItem(FileSystemItem item, string newName)
    {
        // A rename is a move inside the same parent, so newName must be a bare name and not a
        // path.
        var newPath = AppendSeparator(item.ParentPath) + newName;
        await Client.Move(item.Path, newPath, true);
        return true;
    }
    public async Task<bool> DeleteItem(FileSystemItem item)
    {
        await Client.Delete(item.Path);
        return true;
    }
    public async Task<bool> UpdateDriveInfo(FileSystemItem item)
    {
        // Refreshes the sizes on an existing drive item in place, using the same portal keys as
        // LoadItem.
        var rootJson = await Client.GetCurrentPortal();
        var usedSize = JsonUtil.Get<long>(rootJson, "storageUsedSize");
        var quotaSize = JsonUtil.Get<long>(rootJson, "storageQuotaSize");
        item.Size = usedSize;
        item.TotalSize = quotaSize;
        return true;
    }
    public async Task<bool> NewFolder(string path)
    {
        await Client.Mkcol(path);

        return true;
    }
    public async Task<bool> Exists(string path)
    {
        return await Client.Head(path);
    }
    public string GetDataFormat()
    {
        return DataFormats.UnicodeText;
    }
    public string GetDataObject(FileSystemItem item)
    {
        // Produces clipboard text such as "user:/docs/a", paired with the Unicode text format
        // returned by GetDataFormat.
        return $"{Client.Username}:{item.Path}";
    }
    public void CleanUp()
    {
    }
    [SuppressMessage("ReSharper", "UnusedParameter.Global")]
    public async Task<bool> ShowProperties(FileSystemItem item, Window window, string tab)
    {
        // The properties window is shown without a modal loop, so this returns true as soon as it
        // is displayed.
        var view = new PropertiesWindow(await new PropertiesViewModel().Initialize(item, tab));
        view.Show();
        return true;
    }
    public string GetSuggestionPath(string path)
    {
        // Replaces a leading "/docs" with the account prefix, so "/docs/a" for user "u" becomes
        // "u:/a".
        return Regex.Replace(path, "^/docs", Client.Username + ":");
    }
}
