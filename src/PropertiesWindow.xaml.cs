/*
 * Code-behind of the properties window. It binds the view model and registers itself as the owner
 * window. Each tab selection is passed to that tab's OnSelected, where tabs load lazily. Pressing
 * Enter in the audit pager's text box runs the page load, and FindAncestor walks up the visual
 * tree from the text box to reach the tab control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace home_file_manager;

public partial class PropertiesWindow : Window
{
    public PropertiesWindow(PropertiesViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.OwnerWindow = this;
    }

    /// <summary>
    /// 親オブジェクトをたどって、指定したタイプのオブジェクトを探す。見つからなかったら null を返す。
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? source) where T : DependencyObject
    {
        // Each step moves to the visual parent. Reaching the root without a match returns null.
        while (true)
        {
            if (source == null)
            {
                return null;
            }
            if (source is T result)
            {
                return result;
            }
            source = VisualTreeHelper.GetParent(source);
        }
    }

    /// <summary>
    /// タブ（ページ）の選択が変更された時
    /// </summary>
    private async void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from inner selectors such as lists. Those events have a
        // non-TabControl Source and are ignored here.
        var tabControl = (e.Source as TabControl)!;
        if (tabControl != null)
        {
            var viewModel = (tabControl.SelectedItem as PropertiesTabViewModel)!;
            if (viewModel != null)
            {
                // Runs on every selection change; each tab decides whether any work is needed.
                await viewModel.OnSelected();
            }
        }
    }

    /// <summary>
    /// ページャーの PreviewKeyDown 時。テキストボックスとしては基本的に処理しないが、ENTER キーのみ処理する。
    /// </summary>
    private async void PageTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // ページャーのテキストボックスで ENTER キーを押した時だけ遷移する実装とする。
        var textBox = (sender as TextBox)!;
        if (textBox != null)
        {
            var tabControl = FindAncestor<TabControl>(textBox);
            if (tabControl != null)
            {
                // Only the audit tab has this pager, so on any other tab the cast gives null and
                // the key is ignored.
                var viewModel = (tabControl.SelectedItem as PropertiesAuditTabViewModel)!;
                if (viewModel != null &&
                    Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Return &&
                    e.ImeProcessedKey != Key.Return) // 日本語入力の確定で押した ENTER キーは除く。
                {
                    await viewModel.PageLoadCommand.CheckedExecute(e);
                }
            }
        }
    }
}
