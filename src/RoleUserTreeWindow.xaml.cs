using System.Windows;
using System.Windows.Controls;

namespace home_file_manager;

/// <summary>
/// Picker over a RoleUserTree; a role's children load when it is first expanded. OK closes with
/// DialogResult true when a role or user is selected.
/// </summary>
public partial class RoleUserTreeWindow : Window
{
    public RoleUserTreeWindow(RoleUserTree tree)
    {
        InitializeComponent();
        DataContext = tree;
    }

    public RoleUserItem? SelectedItem => TreeView.SelectedItem as RoleUserItem;

    private async void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
    {
        // Handled, so the event does not reach the parent items' handlers as well.
        e.Handled = true;
        if (sender is TreeViewItem { DataContext: RoleUserItem item })
        {
            await item.OnExpanded();
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedItem != null)
        {
            DialogResult = true;
        }
    }
}
