/*
 * Prompt dialog that shows a title, a prompt and prefilled text. When loaded it selects either
 * part or all of that text, and after OK it exposes the edited text through InputValue. Enter and
 * Escape act as OK and Cancel only while no IME composition is in progress, tracked by _composing.
 */
using System.Windows;
using System.Windows.Input;

namespace home_file_manager;

public partial class InputBoxWindow
{
    // IME 入力中（変換中など）かを判定する。
    private bool _composing = false;

    public string? InputValue { get; set; }

    public InputBoxWindow(string promptTitle, string promptText, string inputValue, int inputStart = -1, int inputEnd = -1)
    {
        InitializeComponent();

        _inputStart = inputStart;
        _inputEnd = inputEnd;

        Title = promptTitle;
        PromptText.Text = promptText;
        InputTextBox.Text = inputValue;

        // Both the start and the update of a composition mark it as active, and the final text
        // input clears the flag, so an Enter that confirms IME conversion does not also confirm
        // the dialog.
        TextCompositionManager.AddPreviewTextInputStartHandler(this, OnImeStart);
        TextCompositionManager.AddPreviewTextInputUpdateHandler(this, OnImeStart);
        TextCompositionManager.AddPreviewTextInputHandler(this, OnImeEnd);
    }

    private void OnImeStart(object s, TextCompositionEventArgs e)
    {
        _composing = true;
    }
    private void OnImeEnd(object s, TextCompositionEventArgs e)
    {
        _composing = false;
    }

    private readonly int _inputStart;
    private readonly int _inputEnd;

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        InputTextBox.Focus();

        // A negative bound selects all of the text; otherwise, for example, start 0 and end 4 on
        // "test.txt" selects "test" and leaves the extension unselected.
        if (_inputStart < 0 || _inputEnd < 0)
        {
            InputTextBox.SelectAll();
        }
        else
        {
            InputTextBox.CaretIndex = _inputEnd;
            InputTextBox.Select(_inputStart, _inputEnd - _inputStart);
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;

        // InputValue is assigned only on OK, so after a cancel it keeps its earlier value, which
        // is null by default.
        InputValue = InputTextBox.Text;

        Close();
    }
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;

        Close();
    }

    private void InputTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only unmodified Enter and Escape keys are intercepted; key combinations with modifiers
        // pass through to the text box.
        if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.None)
        {
            // IME変換（Enter）
            if (!_composing)
            {
                e.Handled = true;
                Ok_Click(sender, e);
            }
        }
        else
        if (e.Key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
        {
            // IME変換（Esc）
            if (!_composing)
            {
                e.Handled = true;
                Cancel_Click(sender, e);
            }
        }
    }
}
