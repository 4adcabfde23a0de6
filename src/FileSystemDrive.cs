/*
 * Identifies a drive by service type and name, comparing names case-insensitively for local drives
 * and exactly otherwise; equality, hashing, ordering and lookups all follow this rule. Drives sort
 * virtual first, then local, then cloud, and then by name. UpdateLocalDrives relies on that order
 * to patch only the local section of a drive list against the ready system drives.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace home_file_manager {

    public class FileSystemDrive : IEquatable<FileSystemDrive>, IComparable<FileSystemDrive> {
        public FileSystemDrive(IFileSystemService service, string name) {
            Service = service;
            Name = name;
        }

        public IFileSystemService Service { get; }

        public string Type { get { return Service == null ? "virtual" : Service.Type; } }

        public string Name { get; }

        public bool Equals(FileSystemDrive that) {
            if ((object)that == null) {
                return false;
            }
            if ((object)this == (object)that) {
                return true;
            }
            if (Type != that.Type) {
                return false;
            }
            var comparison = GetStringComparison();
            return string.Equals(Name, that.Name, comparison);
        }

        public override bool Equals(object other) {
            return other is FileSystemDrive that && Equals(that);
        }

        public override int GetHashCode() {
            var stringComparer = GetStringComparer();
            return HashCode.Combine(Type, stringComparer.GetHashCode(Name));
        }

        public int CompareTo(FileSystemDrive that) {
            // Type ranks decide first: a local drive against a cloud drive gives 2 - 3 = -1, so
            // the local drive sorts first. Equal ranks fall back to the name comparison.
            var n = TypeToInt() - that.TypeToInt();
            if (n != 0) {
                return n;
            }
            var comparison = GetStringComparison();
            return string.Compare(Name, that.Name, comparison);
        }

        public override string ToString() {
            return Type + "|" + Name;
        }

        public static bool operator ==(FileSystemDrive self, FileSystemDrive that) {
            if ((object)self == (object)that) {
                return true;
            }
            if ((object)self == null || (object)that == null) {
                return false;
            }
            return self.Equals(that);
        }

        public static bool operator !=(FileSystemDrive self, FileSystemDrive that) {
            return !(self == that);
        }

        /// <summary>
        /// A virtual drive has no service to ask, so its root item is built directly, with its name
        /// as both path and name.
        /// </summary>
        public async Task<FileSystemItem> LoadItem() {
            if (Service == null) {
                return new FileSystemItem(this, "drive", Name, Name);
            }
            return await Service.LoadItem(this);
        }

        public static FileSystemDrive FindDrive(ObservableCollection<FileSystemDrive> drives, string type, string name) {
            return drives.FirstOrDefault(drive => drive.Type == type && string.Equals(drive.Name, name, drive.GetStringComparison()));
        }

        /// <summary>
        /// Leading virtual drives are skipped and the first cloud drive ends the walk, so only the
        /// local block in between is patched, and new local drives are inserted before the cloud
        /// ones. Patch needs both the local block and the ready drive list in the order of this
        /// name comparison. Drives that are not ready count as absent and are removed.
        /// </summary>
        public static void UpdateLocalDrives(IList<FileSystemDrive> drives, IList<DriveInfo> driveInfoList) {
            CollectionUtil.Patch(drives, driveInfoList.Where(driveInfo => driveInfo.IsReady).ToList(),
                (drive, driveInfo) => string.Compare(drive.Name, driveInfo.Name, drive.GetStringComparison()),
                driveInfo => new FileSystemDrive(new LocalFileSystemService(), driveInfo.Name),
                null,
                (drive) => drive.Type == "cloud",
                (drive) => drive.Type == "virtual");
        }

        /// <summary>
        /// Returns false and leaves the list unchanged when an equal drive, by type and name, is
        /// already present.
        /// </summary>
        public static bool AddDrive(IList<FileSystemDrive> drives, FileSystemDrive driveToAdd) {
            if (drives.Any(drive => drive == driveToAdd)) {
                return false;
            }
            drives.Add(driveToAdd);
            return true;
        }

        /// <summary>
        /// Removes every drive matching the type and name and returns how many were removed, which
        /// is zero when none match.
        /// </summary>
        public static int RemoveDrive(IList<FileSystemDrive> drives, string type, string name)
        {
            var removeDrives = drives.Where(drive => drive.Type == type && string.Equals(drive.Name, name, drive.GetStringComparison())).ToList();
            foreach (var drive in removeDrives) {
                drives.Remove(drive);
            }
            return removeDrives.Count;
        }

        /// <summary>
        /// Any type other than local or cloud, including virtual, ranks 1.
        /// </summary>
        public int TypeToInt()
        {
            switch (Type)
            {
                case "local":
                    return 2;
                case "cloud":
                    return 3;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Must stay in step with GetStringComparison so equal drives hash alike.
        /// </summary>
        private StringComparer GetStringComparer() {
            return Type == "local" ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        }

        private StringComparison GetStringComparison() {
            return Type == "local" ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        }
    }
}
