using System.Windows;
using System.Windows.Controls;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace home_file_manager;

/// <summary>
/// é‡è¤‡ãƒ—ãƒ­ãƒ³ãƒ—ãƒˆã‚¯ãƒ©ã‚¹
/// </summary>
public partial class OverwritePromptWindow : Window
{
    /// <summary>
    /// Overwrite:ä¸Šæ›¸ã, NewName:æ–°åã§è¿½åŠ , Cancel:ã‚­ãƒ£ãƒ³ã‚»ãƒ«
    /// </summary>
    public string PromptResult { get; set; } = string.Empty;

    /// <summary>
    /// ã‚³ãƒ³ã‚¹ãƒˆãƒ©ã‚¯ã‚¿
    /// </summary>
    public OverwritePromptWindow(string promptTitle, string promptText)
    {
        InitializeComponent();
        Title = promptTitle;
        PromptText.Text = promptText;
    }

    /// <summary>
    /// ä¸Šæ›¸ããƒœã‚¿ãƒ³ä¸‹
    /// </summary>
    private void Overwrite_Click(object sender, RoutedEventArgs e)
    {
        PromptResult = "Overwrite";
        Close();
    }

    /// <summary>
    /// æ–°åã§è¿½åŠ ãƒœã‚¿ãƒ³ä¸‹
    /// </summary>
    private void NewName_Click(object sender, RoutedEventArgs e)
    {
        PromptResult = "NewName";
        Close();
    }

    /// <summary>
    /// ã‚­ãƒ£ãƒ³ã‚»ãƒ«ãƒœã‚¿ãƒ³ä¸‹
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // The Cancel button also has IsCancel set, so Esc comes here and gives "Cancel".
        PromptResult = "Cancel";
        Close();
    }
}
