using System.Windows;

namespace home_file_manager
{
    /// <summary>
    /// ダイアログの実装例です。
    /// </summary>
    public partial class AboutWindow : Window
    {
        public bool IsDialog { get; }

        public AboutWindow(bool isDialog)
        {
            IsDialog = isDialog;

            InitializeComponent();

            AppTitle.Text = AssemblyUtil.GetTitle();
            AppVersion.Text = AssemblyUtil.GetShortVersionString();
            AppCopyright.Text = AssemblyUtil.GetCopyright();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // WPF throws when DialogResult is set on a window that was not shown with ShowDialog.
            if (IsDialog)
            {
                DialogResult = true;
            }
            Close();
        }
    }
}
