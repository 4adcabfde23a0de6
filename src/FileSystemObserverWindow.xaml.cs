/*
 * Code-behind for the observer window; it uses the supplied view model as its data context.
 */
using System.Windows;

namespace home_file_manager
{
    /// <summary>
    /// FileSystemObserverWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class FileSystemObserverWindow : Window
    {
        public FileSystemObserverWindow(FileSystemObserverViewModel viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;
        }
    }
}
