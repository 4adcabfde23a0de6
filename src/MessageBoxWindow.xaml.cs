/*
 * Shows a modal dialog with a title, a message and a body text, and reports whether OK was pressed
 * through DialogResult.
 */
using System.Windows;
using System.Windows.Controls;

namespace home_file_manager
{
    /// <summary>
    /// MessageBoxWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MessageBoxWindow : Window
    {
        public MessageBoxWindow(string title, string messageText, string text)
        {
            InitializeComponent();
            this.Title = title;
            this.MessageText.Text = messageText;
            this.Text.Text = text;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Only OK sets DialogResult to true; Cancel closes the window without setting it, so
            // ShowDialog returns false.
            this.DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
