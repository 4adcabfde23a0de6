/*
 * Holds the application's shared state: the drive list, favorites persisted in user settings, and
 * a share-state watcher service. The constructor prepares settings and favorites, adds a favorites
 * entry and the local drives to Drives, then starts a WMI watcher whose volume arrival and removal
 * events rebuild the local drives on the UI thread. Favorite changes are written to the settings
 * collection as encoded strings and saved at once, and the Favorites list is then decoded again
 * from settings. Dispose stops the WMI watcher and disposes the watcher service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using NLog;

namespace home_file_manager
{
    public class AppModel : IDisposable
    {
        /// <summary>
        /// Index 0 is the favorites entry added in the constructor; local drives are added, updated
        /// and removed through FileSystemDrive helpers that take this collection.
        /// </summary>
        public ObservableCollection<FileSystemDrive> Drives { get; } =
            new ObservableCollection<FileSystemDrive>();
        public ShareStateWatcherService ShareStateWatcherService { get; } =
            new ShareStateWatcherService();

        public AppModel()
        {
            // Settings are initialized first because LoadFavorites, called at the end of
            // InitializeSettings, iterates the Favorites setting.
            InitializeSettings();
            Drives.Add(new FileSystemDrive(null, "お気に入り"));
            UpdateLocalDrives();
            // The watcher starts only after the initial drive list exists, so the first volume
            // event refreshes an already populated collection.
            StartVolumeChangeEventWatcher();
        }

        public void Dispose()
        {
            StopVolumeChangeEventWatcher();
            ShareStateWatcherService.Dispose();
        }

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Null until LoadFavorites runs; every load assigns a new list, so a reference taken
        /// earlier keeps the old contents.
        /// </summary>
        public List<LinkItem>? Favorites { get; private set; }

        public void InitializeSettings()
        {
            // Upgrade carries settings forward into the current settings store; the saved Upgraded
            // flag makes this happen only once.
            if (!Properties.Settings.Default.Upgraded)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.Upgraded = true;
                Properties.Settings.Default.Save();
            }
            // A null collection is replaced with an empty one and saved, so the Add, Remove and
            // indexing calls elsewhere always have a collection to work on.
            if (Properties.Settings.Default.Credentials == null)
            {
                Properties.Settings.Default.Credentials = new System.Collections.Specialized.StringCollection();
                Properties.Settings.Default.Save();
            }
            if (Properties.Settings.Default.Favorites == null)
            {
                Properties.Settings.Default.Favorites = new System.Collections.Specialized.StringCollection();
                Properties.Settings.Default.Save();
            }
            LoadFavorites();
        }

        public async Task<List<FileSystemItem>> LoadDriveItems()
        {
            // LoadItem runs on all drives concurrently; Task.WhenAll returns results in the same
            // order as Drives, so item i belongs to drive i.
            var items = await Task.WhenAll(App.Model.Drives.Select(async (drive) => (await drive.LoadItem())));
            return items.ToList();
        }

        public FileSystemDrive? FindDrive(string type, string name)
        {
            return FileSystemDrive.FindDrive(Drives, type, name);
        }

        public void UpdateLocalDrives()
        {
            FileSystemDrive.UpdateLocalDrives(Drives, DriveInfo.GetDrives());
        }

        public bool AddDrive(FileSystemDrive drive)
        {
            return FileSystemDrive.AddDrive(Drives, drive);
        }

        public int RemoveDrive(string type, string name)
        {
            return FileSystemDrive.RemoveDrive(Drives, type, name);
        }

        public void LoadFavorites()
        {
            var favorites = new List<LinkItem>();
            for (var i = 0; i < Properties.Settings.Default.Favorites.Count; i++)
            {
                var item = LinkItem.Decode(Properties.Settings.Default.Favorites[i]);
                favorites.Add(item);
            }
            Favorites = favorites;
        }

        public LinkItem? FindFavorite(FileSystemItem item)
        {
            // Passes the item's drive type, drive name, item type and path to LinkItem.Find over
            // the stored encoded strings.
            return LinkItem.Find(
                Properties.Settings.Default.Favorites,
                item.Drive.Type, item.Drive.Name, item.Type, item.Path, false, null);
        }

        public void Favorite(FileSystemItem item)
        {
            // Time is local time, not UTC.
            var linkItem = new LinkItem
            {
                DriveType = item.Drive.Type,
                DriveName = item.Drive.Name,
                ItemType = item.Type,
                ItemPath = item.Path,
                Name = item.Name,
                Time = DateTime.Now
            };
            _logger.ForDebugEvent().Message("{text}", linkItem.Encode()).Log();

            // The encoded string is appended and saved at once, and the reload below decodes it
            // back, so Favorites then reflects what is stored.
            Properties.Settings.Default.Favorites.Add(linkItem.Encode());
            Properties.Settings.Default.Save();

            LoadFavorites();
        }

        public void Unfavorite(LinkItem linkItem)
        {
            // Entries are identified by drive type, drive name, item type and path, so the display
            // name and time play no part here.
            LinkItem.Remove(
                Properties.Settings.Default.Favorites,
                linkItem.DriveType, linkItem.DriveName, linkItem.ItemType, linkItem.ItemPath);
            Properties.Settings.Default.Save();

            LoadFavorites();
        }

        public void RenameFavorite(LinkItem linkItem, string name)
        {
            LinkItem.Rename(
                Properties.Settings.Default.Favorites,
                linkItem.DriveType, linkItem.DriveName, linkItem.ItemType, linkItem.ItemPath, name);
            Properties.Settings.Default.Save();

            LoadFavorites();
        }

        private ManagementEventWatcher? _volumeChangeEventWatcher;

        private void StartVolumeChangeEventWatcher()
        {
            _logger.ForDebugEvent().Log();
            // Win32_VolumeChangeEvent reports volumes being added to or removed from the system.
            var q = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent");
            _volumeChangeEventWatcher = new ManagementEventWatcher(q);
            _volumeChangeEventWatcher.EventArrived += OnVolumeChangeEvent;
            _volumeChangeEventWatcher.Start();
        }

        private void StopVolumeChangeEventWatcher()
        {
            _logger.ForDebugEvent().Log();
            if (_volumeChangeEventWatcher != null)
            {
                _volumeChangeEventWatcher.Stop();
                _volumeChangeEventWatcher.Dispose();
                _volumeChangeEventWatcher = null;
            }
        }

        /// <summary>
        /// WMI raises this on a worker thread, so drive updates are marshalled to the WPF
        /// dispatcher; arrival and removal both rebuild the whole local drive list rather than
        /// handling the single volume.
        /// </summary>
        private async void OnVolumeChangeEvent(object sender, EventArrivedEventArgs e)
        {
            var eventType = Convert.ToUInt16(e.NewEvent["EventType"]);
            _logger.ForDebugEvent().Message("{eventType}", eventType).Log();
            switch (eventType)
            {
                case 2:  // DeviceArrival
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        UpdateLocalDrives();
                    });
                    break;
                case 3:  // DeviceRemoval
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        UpdateLocalDrives();
                    });
                    break;
                // Configuration changes and docking events are received but leave the drive list
                // unchanged.
                case 1:  // ConfigurationChanged
                    break;
                case 4:  // Docking
                    break;
            }
        }
    }
}
