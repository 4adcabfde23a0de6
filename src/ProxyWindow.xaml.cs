/*
 * Dialog for proxy settings. OK closes with a true result only after the view model's Check
 * succeeds, and Cancel closes with false.
 */
using System.Windows;

namespace home_file_manager;

public partial class ProxyWindow : Window
{
    public ProxyWindow(ProxyViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // 二度押し防止
            OkButton.IsEnabled = false;
            {
                if (DataContext is ProxyViewModel viewModel)
                {
                    // A failed check leaves the dialog open. The finally block re-enables OK for
                    // another attempt.
                    if (!await viewModel.Check())
                    {
                        return;
                    }
                }
                DialogResult = true;
                Close();
            }
        }
        finally
        {
            OkButton.IsEnabled = true;
        }
    }
}
