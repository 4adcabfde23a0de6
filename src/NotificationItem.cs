/*
 * Describes who is notified of which changes: three flags for create, update and delete, plus the
 * role or user they apply to. An item is built either from a JSON dictionary, which sets the IDs
 * but not RoleUser, or from a RoleUserItem with every flag on. RemoveCommand lets a list drop the
 * item from its collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace home_file_manager;

/// <summary>
/// 通知情報項目クラス
/// </summary>
public class NotificationItem
{
    public bool WhenCreated { get; set; } = default!;

    public bool WhenUpdated { get; set; } = default!;

    public bool WhenDeleted { get; set; } = default!;

    public string RoleUserType { get; set; } = default!;

    public string RoleUserId { get; set; } = default!;

    public RoleUserItem RoleUser { get; set; } = default!;

    /// <summary>
    /// The getter is null-safe because the dictionary constructor never sets RoleUser, so both icon
    /// and name are null until RoleUser is assigned.
    /// </summary>
    public string? RoleUserIcon { get => RoleUser?.Icon; }

    public string? RoleUserName { get => RoleUser?.Name; }

    public AsyncRelayCommand<object> RemoveCommand { get; set; } = default!;

    /// <summary>
    /// 削除を実行する
    /// </summary>
    private Task RemoveExecute(object? parameter)
    {
        // The command parameter must be the owning ObservableCollection; anything else is ignored.
        // The work is synchronous, so an already completed task is returned.
        if (parameter is ObservableCollection<NotificationItem> list)
        {
            list.Remove(this);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public NotificationItem()
    {

    }

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public NotificationItem(Dictionary<string, object> that)
    {
        WhenCreated = JsonUtil.Get<bool>(that, "whenCreated");
        WhenUpdated = JsonUtil.Get<bool>(that, "whenUpdated");
        WhenDeleted = JsonUtil.Get<bool>(that, "whenDeleted");
        RoleUserType = JsonUtil.Get<string>(that, "notificationType");
        // Only "role" and "user" select an ID key; any other type leaves RoleUserId null.
        if (RoleUserType == "role")
        {
            RoleUserId = JsonUtil.Get<string>(that, "roleId");
        }
        else if (RoleUserType == "user")
        {
            RoleUserId = JsonUtil.Get<string>(that, "userId");
        }

        RemoveCommand = new AsyncRelayCommand<object>(RemoveExecute);
    }

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public NotificationItem(RoleUserItem that)
    {
        // A newly picked role or user starts out notified of all three kinds of change.
        WhenCreated = true;
        WhenUpdated = true;
        WhenDeleted = true;
        RoleUserType = that.Type;
        RoleUserId = that.Id;
        RoleUser = that;

        RemoveCommand = new AsyncRelayCommand<object>(RemoveExecute);
    }

    /// <summary>
    /// すべてがチェック済みか判断
    /// </summary>
    public bool IsAllChecked()
    {
        return WhenCreated && WhenUpdated && WhenDeleted;
    }

    /// <summary>
    /// 何もチェックされていないか判断
    /// </summary>
    public bool IsNoneChecked()
    {
        return !WhenCreated && !WhenUpdated && !WhenDeleted;
    }

    /// <summary>
    /// 同じ権限か判断
    /// </summary>
    public bool IsSameNotification(NotificationItem that)
    {
        // Compares only the three flags, not who the item is for.
        return WhenCreated == that.WhenCreated &&
            WhenUpdated == that.WhenUpdated &&
            WhenDeleted == that.WhenDeleted;
    }
}
