// Stand-in for NetSparkleUpdater.UI.WPF's UIFactory and IconUtilities: builds the update windows
// that home-file-manager's NetSparkleUIFactory adjusts.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.UI.WPF.ViewModels;

namespace NetSparkleUpdater.UI.WPF
{
    public static class IconUtilities
    {
        public static ImageSource ToImageSource(Icon icon)
        {
            var image = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }
    }

    public class UIFactory : IUIFactory
    {
        protected ImageSource _applicationIcon;

        public UIFactory(ImageSource applicationIcon)
        {
            _applicationIcon = applicationIcon;
        }

        public bool HideSkipButton { get; set; }

        /// <summary>
        /// Called with each window this factory builds, before it is shown.
        /// </summary>
        public Action<Window, UIFactory>? ProcessWindowAfterInit { get; set; }

        public virtual IUpdateAvailable CreateUpdateAvailableWindow(List<AppCastItem> updates, ISignatureVerifier signatureVerifier, string currentVersion = "", string appName = "the application", bool isUpdateAlreadyDownloaded = false)
        {
            var latest = updates.FirstOrDefault();
            var viewModel = new UpdateAvailableWindowViewModel
            {
                TitleHeaderText = $"A new version of {appName} is available!",
                InfoText = latest == null ? "" : $"{appName} {latest.Version} is now available (you have {currentVersion}). Would you like to download it now?",
            };
            // This stub ignores signatureVerifier and isUpdateAlreadyDownloaded. NetSparkle's
            // factory hands both to the window's view model.
            return Prepare(new UpdateAvailableWindow(viewModel, HideSkipButton));
        }

        public virtual IDownloadProgress CreateProgressWindow(string downloadTitle, string actionButtonTitleAfterDownload)
        {
            return Prepare(new DownloadProgressWindow(downloadTitle, actionButtonTitleAfterDownload));
        }

        public virtual ICheckingForUpdates ShowCheckingForUpdates()
        {
            var window = Prepare(new CheckingForUpdatesWindow());
            window.Show();
            return window;
        }

        public virtual void ShowUnknownInstallerFormatMessage(string downloadFileName)
        {
            ShowMessage("Message", $"{downloadFileName} has an unknown installer format. Please update manually.");
        }

        public virtual void ShowVersionIsUpToDate()
        {
            ShowMessage("Message", "You have the latest version.");
        }

        public virtual void ShowVersionIsSkippedByUserRequest()
        {
            ShowMessage("Message", "You have chosen to skip this version.");
        }

        public virtual void ShowCannotDownloadAppcast(string appcastUrl)
        {
            ShowMessage("Error", $"Cannot download the update information from {appcastUrl}.");
        }

        private void ShowMessage(string title, string message)
        {
            var window = Prepare(new MessageNotificationWindow(new MessageNotificationWindowViewModel(message)) { Title = title });
            window.ShowDialog();
        }

        private T Prepare<T>(T window) where T : Window
        {
            window.Icon = _applicationIcon;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ProcessWindowAfterInit?.Invoke(window, this);
            return window;
        }
    }
}
