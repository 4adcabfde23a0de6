/*
 * Builds and runs the properties window for one file or folder. Initialize fetches the item's info
 * once and reads its access permission. It then creates the tabs in display order, and each tab
 * gets this object as Parent before its own Initialize runs. Which tabs appear depends on whether
 * the item is a file and on CanReadAdminister. ApplyCloseExecute asks the tabs in order to apply
 * and closes the window only if every one returns true.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using NLog;

namespace home_file_manager;

public class PropertiesViewModel :
    INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private PropertiesTabViewModel? _selectedTabViewModel;

    public PropertiesTabViewModel? SelectedTabViewModel
    {
        get => _selectedTabViewModel;
        set
        {
            if (_selectedTabViewModel != value)
            {
                _selectedTabViewModel = value;
                OnPropertyChanged("SelectedTabViewModel");
            }
        }
    }

    private string _title = string.Empty;

    public PropertiesWindow? OwnerWindow { get; set; }

    public string Title
    {
        get => _title;
        set
        {
            if (_title != value)
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }
    }

    public ObservableCollection<PropertiesTabViewModel> TabViewModels { get; private set; } = new();

    public FileSystemItem? Item { get; private set; }

    public RoleUserTree? Tree { get; private set; }

    /// <summary>
    /// Fetched in Initialize before any tab is created. Tab Initialize methods read it through
    /// Parent.
    /// </summary>
    public Dictionary<string, object>? Info { get; private set; }

    public Permission? AccessPermission { get; private set; }

    private PropertiesTabViewModel? _tabViewModel;

    public PropertiesTabViewModel? TabViewModel
    {
        get => _tabViewModel;
        set
        {
            if (_tabViewModel != value)
            {
                _tabViewModel = value;
                OnPropertyChanged("TabViewModel");
            }
        }
    }

    public PropertiesViewModel()
    {
        InitializeCommands();
    }

    private async Task InitializeTabViewModel(PropertiesTabViewModel tabViewModel)
    {
        // Parent must be set before Initialize, because tabs read Parent.Info there.
        tabViewModel.Parent = this;
        await tabViewModel.Initialize();
        // Added after its Initialize, so TabViewModels.Last() is the tab just created.
        TabViewModels.Add(tabViewModel);
    }

    public async Task<PropertiesViewModel?> Initialize(FileSystemItem item, string tab)
    {
        Item = item;
        Title = item.Name + "のプロパティ";
        Tree = new()
        {
            Client = item.Service!.Client!
        };
        // One fetch serves every tab. Both the permission read and the folder revision tab depend
        // on it.
        Info = await item.Service!.Client!.ApiGetInfo(item.ApiType!, item.Path!);
        AccessPermission = new(JsonUtil.GetObject(Info, "accessPermission"));
        await InitializeTabViewModel(new PropertiesDetailTabViewModel());
        if (item.Type == "file")
        {
            await InitializeTabViewModel(new PropertiesFileRevisionTabViewModel());
        }
        else
        {
            await InitializeTabViewModel(new PropertiesFolderRevisionTabViewModel());
        }
        // Checked right after the revision tab is added, so Last() is that tab.
        if (tab == "revision")
        {
            // The backing field is set directly, so no PropertyChanged is raised during setup.
            _selectedTabViewModel = TabViewModels.Last();
        }
        if (AccessPermission.CanReadAdminister)
        {
            if (item.Type == "file")
            {
                await InitializeTabViewModel(new PropertiesFilePermissionTabViewModel());
            }
            else
            {
                await InitializeTabViewModel(new PropertiesFolderPermissionTabViewModel());
            }
        }
        if (AccessPermission.CanReadAdminister)
        {
            await InitializeTabViewModel(new PropertiesNotificationTabViewModel());
        }
        // Only files with CanReadAdminister get the audit tab. For a folder, "audit" selects
        // nothing here.
        if (item.Type == "file" && AccessPermission.CanReadAdminister)
        {
            await InitializeTabViewModel(new PropertiesAuditTabViewModel());
            if (tab == "audit")
            {
                _selectedTabViewModel = TabViewModels.Last();
            }
        }
        // Example: tab "audit" on a folder leaves the field null, so the detail tab, which is
        // always created first, is selected.
        if (_selectedTabViewModel == null)
        {
            _selectedTabViewModel = TabViewModels.First();
        }
        return this;
    }

    private void InitializeCommands()
    {
        ApplyCloseCommand = new AsyncRelayCommand<object>(ApplyCloseExecute, null);
        CloseCommand = new AsyncRelayCommand<object>(CloseExecute, null);
    }

    public AsyncRelayCommand<object>? ApplyCloseCommand { get; private set; }

    private static readonly Logger _logger =
        NLog.LogManager.GetCurrentClassLogger();

    private async Task ApplyCloseExecute(object? parameter)
    {
        _logger.ForDebugEvent().Message("{parameter}", parameter).Log();
        // Only a PropertiesWindow parameter is handled; anything else does nothing.
        if (parameter is PropertiesWindow window)
        {
            var close = true;
            // Tabs apply in list order, and the first false stops the loop. Example: with changes
            // on both the permission and notification tabs, the first press applies permissions,
            // reloads them and stops. The second press finds no permission changes, then applies
            // the notifications and stops. The third press closes the window.
            foreach (var viewModel in TabViewModels)
            {
                if (!await viewModel.OnApply())
                {
                    close = false;
                    break;
                }
            }
            if (close)
            {
                window.Close();
            }
        }
    }

    public AsyncRelayCommand<object>? CloseCommand { get; private set; }

    public Task CloseExecute(object? parameter)
    {
        _logger.ForDebugEvent().Message("{parameter}", parameter).Log();
        if (parameter is PropertiesWindow window)
        {
            window.Close();
        }
        return Task.CompletedTask;
    }
}
