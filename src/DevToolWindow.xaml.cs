/*
 * Edits developer settings through a DevToolViewModel bound as DataContext; OK closes only when
 * Apply reports success, while Cancel closes without applying.
 */
using System.Windows;

namespace home_file_manager
{
    /// <summary>
    /// DevToolWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class DevToolWindow : Window
    {
        public DevToolWindow(DevToolViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private async void Ok_Click(object sender, RoutedEventArgs e)
        {
            // If DataContext is not a DevToolViewModel, the dialog closes without applying
            // anything.
            if (DataContext is DevToolViewModel viewModel && !await viewModel.Apply())
            {
                return;
            }
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
