/*
 * On login, copies the typed username and password into read-only properties and closes with
 * DialogResult true; otherwise both properties stay null.
 */
using System.Windows;

namespace home_file_manager;

public partial class LoginWindow
{
    public string? Username { get; private set; }
    public string? Password { get; private set; }

    public LoginWindow()
    {
        InitializeComponent();
    }

    private void Login_Click(object sender, RoutedEventArgs e)
    {
        Username = UsernameInput.Text;
        Password = PasswordInput.Password;
        DialogResult = true;
        Close();
    }
}
