/*
 * Models one entry of the file tree, a drive, folder or file, identified by its drive, type string
 * and path, with optional metadata set by whoever creates it. Equality, hashing and ordering all
 * ignore case in the path, and the default order groups drives, then directories, then other
 * types, so any list sorted by it shows folders before files. Most operations forward to the
 * drive's IFileSystemService. When that service is null, only the virtual drive yields children,
 * which are built from the favorites list. Drive must be non-null, since Service is read through
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace home_file_manager
{
    public class FileSystemItem : IEquatable<FileSystemItem>, IComparable<FileSystemItem>
    {
        public FileSystemItem(FileSystemDrive drive, string type, string path, string name)
        {
            Drive = drive;
            Type = type;
            // The drive's service normalizes the path once here, so later comparisons with paths
            // from GetParentPath meet the same form; without a service the path is stored exactly
            // as given.
            if (Service != null)
            {
                Path = Service.NormalizePath(path);
            }
            else
            {
                Path = path;
            }
            Name = name;
        }

        public FileSystemDrive Drive { get; }
        public IFileSystemService Service => Drive.Service;
        public string Type { get; } // drive, directory, file, folder
        /// <summary>
        /// Only "directory" is renamed; every other Type passes through unchanged.
        /// </summary>
        public string ApiType => Type == "directory" ? "folder" : Type; // Api共通
        public bool IsFile => Type == "file";
        /// <summary>
        /// True for any non-file type, drives included.
        /// </summary>
        public bool IsFolder => !IsFile;
        public string Path { get; }
        /// <summary>
        /// Needs a non-null Service; the local service gives null for a drive root such as "C:\".
        /// </summary>
        public string ParentPath => Service.GetParentPath(Path);
        public string Name { get; }

        public uint? Attributes { get; set; }
        public DateTime? CreationTime { get; set; }
        public DateTime? LastAccessTime { get; set; }
        public DateTime? LastModifiedTime { get; set; }
        public long? Size { get; set; }
        public long? TotalSize { get; set; }
        /// <summary>
        /// Set only for favorites built by LoadItems, where it points at the favorite entry; null
        /// otherwise.
        /// </summary>
        public LinkItem Link { get; private set; }

        private FileInfo _info;
        public FileInfo Info
        {
            get
            {
                // Created on first read and then cached; Type, Path and Name are get-only, so the
                // cached value cannot go out of step with them.
                if (_info == null)
                {
                    _info = new FileInfo(Type, Path, Name);
                }
                return _info;
            }
        }


        /// <summary>
        /// Items are equal when they share the drive (by FileSystemDrive's != operator), have the
        /// same Type with case, and the same Path ignoring case; size, times and other metadata are
        /// not compared.
        /// </summary>
        public bool Equals(FileSystemItem that)
        {
            if (that is null)
            {
                return false;
            }
            if (ReferenceEquals(this, that))
            {
                return true;
            }
            if (Drive != that.Drive)
            {
                return false;
            }
            if (Type != that.Type)
            {
                return false;
            }
            return string.Equals(Path, that.Path, GetStringComparison());
        }

        public override bool Equals(object other)
        {
            return other is FileSystemItem item && Equals(item);
        }

        public override int GetHashCode()
        {
            // Path is hashed with the same case-insensitive comparer Equals uses, so "C:\Foo" and
            // "C:\foo" hash alike, as equal items must.
            return HashCode.Combine(Drive.GetHashCode(), Type, GetStringComparer().GetHashCode(Path));
        }

        // ドライブ＞フォルダ＞ファイル
        public int CompareTo(FileSystemItem that)
        {
            // that must be non-null. Drives decide first; within a drive the TypeToInt rank puts
            // directories (2) before files (3), and equal ranks fall back to the path ignoring
            // case.
            int result = Drive.CompareTo(that.Drive);
            if (result != 0)
            {
                return result;
            }
            result = TypeToInt() - that.TypeToInt();
            if (result != 0)
            {
                return result;
            }
            return string.Compare(Path, that.Path, GetStringComparison());
        }

        /// <summary>
        /// Sort key for the list view: kind selects "modified", "type" or "size", and any other
        /// kind sorts by path alone. Drive and type rank always come first, and asc is applied to
        /// the final result, so a descending sort also reverses the folder-before-file grouping.
        /// </summary>
        public int CompareToImpl(FileSystemItem that, string kind, bool asc)
        {
            int result;

            // Two drive entries are ranked by their drive's kind first; the full drive order is
            // used only as the last tie-break below.
            if (Type == "drive" && that.Type == "drive")
            {
                result = Drive.TypeToInt() - that.Drive.TypeToInt();
            }
            else
            {
                result = Drive.CompareTo(that.Drive);
            }

            if (result == 0)
            {
                result = TypeToInt() - that.TypeToInt();
            }

            if (result == 0 && kind == "modified")
            {
                // An item with no time sorts before one with a time in ascending order; two
                // missing times tie and fall through to the path.
                if (LastModifiedTime is DateTime time1)
                {
                    if (that.LastModifiedTime is DateTime time2)
                    {
                        result = DateTime.Compare(time1, time2);
                    }
                    else
                    {
                        result = 1;
                    }
                }
                else
                {
                    if (that.LastModifiedTime is DateTime)
                    {
                        result = -1;
                    }
                    else
                    {
                        result = 0;
                    }
                }
            }

            if (result == 0 && kind == "type")
            {
                result = TypeToInt() - that.TypeToInt();
                if (result == 0)
                {
                    // Items of the same rank are ordered by their Info type string, ignoring case.
                    result = string.Compare(Info.Type, that.Info.Type, StringComparison.OrdinalIgnoreCase);
                }
            }

            if (result == 0 && kind == "size")
            {
                if (Size is long val1)
                {
                    if (that.Size is long val2)
                    {
                        // The long difference is reduced to its sign: for 100 and 250 bytes delta
                        // is -150, so result is -1, which becomes 1 when asc is false. A missing
                        // Size follows the same rule as a missing time.
                        long delta = val1 - val2;
                        if (delta < 0)
                        {
                            result = -1;
                        }
                        else if (delta > 0)
                        {
                            result = 1;
                        }
                    }
                    else
                    {
                        result = 1;
                    }
                }
                else
                {
                    if (that.Size is long)
                    {
                        result = -1;
                    }
                    else
                    {
                        result = 0;
                    }
                }
            }

            if (result == 0)
            {
                if (Type == "drive" && that.Type == "drive")
                {
                    result = Drive.CompareTo(that.Drive);
                }
                else
                {
                    // Final tie-break for non-drive items: the path, ignoring case.
                    result = string.Compare(Path, that.Path, GetStringComparison());
                }
            }

            return (asc) ? result : -result;
        }

        public override string ToString()
        {
            return $"{Drive}|{Type}|{Path}";
        }

        public static bool operator ==(FileSystemItem self, FileSystemItem that)
        {
            // The reference check covers both-null; after it, a single null side gives false
            // before Equals runs.
            if (ReferenceEquals(self, that))
            {
                return true;
            }
            if (self is null || that is null)
            {
                return false;
            }
            return self.Equals(that);
        }
        public static bool operator !=(FileSystemItem self, FileSystemItem that)
        {
            return !(self == that);
        }

        // サービス共通プロパティ＆メソッド

        public bool IsChildOf(FileSystemItem that)
        {

            if (that is null)
            {
                // A null parent means the top level, whose only children are drives.
                return Type == "drive";
            }
            // Relies on ParentPath and that.Path being in the same normalized form, which the
            // constructor and the service's GetParentPath both produce.
            return Drive == that.Drive && string.Equals(ParentPath, that.Path, GetStringComparison());
        }

        public bool HasSameParent(FileSystemItem that)
        {
            // that must be non-null, and both items need a Service for ParentPath.
            return Drive == that.Drive && string.Equals(ParentPath, that.ParentPath, GetStringComparison());
        }

        public async Task<List<FileSystemItem>> LoadItems()
        {
            // Without a service, the virtual drive lists one item per favorite and every other
            // service-less item has no children.
            if (Service == null)
            {
                List<FileSystemItem> items = new List<FileSystemItem>();
                if (Type == "drive" && Drive.Type == "virtual")
                {
                    foreach (var favorite in App.Model.Favorites)
                    {
                        // Drive name and favorite name are joined with "/", and the path stays as
                        // written because the constructor skips normalization without a service.
                        string path = $"{Drive.Name}/{favorite.Name}";
                        FileSystemItem item = new FileSystemItem(Drive, favorite.ItemType, path, favorite.Name);
                        item.Link = favorite;
                        item.LastModifiedTime = favorite.Time;
                        items.Add(item);
                    }
                    // Sorted with CompareTo, so folders come before files whatever order the
                    // source gave.
                    items.Sort();
                }
                return items;
            }
            else
            {
                List<FileSystemItem> items = await Service.LoadItems(this);
                items.Sort();
                return items;
            }
        }

        /// <summary>
        /// Returns basename+suffix, or else "basename (2)suffix", "(3)" and so on, whichever is
        /// free first. For example, with "New.txt" and "New (2).txt" taken, you get "New (3).txt".
        /// The name check ignores case, as a Windows drive does.
        /// </summary>
        public async Task<string> GenerateName(string basename, string suffix)
        {
            string name = basename + suffix;
            // Children are loaded once and every candidate is checked against that list; the loop
            // ends because only as many names can be taken as there are items.
            List<FileSystemItem> items = await LoadItems();
            if (items.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)) == null)
            {
                return name;
            }
            for (int num = 2; ; ++num)
            {
                name = $"{basename} ({num}){suffix}";
                if (items.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)) == null)
                {
                    return name;
                }
            }
        }

        public string MakeChildPath(string name)
        {
            // For the local service AppendSeparator leaves "C:\" unchanged and turns "C:\docs"
            // into "C:\docs\", so name is joined with exactly one backslash.
            return Service.AppendSeparator(Path) + name;
        }

        public async Task<string> GeneratePath(string basename, string suffix)
        {
            // Combines GenerateName and MakeChildPath: with "New.txt" taken in C:\docs, this
            // returns C:\docs\New (2).txt.
            string name = await GenerateName(basename, suffix);
            return MakeChildPath(name);
        }

        public string GetSuggestionPath()
        {
            // This and the remaining forwarding members need a non-null Service.
            return Service.GetSuggestionPath(Path);
        }

        public async Task<bool> OpenItem()
        {
            return await Service.OpenItem(this);
        }

        public async Task<bool> OpenItem(OpenWithItem openWithItem)
        {
            return await Service.OpenItem(openWithItem, this);
        }

        public async Task<string> GetItem()
        {
            return await Service.GetItem(this);
        }

        public string GetDataFormat()
        {
            return Service.GetDataFormat();
        }

        public string GetDataObject()
        {
            return Service.GetDataObject(this);
        }

        public async Task<bool> CopyItem(IFileSystemService service, string path)
        {
            return await Service.CopyItem(this, service, path);
        }

        public async Task<bool> CopyItemEx(IFileSystemService service, string path)
        {
            return await Service.CopyItemEx(this, service, path);
        }

        public async Task<bool> MoveItem(IFileSystemService service, string path)
        {
            return await Service.MoveItem(this, service, path);
        }

        public async Task<bool> MoveItemEx(IFileSystemService service, string path)
        {
            return await Service.MoveItemEx(this, service, path);
        }

        public async Task<bool> DeleteItem()
        {
            return await Service.DeleteItem(this);
        }

        public async Task<bool> ShowProperties(Window window, string tab)
        {
            return await Service.ShowProperties(this, window, tab);
        }

        private int TypeToInt()
        {
            // "folder" and any other type not listed rank together with files.
            return Type switch
            {
                "drive" => 1,
                "directory" => 2,
                _ => 3
            };
        }

        public static StringComparer GetStringComparer()
        {
            // Must stay in step with GetStringComparison: Equals and CompareTo use the comparison,
            // GetHashCode the comparer, and equal items must hash alike.
            return StringComparer.OrdinalIgnoreCase;
        }

        private static StringComparison GetStringComparison()
        {
            return StringComparison.OrdinalIgnoreCase;
        }
    }
}
