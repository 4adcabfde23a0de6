/*
 * Base for the tabs of the properties window. PropertiesViewModel sets Parent and calls Initialize
 * when it builds a tab, and the window calls OnSelected on every selection. On apply-and-close,
 * OnApply runs per tab, and a false result stops closing. Alert shows a modal error box.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace home_file_manager;

public abstract class PropertiesTabViewModel :
    INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public PropertiesViewModel? Parent { get; set; } = null!;

    public string Header { get; protected set; } = string.Empty;

    public bool IsFirstSelected { get; set; } = true;

    public abstract Task Initialize();

    public abstract Task OnSelected();

    public abstract Task<bool> OnApply();

    protected void Alert(string message)
    {
        MessageBox.Show(message, "エラーが発生しました", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
