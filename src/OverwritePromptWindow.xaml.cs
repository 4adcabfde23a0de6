/*
 * Asks how to handle a name clash. The constructor fills in the title and message, and each button
 * stores "Overwrite", "NewName" or "Cancel" in PromptResult before closing the window.
 * PromptResult stays empty if the window is closed any other way, so callers should read it after
 * the window has closed.
 */
using System.Windows;
using System.Windows.Controls;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace home_file_manager;

/// <summary>
/// 重複プロンプトクラス
/// </summary>
public partial class OverwritePromptWindow : Window
{
    /// <summary>
    /// Overwrite:上書き, NewName:新名で追加, Cancel:キャンセル
    /// </summary>
    public string PromptResult { get; set; } = string.Empty;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public OverwritePromptWindow(string promptTitle, string promptText)
    {
        InitializeComponent();
        Title = promptTitle;
        PromptText.Text = promptText;
    }

    /// <summary>
    /// 上書きボタン下
    /// </summary>
    private void Overwrite_Click(object sender, RoutedEventArgs e)
    {
        PromptResult = "Overwrite";
        Close();
    }

    /// <summary>
    /// 新名で追加ボタン下
    /// </summary>
    private void NewName_Click(object sender, RoutedEventArgs e)
    {
        PromptResult = "NewName";
        Close();
    }

    /// <summary>
    /// キャンセルボタン下
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        PromptResult = "Cancel";
        Close();
    }
}
