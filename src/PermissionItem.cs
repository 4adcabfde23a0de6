/*
 * Extends the Permission flags with the role or user they belong to, whether they are inherited
 * from a parent, and a remove command for use in a bound list. Only Derived raises
 * PropertyChanged; the other properties are meant to be set during construction. IsSamePermission
 * compares the five flags only, not Derived or the role or user.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace home_file_manager;

/// <summary>
/// 権限情報項目クラス
/// </summary>
public class PermissionItem : Permission, INotifyPropertyChanged
{
    /// <summary>
    /// PropertyChangedイベント
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// PropertyChangedイベント の発火
    /// </summary>
    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// 親から継承した権限か
    /// </summary>
    private bool _derived = false;

    /// <summary>
    /// 親から継承した権限か
    /// </summary>
    public bool Derived
    {
        get => _derived;
        set
        {
            // Both names are raised because NotDerived is computed from Derived and has no setter
            // of its own. Setting an unchanged value raises nothing.
            if (_derived != value)
            {
                _derived = value;
                OnPropertyChanged("Derived");
                OnPropertyChanged("NotDerived");
            }
        }
    }

    /// <summary>
    /// 親から継承した権限ではないか
    /// </summary>
    public bool NotDerived { get => !Derived; }

    /// <summary>
    /// 権限ロール/ユーザ区分 role/user
    /// </summary>
    public string RoleUserType { get; set; } = default!;

    /// <summary>
    /// 権限ロールID/ユーザーID
    /// </summary>
    public string RoleUserId { get; set; } = default!;

    /// <summary>
    /// 権限ロール/ユーザー情報
    /// </summary>
    public RoleUserItem RoleUser { get; set; } = default!;

    /// <summary>
    /// 権限ロール/ユーザー画像のURL
    /// </summary>
    public string? RoleUserIcon { get => RoleUser?.Icon; }

    /// <summary>
    /// 権限ロール／ユーザー名
    /// </summary>
    public string? RoleUserName { get => RoleUser?.Name; }

    /// <summary>
    /// 削除ボタン表示状態
    /// </summary>
    public Visibility RemoveVisibility { get; set; } = Visibility.Visible;

    /// <summary>
    /// 削除コマンド
    /// </summary>
    public AsyncRelayCommand<object> RemoveCommand { get; set; } = default!;

    /// <summary>
    /// 削除を実行する
    /// </summary>
    private Task RemoveExecute(object? parameter)
    {
        // The parameter must be the ObservableCollection<PermissionItem> that holds this item; any
        // other value does nothing.
        if (parameter is ObservableCollection<PermissionItem> list)
        {
            list.Remove(this);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public PermissionItem(Dictionary<string, object> that) : base(that)
    {
        // The base constructor has already read the five flags from the same dictionary.
        Derived = JsonUtil.Get<bool>(that, "derived");
        RoleUserType = JsonUtil.Get<string>(that, "permissionType");
        // Only "role" and "user" select an ID key; any other type leaves RoleUserId null.
        if (RoleUserType == "role")
        {
            RoleUserId = JsonUtil.Get<string>(that, "roleId");
        }
        else if (RoleUserType == "user")
        {
            RoleUserId = JsonUtil.Get<string>(that, "userId");
        }

        if (Derived)
        {
            // Inherited entries hide their remove button.
            RemoveVisibility = Visibility.Collapsed;
        }

        RemoveCommand = new AsyncRelayCommand<object>(RemoveExecute);
    }

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public PermissionItem(RoleUserItem that)
    {
        // An item built from a RoleUserItem starts with all five flags false and Derived false.
        RoleUserType = that.Type;
        RoleUserId = that.Id;
        RoleUser = that;

        if (Derived)
        {
            RemoveVisibility = Visibility.Collapsed;
        }

        RemoveCommand = new AsyncRelayCommand<object>(RemoveExecute);
    }

    /// <summary>
    /// 継承のみにチェックされているか判断
    /// </summary>
    public bool IsOnlyDerivedChecked()
    {
        // True for an inherited entry that grants nothing: all five flags are false and Derived is
        // true.
        return !CanCreate &&
            !CanRead &&
            !CanUpdate &&
            !CanDelete &&
            !CanAdminister &&
            Derived;
    }

    /// <summary>
    /// 同じ権限か判断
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
