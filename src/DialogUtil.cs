/*
 * Shows windows as awaitable tasks. ShowDialog opens a modeless window whose task completes with
 * true once it closes. ShowMessageBox blocks modally and returns an already-completed task that is
 * true only when the dialog result is true.
 */
using System.Threading.Tasks;
using System.Windows;

namespace home_file_manager {

    public static class DialogUtil {

        public static Task<bool> ShowDialog(Window dialog) {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            dialog.Closed += (sender, e) => tcs.TrySetResult(true);
            dialog.Show();
            return tcs.Task;
        }

        public static Task<bool> ShowMessageBox(string title, string messageText, string text, bool noCancel = false) {
            var dialog = new MessageBoxWindow(title, messageText, text);
            if (noCancel) {
                dialog.Cancel.Visibility = Visibility.Collapsed;
            }
            return Task.FromResult(dialog.ShowDialog() == true);
        }
    }
}
