// Stand-in for NetSparkleUpdater.UI.WPF's windows, built in code: they carry the names, texts and
// view models that home-file-manager's NetSparkleUIFactory looks for.
using System;
using System.Windows;
using System.Windows.Controls;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.UI.WPF.ViewModels;

namespace NetSparkleUpdater.UI.WPF
{
    internal static class Layout
    {
        public static StackPanel Panel(params UIElement[] children)
        {
            var panel = new StackPanel { Margin = new Thickness(12) };
            foreach (var child in children)
            {
                panel.Children.Add(child);
            }
            return panel;
        }

        public static TextBlock Text(string text) => new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };

        public static Button Button(string content, RoutedEventHandler click)
        {
            var button = new Button { Content = content, MinWidth = 80, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(8, 0, 0, 0) };
            button.Click += click;
            return button;
        }

        public static StackPanel Buttons(params Button[] buttons)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (var button in buttons)
            {
                panel.Children.Add(button);
            }
            return panel;
        }
    }

    /// <summary>
    /// This window has no release notes area and shows only the two texts and three buttons, unlike
    /// NetSparkle's window, which shows the release notes of the offered versions.
    /// </summary>
    public class UpdateAvailableWindow : Window, IUpdateAvailable
    {
        public UpdateAvailableWindow(UpdateAvailableWindowViewModel viewModel, bool hideSkipButton)
        {
            DataContext = viewModel;
            Title = "Software Update";
            Width = 480;
            SizeToContent = SizeToContent.Height;
            var header = Layout.Text("");
            header.FontWeight = FontWeights.Bold;
            header.SetBinding(TextBlock.TextProperty, nameof(viewModel.TitleHeaderText));
            var info = Layout.Text("");
            info.SetBinding(TextBlock.TextProperty, nameof(viewModel.InfoText));
            var skip = Respond("SkipButton", "Skip This Version", UpdateAvailableResult.SkipUpdate);
            skip.Visibility = hideSkipButton ? Visibility.Collapsed : Visibility.Visible;
            Content = Layout.Panel(header, info, Layout.Buttons(
                skip,
                Respond("RemindMeLaterButton", "Remind Me Later", UpdateAvailableResult.RemindMeLater),
                Respond("DownloadInstallButton", "Download and Install", UpdateAvailableResult.InstallUpdate)));
        }

        public UpdateAvailableResult Result { get; private set; }

        /// <summary>
        /// Raised when the window closes, also when it is closed without a button (Result None).
        /// </summary>
        public event EventHandler? UserResponded;

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            UserResponded?.Invoke(this, EventArgs.Empty);
        }

        private Button Respond(string name, string content, UpdateAvailableResult result)
        {
            var button = Layout.Button(content, (sender, e) =>
            {
                Result = result;
                Close();
            });
            button.Name = name;
            return button;
        }
    }

    public class DownloadProgressWindow : Window, IDownloadProgress
    {
        private readonly ProgressBar _progressBar = new ProgressBar { Height = 16, Margin = new Thickness(0, 0, 0, 8) };
        private readonly TextBlock _status = Layout.Text("");
        private readonly Button _actionButton;

        public DownloadProgressWindow(string downloadTitle, string actionButtonTitleAfterDownload)
        {
            Title = downloadTitle;
            Width = 420;
            SizeToContent = SizeToContent.Height;
            _actionButton = Layout.Button(actionButtonTitleAfterDownload, (sender, e) => InstallAndRelaunch?.Invoke(this, EventArgs.Empty));
            _actionButton.IsEnabled = false;
            Content = Layout.Panel(Layout.Text(downloadTitle), _progressBar, _status, Layout.Buttons(_actionButton));
        }

        public event EventHandler? InstallAndRelaunch;

        public void OnDownloadProgressChanged(long bytesReceived, long totalBytes)
        {
            _progressBar.IsIndeterminate = totalBytes <= 0;
            _progressBar.Value = totalBytes > 0 ? 100.0 * bytesReceived / totalBytes : 0;
            _status.Text = $"{bytesReceived / 1024:N0} KB";
        }

        public void FinishedDownloadingFile(bool isDownloadedFileValid)
        {
            _progressBar.IsIndeterminate = false;
            _progressBar.Value = 100;
            _actionButton.IsEnabled = isDownloadedFileValid;
            _status.Text = isDownloadedFileValid ? "The download is complete." : "The download could not be verified and will not be installed.";
        }
    }

    public class CheckingForUpdatesWindow : Window, ICheckingForUpdates
    {
        public CheckingForUpdatesWindow()
        {
            Title = "Software Update";
            Width = 320;
            SizeToContent = SizeToContent.Height;
            Content = Layout.Panel(Layout.Text("Checking for Updates..."), Layout.Buttons(Layout.Button("Cancel", (sender, e) => Close())));
        }
    }

    public class MessageNotificationWindow : Window
    {
        public MessageNotificationWindow(MessageNotificationWindowViewModel viewModel)
        {
            DataContext = viewModel;
            Width = 360;
            SizeToContent = SizeToContent.Height;
            Content = Layout.Panel(Layout.Text(viewModel.Message), Layout.Buttons(Layout.Button("OK", (sender, e) => Close())));
        }
    }
}
