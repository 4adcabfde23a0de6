/*
 * A window that hides instead of closing or minimizing, so one instance can be shown again
 * repeatedly. Minimizing or closing it removes it from the taskbar and hides it, and
 * ShowAndActivate brings it back.
 */
using System;
using System.Windows;

namespace home_file_manager
{
    /// <summary>
    /// FileWatcherWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class FileWatcherWindow : Window
    {
        public FileWatcherWindow()
        {
            InitializeComponent();
        }

        public void ShowAndActivate()
        {
            this.ShowInTaskbar = true;
            this.Show();
            // The state is restored after Show because a window hidden while minimized would
            // otherwise reappear minimized.
            this.WindowState = WindowState.Normal;
            this.Activate();
        }

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);

            if (WindowState == WindowState.Minimized)
            {
                this.ShowInTaskbar = false;
                this.Hide();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is cancelled and the hide is deferred through the dispatcher, so it runs
            // after the Closing event has finished.
            e.Cancel = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                this.ShowInTaskbar = false;
                this.Hide();
            }));
        }
    }
}
