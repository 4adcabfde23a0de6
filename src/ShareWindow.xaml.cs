using System.Windows;

namespace home_file_manager;

/// <summary>
/// Share dialog over a ShareViewModel; OK posts the share and closes when it succeeded.
/// </summary>
public partial class ShareWindow : Window
{
    private readonly ShareViewModel _viewModel;

    public ShareWindow(ShareViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (await _viewModel.Apply())
        {
            Close();
        }
    }
}
