using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace home_file_manager;

/// <summary>
/// æ¨©é™æƒ…å ±é …ç›®ã‚¯ãƒ©ã‚¹
/// </summary>
public class PermissionItem : Permission, INotifyPropertyChanged
{
    /// <summary>
    /// PropertyChangedã‚¤ãƒ™ãƒ³ãƒˆ
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// PropertyChangedã‚¤ãƒ™ãƒ³ãƒˆ ã®ç™ºç¯
    /// </summary>
    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// è¦ªã‹ã‚‰ç¶™æ‰¿ã—ãŸæ¨©é™ã‹
    /// </summary>
    private bool _derived = false;

    /// <summary>
    /// è¦ªã‹ã‚‰ç¶™æ‰¿ã—ãŸæ¨©é™ã‹
    /// </summary>
    public bool Derived
    {
        get => _derived;
        set
        {
            // Raises change notices for NotDerived too, since that property is computed from
            // Derived and has no setter of its own.
            if (_derived != value)
            {
                _derived = value;
                OnPropertyChanged("Derived");
                OnPropertyChanged("NotDerived");
            }
        }
    }

    /// <summary>
    /// è¦ªã‹ã‚‰ç¶™æ‰¿ã—ãŸæ¨©é™ã§ã¯ãªã„ã‹
    /// </summary>
    public bool NotDerived { get => !Derived; }

    /// <summary>
    /// æ¨©é™ãƒ­ãƒ¼ãƒ«/ãƒ¦ãƒ¼ã‚¶åŒºåˆ† role/user
    /// </summary>
    public string RoleUserType { get; set; } = default!;

    /// <summary>
    /// æ¨©é™ãƒ­ãƒ¼ãƒ«ID/ãƒ¦ãƒ¼ã‚¶ãƒ¼ID
    /// </summary>
    public string RoleUserId { get; set; } = default!;

    /// <summary>
    /// æ¨©é™ãƒ­ãƒ¼ãƒ«/ãƒ¦ãƒ¼ã‚¶ãƒ¼æƒ…å ±
    /// </summary>
    public RoleUserItem RoleUser { get; set; } = default!;

    /// <summary>
    /// æ¨©é™ãƒ­ãƒ¼ãƒ«/ãƒ¦ãƒ¼ã‚¶ãƒ¼ç”»åƒã®URL
    /// </summary>
    public string? RoleUserIcon { get => RoleUser?.Icon; }

    /// <summary>
    /// æ¨©é™ãƒ­ãƒ¼ãƒ«ï¼ãƒ¦ãƒ¼ã‚¶ãƒ¼å
    /// </summary>
    public string? RoleUserName { get => RoleUser?.Name; }

    /// <summary>
    /// å‰Šé™¤ãƒœã‚¿ãƒ³è¡¨ç¤ºçŠ¶æ…‹
    /// </summary>
    public Visibility RemoveVisibility { get; set; } = Visibility.Visible;

    /// <summary>
    /// å‰Šé™¤ã‚³ãƒžãƒ³ãƒ‰
    /// </summary>
    public AsyncRelayCommand<object> RemoveCommand { get; set; } = default!;

    /// <summary>
    /// å‰Šé™¤ã‚’å®Ÿè¡Œã™ã‚‹
    /// </summary>
    private Task RemoveExecute(object? parameter)
    {
        if (parameter is ObservableCollection<PermissionItem> list)
        {
            list.Remove(this);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// ã‚³ãƒ³ã‚¹ãƒˆãƒ©ã‚¯ã‚¿
    /// </summary>
    public PermissionItem(Dictionary<string, object> that) : base(that)
    {
        // Derived is set after the base constructor has read the five permission flags.
        Derived = JsonUtil.Get<bool>(that, "derived");
        RoleUserType = JsonUtil.Get<string>(that, "permissionType");
        if (RoleUserType == "role")
        {
            RoleUserId = JsonUtil.Get<string>(that, "roleId");
        }
        else if (RoleUserType == "user")
        {
            RoleUserId = JsonUtil.Get<string>(that, "userId");
        }

        // Inherited entries cannot be removed here, so their delete button is hidden.
        if (Derived)
        {
            RemoveVisibility = Visibility.Collapsed;
        }

        RemoveCommand = new AsyncRelayCommand<object>(RemoveExecute);
    }

    /// <summary>
    /// ã‚³ãƒ³ã‚¹ãƒˆãƒ©ã‚¯ã‚¿
    /// </summary>
    public PermissionItem(RoleUserItem that)
    {
        RoleUserType = that.Type;
        RoleUserId = that.Id;
        RoleUser = that;

        // Derived is always false in this constructor, so the remove button stays visible for
        // newly added items.
        if (Derived)
        {
            RemoveVisibility = Visibility.Collapsed;
        }

        RemoveCommand = new AsyncRelayCommand<object>(RemoveExecute);
    }

    /// <summary>
    /// ç¶™æ‰¿ã®ã¿ã«ãƒã‚§ãƒƒã‚¯ã•ã‚Œã¦ã„ã‚‹ã‹åˆ¤æ–­
    /// </summary>
    public bool IsOnlyDerivedChecked()
    {
        return !CanCreate &&
            !CanRead &&
            !CanUpdate &&
            !CanDelete &&
            !CanAdminister &&
            Derived;
    }

    /// <summary>
    /// åŒã˜æ¨©é™ã‹åˆ¤æ–­
    /// </summary>
    public bool IsSamePermission(PermissionItem that)
    {
        return CanCreate == that.CanCreate &&
            CanRead == that.CanRead &&
            CanUpdate == that.CanUpdate &&
            CanDelete == that.CanDelete &&
            CanAdminister == that.CanAdminister;
    }
}
